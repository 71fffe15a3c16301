/*
 * Hosts a PropertyWriterLogic as the window's data context and as the owner of its messages, and
 * keeps the window alive. Closing the window only hides it, or cancels a running write and leaves
 * the window open. Each time the window becomes visible, the component count is refreshed.
 */
using System.Windows;
using System.Windows.Controls;
using Xarial.XCad.SolidWorks;
using Xarial.XCad;
using System.Runtime.InteropServices;


namespace PropertyManagerAddIn.Windows
{
    /// <summary>
    /// Interaction logic for PropertyWriterWindow.xaml
    /// </summary>
    [ComVisible(true)]
    public partial class PropertyWriterWindow : Window
    {
        /// <summary>
        /// Model the values are written into, exposed for tests
        /// </summary>
        internal PropertyWriterLogic Logic { get { return m_PrpsWriter; } }

        private readonly PropertyWriterLogic m_PrpsWriter;

        public PropertyWriterWindow(Xarial.XCad.IXApplication app)
        {
            InitializeComponent();
            m_PrpsWriter = new PropertyWriterLogic(app);
            m_PrpsWriter.OwnerWindow = this;
            this.DataContext = m_PrpsWriter;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Close is always refused, so the same window and writer instance are reused the next
            // time it is shown.
            e.Cancel = true;
            // While a write runs, closing cancels it; otherwise the window is only hidden
            if (m_PrpsWriter.IsBusy)
                m_PrpsWriter.RequestCancel();
            else
                this.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs only when the window becomes visible, not when it is hidden.
            if ((bool)e.NewValue) 
            {
                m_PrpsWriter.PerformOnCountUniqueComps();
            }
        }
    }
}
