/*
 * Stand-in for the Xarial.XToolkit.Wpf helpers the add-in's view models derive from: a property
 * change notifier and a command that runs an action. Neither depends on WPF, so classes built on
 * them load where WPF does not run.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace Xarial.XToolkit.Wpf
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class RelayCommand : ICommand
    {
        readonly Action m_Execute;

        public RelayCommand(Action execute) { m_Execute = execute; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => m_Execute();
    }
}
