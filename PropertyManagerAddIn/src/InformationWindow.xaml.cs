/*
 * Shows the add-in's name and version. Closing only hides it, as the other windows do, because the
 * same instance is shown for every click.
 */
using System.ComponentModel;
using System.Windows;

namespace PropertyManagerAddIn
{
    public partial class InformationWindow : Window
    {
        public InformationWindow()
        {
            InitializeComponent();
            VersionText.Text = "Version " + typeof(InformationWindow).Assembly.GetName().Version;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }
    }
}
