/*
 * The name popup of "Create property": the typed name and whether the property is
 * configuration-specific; the caller handles the two buttons.
 */
using System.Windows.Controls;

namespace PropertyManagerAddIn
{
    public partial class NameInput : UserControl
    {
        public NameInput()
        {
            InitializeComponent();
            Loaded += (s, e) => NameBox.Focus();
        }

        public string EnteredText => NameBox.Text;

        /// <summary>True when the property is to be configuration-specific.</summary>
        public bool ConfigurationSpecific => ConfigurationSpecificBox.IsChecked == true;
    }
}
