/*
 * Manages the column templates through the table's view model: lists them, deletes one, and names
 * and saves the ticked columns as a template. Given columns, it opens on naming them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PropertyManagerAddIn
{
    public partial class TemplatesWindow : Window
    {
        private readonly PropertiesTableVM m_VM;
        private readonly List<PropertiesTableVM.ListItem> m_Columns;

        public TemplatesWindow(PropertiesTableVM vm, IList<string> newTemplateColumns, IList<string> allColumns)
        {
            InitializeComponent();
            m_VM = vm;
            TemplateList.ItemsSource = m_VM.Templates;

            // The given columns come first, in their order, then the other columns of the table.
            var given = newTemplateColumns ?? new List<string>();
            m_Columns = given.Concat(allColumns.Except(given))
                .Select(c => new PropertiesTableVM.ListItem { Text = c, IsSelected = given.Contains(c) })
                .ToList();
            ColumnList.ItemsSource = m_Columns;

            if (newTemplateColumns != null)
            {
                Loaded += (s, e) => NameBox.Focus();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (TemplateList.SelectedItem is ColumnTemplate template)
            {
                m_VM.DeleteTemplate(template.Name);
                TemplateList.Items.Refresh();
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            var columns = m_Columns.Where(c => c.IsSelected).Select(c => c.Text).ToList();
            if (name.Length == 0 || columns.Count == 0)
            {
                MessageBox.Show(this, "Enter a name and tick at least one column.", "Column templates", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            m_VM.SaveTemplate(new ColumnTemplate { Name = name, Columns = columns });
            TemplateList.Items.Refresh();
        }
    }
}
