/*
 * The filter popup's content: a search box, select-all and add-to-selection boxes and the list of
 * values or columns to tick; the view model wires its events.
 */
using System.Windows.Controls;

namespace PropertyManagerAddIn
{
    public partial class PopupContent : UserControl
    {
        public PopupContent()
        {
            InitializeComponent();
        }
    }
}
