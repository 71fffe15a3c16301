/*
 * Backs a WPF property grid for the active SolidWorks model. It reads a DataTable of file
 * properties through PropertiesReaderService, shows it as PropertiesTable, and writes each cell
 * edit back to the file through the table's ColumnChanged event. OriginalPropertiesTable keeps the
 * latest unfiltered read, and filter rebuilds start from it: FilterColumns applies the column list
 * in ColumnDataForFilter, then DoFilterData applies the per-column value lists in
 * RowDataForFilter. Each time PropertiesTable is replaced, OnColumnChanged has to be attached to
 * the new table, or edits stop being written. The File Path and Configuration columns name the
 * file and configuration for every write and delete, so they are kept read-only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Xarial.XToolkit.Wpf;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// View model for the property grid; its public handlers take the grid, a header button or the
    /// selected cells from the view.
    /// </summary>
    public class PropertiesTableVM : ObservableObject
    {
        /// <summary>
        /// Reads, writes and deletes properties; every file access in this class goes through it.
        /// </summary>
        private readonly PropertiesReaderService m_PrpsReader;

        /// <summary>
        /// Native application object, used here only to find the active document.
        /// </summary>
        private readonly SolidWorks.Interop.sldworks.SldWorks swApp;

        /// <summary>
        /// One shared brush marks the header of every column or filter button that has a filter in
        /// effect.
        /// </summary>
        private static readonly SolidColorBrush newButtonColor = new SolidColorBrush(Colors.DarkGray);

        /// <summary>
        /// Value filter for one grid column: Name is the column header and ColumnData holds the
        /// distinct cell values with their check state. An unchecked value hides the rows that hold
        /// it.
        /// </summary>
        private class RowData : ObservableObject
        {
            private string name;

            public string Name
            {
                get => name;
                set
                {
                    if (this.name != value)
                    {
                        this.name = value;
                        this.OnPropertyChanged("Name");
                    }
                }
            }

            private List<ListItem> columnData;

            public List<ListItem> ColumnData
            {
                get => columnData;
                set
                {
                    if (this.columnData != value)
                    {
                        this.columnData = value;
                        this.OnPropertyChanged("ColumnData");
                    }
                }
            }
        }

        /// <summary>
        /// Check-box entry shown in the filter popups; Text holds either a cell value or a column
        /// name.
        /// </summary>
        public class ListItem : INotifyPropertyChanged
        {
            private bool _isSelected;
            private string _text;
            private string _name;

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        OnPropertyChanged(nameof(IsSelected));
                    }
                }
            }

            public string Text
            {
                get => _text;
                set
                {
                    if (_text != value)
                    {
                        _text = value;
                        OnPropertyChanged(nameof(Text));
                    }
                }
            }

            public string Name
            {
                get => _name;
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        OnPropertyChanged(nameof(Name));
                    }
                }
            }

            /// <summary>
            /// Only another object of exactly the same runtime type can be equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                    return false;

                return Equals(obj as ListItem);
            }

            /// <summary>
            /// Equality ignores IsSelected, so the Distinct call in GetDataForColumn collapses
            /// repeated cell values: rows holding "Steel", "Steel" and "Al" give two entries. The
            /// list items built in this class never set Name, so it is null on both sides.
            /// </summary>
            public bool Equals(ListItem other)
            {
                if (other == null)
                    return false;

                return Text == other.Text && Name == other.Name;
            }

            /// <summary>
            /// Hashes the same two fields that Equals compares, which the hash-based Distinct needs
            /// in order to find duplicates.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(Text, Name);

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ICommand OnReadProperties { get; }

        public ICommand OnReadCutList { get; }

        public ICommand OnClearFilter { get; }

        public ICommand OnCheckCheckBox { get; }

        public ICommand OnCreatePropertyColumn { get; }

        private DataTable m_PropertiesTable;

        public DataTable PropertiesTable
        {
            get { return m_PropertiesTable; }
            // Marks the key columns read-only on every table assigned, so grid edits, paste and
            // delete leave them alone. This also covers tables built by FilterColumns, whose new
            // columns lose that flag. The value is dereferenced, so it must not be null.
            set
            {
                m_PropertiesTable = value;
                if (m_PropertiesTable.Columns.Contains("File Path"))
                {
                    m_PropertiesTable.Columns["File Path"].ReadOnly = true;
                }

                if (m_PropertiesTable.Columns.Contains("Configuration"))
                {
                    m_PropertiesTable.Columns["Configuration"].ReadOnly = true;
                }
                OnPropertyChanged("PropertiesTable");
            }
        }

        /// <summary>
        /// Result of the last filter rebuild. A column's value list is taken from it the first time
        /// that column's popup opens, so the list holds only values still visible at that point.
        /// </summary>
        public DataTable FilteredPropertiesTable { get; set; }
        /// <summary>
        /// Latest unfiltered read, and the source that every filter rebuild starts from.
        /// </summary>
        public DataTable OriginalPropertiesTable { get; set; }
        /// <summary>
        /// Path of the model last read; a different path on the next read discards all filter
        /// state.
        /// </summary>
        public string ActiveModelPath { get; set; }

        /// <summary>
        /// Passed to every read. IncludeCutList also blocks editing and column creation, and SetUI
        /// sets IsThisPartMode.
        /// </summary>
        public OptionsForReading ReceivedOptionsForReading { get; set; } = new OptionsForReading();

        /// <summary>
        /// Prompt shown in the status text until a sum or product sum is computed.
        /// </summary>
        private string _calculatedValue = "Please select cells of one column to get sum OR cells of two different columns to get a product sum.";
        /// <summary>
        /// Header brushes keyed by column name, or by a filter button's Name for the column filter.
        /// </summary>
        private Dictionary<string, Brush> _columnBackgroundColors = new Dictionary<string, Brush>();
        /// <summary>
        /// One entry per column whose value popup has been opened, kept with its check states until
        /// the filters are cleared or another model is read.
        /// </summary>
        private List<RowData> RowDataForFilter { get; set; } = new List<RowData>();
        /// <summary>
        /// Column visibility list. While it is empty no column filter is in use, and
        /// OnFilterColumns then builds it from OriginalPropertiesTable.
        /// </summary>
        private List<ListItem> ColumnDataForFilter { get; set; } = new List<ListItem>();

        public PropertiesTableVM(PropertiesReaderService prpsReader, Xarial.XCad.IXApplication app)
        {
            // Unwraps the native application object from the xCAD wrapper so ActiveDoc can be read
            // directly.
            swApp = (app as Xarial.XCad.SolidWorks.ISwApplication).Sw as SolidWorks.Interop.sldworks.SldWorks;

            m_PrpsReader = prpsReader;

            // The command starts the read and returns; the work continues asynchronously in
            // PerformOnReadProperties.
            OnReadProperties = new RelayCommand(async () => await PerformOnReadProperties());
            OnClearFilter = new RelayCommand(() => PerformOnClearFilter());
            OnCreatePropertyColumn = new RelayCommand(() => PerformOnCreatePropertyColumn());
        }

        /// <summary>
        /// Reads the active model's properties into a new table. Filters are kept when the same
        /// model is read again and reset when another model is active.
        /// </summary>
        private async System.Threading.Tasks.Task PerformOnReadProperties()
        {
            // With no active document there is nothing to read.
            if (!(swApp.ActiveDoc is SolidWorks.Interop.sldworks.ModelDoc2))
            {
                _ = MessageBox.Show("Activate a part or assembly, then press 'Properties'.");
                return;
            }

            Statistics.readUsed++;
            MessageBoxResult result = MessageBoxResult.Yes;

            // Only the combination of cut lists and all configurations asks for confirmation; any
            // other option set reads straight away, with result left at Yes.
            if (ReceivedOptionsForReading.IncludeCutList && ReceivedOptionsForReading.IncludeAllConfigs)
            {
                result = MessageBox.Show("This functiom will rebuild all configuration and may take a longer time. Do you still want to continue?", "", MessageBoxButton.YesNo);
            }

            // Answering No leaves the shown table and the filters untouched.
            if (result == MessageBoxResult.Yes)
            {
                // The wait cursor stays up for the whole background read and is cleared after the
                // await.
                Mouse.OverrideCursor = Cursors.Wait;

                await System.Threading.Tasks.Task.Run(() =>
                {
                    OriginalPropertiesTable = FilteredPropertiesTable = PropertiesTable = m_PrpsReader.ReadProperties(ReceivedOptionsForReading);

                    SolidWorks.Interop.sldworks.ModelDoc2 swModel = (SolidWorks.Interop.sldworks.ModelDoc2)swApp.ActiveDoc;

                    // A different model path means the cached filter lists and header colors
                    // belong to another model, so they are cleared and the table is shown
                    // unfiltered.
                    if (ActiveModelPath != swModel.GetPathName())
                    {
                        ActiveModelPath = swModel.GetPathName();

                        ColumnDataForFilter?.Clear();
                        RowDataForFilter?.Clear();
                        ColumnBackgroundColors?.Clear();

                        OriginalPropertiesTable = FilteredPropertiesTable = PropertiesTable = m_PrpsReader.ReadProperties(ReceivedOptionsForReading);
                    }
                    else
                    {
                        // Same model: the fresh read becomes the new source, and the kept column
                        // and value filters are applied to it again.
                        OriginalPropertiesTable = m_PrpsReader.ReadProperties(ReceivedOptionsForReading);

                        FilteredPropertiesTable = PropertiesTable = DoFilterData(FilterColumns(OriginalPropertiesTable));
                    }
                    // The dictionary may have been cleared in place, so the change is raised by
                    // name for the header bindings.
                    OnPropertyChanged("ColumnBackgroundColors");
                    // Each new table needs this handler, or grid edits would no longer reach the
                    // files.
                    PropertiesTable.ColumnChanged += OnColumnChanged;
                });

                Mouse.OverrideCursor = null;
            }
        }

        #region editable properties

        /// <summary>
        /// Backing field. It is public, but only the property raises the change notices for it and
        /// for both visibility values.
        /// </summary>
        public bool _isPartUICollapsed;

        /// <summary>
        /// The part UI is shown when this is false and the assembly UI when it is true. Both
        /// visibility properties derive from it, so their change is raised here as well.
        /// </summary>
        public bool IsPartUICollapsed
        {
            get { return _isPartUICollapsed; }
            set
            {
                if (_isPartUICollapsed != value)
                {
                    _isPartUICollapsed = value;

                    OnPropertyChanged(nameof(IsPartUICollapsed));
                    OnPropertyChanged(nameof(PartUIVisibility));
                    OnPropertyChanged(nameof(AssemblyUIVisibility));
                }
            }
        }

        /// <summary>
        /// Switches between the part and assembly layouts by the active document's type; with no
        /// active document nothing changes.
        /// </summary>
        public void SetUI()
        {
            SolidWorks.Interop.sldworks.ModelDoc2 swModel = swApp.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            if (swModel == null)
            {
                return;
            }
            // Type code 1 selects part mode; any other document type selects assembly mode.
            if (swModel.GetType() == 1)
            {
                ReceivedOptionsForReading.IsThisPartMode = true;
                IsPartUICollapsed = false;
            }
            else
            {
                ReceivedOptionsForReading.IsThisPartMode = false;
                IsPartUICollapsed = true;
            }
        }

        public Visibility PartUIVisibility => IsPartUICollapsed ? Visibility.Collapsed : Visibility.Visible;

        public Visibility AssemblyUIVisibility => IsPartUICollapsed ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Runs for each cell change in a table where it is attached, whether the change was typed,
        /// pasted or cleared. The proposed value is written to the file in the row's File Path
        /// column, for the row's configuration, with the column name as the property name.
        /// </summary>
        public void OnColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            int positionOfFilePath = e.Row.Table.Columns.IndexOf("File Path");
            int positionOfConfiguration = e.Row.Table.Columns.IndexOf("Configuration");

            // With cut lists included only a message is shown. Otherwise a value equal to the
            // empty marker is not written, which keeps the marker that OnDeleteProperty puts in a
            // cell from being saved as a property value.
            if (ReceivedOptionsForReading.IncludeCutList)
            {
                _ = MessageBox.Show("Can't edit properties when the cutlist checkbox is included");
            }
            else if (PropertiesReaderService.Constants.emptyValue != e.Row[e.Column, DataRowVersion.Proposed].ToString())
            {
                // The column filter can hide the key columns; without both of them the target file
                // and configuration are unknown.
                if (positionOfFilePath != -1 && positionOfConfiguration != -1)
                {
                    string filePathString = e.Row.ItemArray[positionOfFilePath].ToString();
                    string configurationString = e.Row.ItemArray[positionOfConfiguration].ToString();

                    // A false return from WriteProperties is reported as a ToolBox component. This
                    // handler does not undo the cell change in either case.
                    if (m_PrpsReader.WriteProperties(filePathString, configurationString, e.Column.ColumnName, e.Row[e.Column, DataRowVersion.Proposed].ToString()))
                    {
                    }
                    else
                    {
                        _ = MessageBox.Show("Can't edit property for ToolBox component. The property has not been updated in the component.");
                    }
                }
                else
                {
                    _ = MessageBox.Show("Can't find component file path or configuration. Please clear the filter.");
                }
            }
        }

        /// <summary>
        /// Deletes a property from the row's file and configuration and returns a status string for
        /// the caller. It returns "MadeEmpty" on success, "ToolBox" when the delete fails, and
        /// "FilePathAndConfiguration" when a key column is missing from the table.
        /// </summary>
        public string OnDeleteProperty(DataRow dataRow, string propertyNameToBeDeleted)
        {
            int positionOfFilePath = dataRow.Table.Columns.IndexOf("File Path");
            int positionOfConfiguration = dataRow.Table.Columns.IndexOf("Configuration");

            if (positionOfFilePath != -1 && positionOfConfiguration != -1)
            {
                string filePathString = dataRow.ItemArray[positionOfFilePath].ToString();
                string configurationString = dataRow.ItemArray[positionOfConfiguration].ToString();

                if (m_PrpsReader.DeleteProperty(filePathString, configurationString, propertyNameToBeDeleted))
                {
                    // The empty marker is shown in the cell. OnColumnChanged ignores that value,
                    // so this assignment does not write the property back.
                    dataRow[propertyNameToBeDeleted] = PropertiesReaderService.Constants.emptyValue;

                    return "MadeEmpty";
                }
                else
                {
                    return "ToolBox";
                }
            }
            return "FilePathAndConfiguration";
        }

        #endregion editable properties

        #region "Calculate Sum For Selected Cells"

        public string CalculatedValue
        {
            get { return _calculatedValue; }
            set
            {
                _calculatedValue = value;
                OnPropertyChanged(nameof(CalculatedValue));
            }
        }

        /// <summary>
        /// Builds a status line from the grid selection. Cells of one column are summed. Cells
        /// spread over exactly two columns give the sum, over each selected row, of that row's two
        /// values multiplied. Three or more columns, or a selected item that is not a row, leave
        /// the previous text in place; one or no selected cell shows the prompt.
        /// </summary>
        public void CalculateValuesOfSelectedCells(DataGrid dataGrid)
        {
            if (dataGrid.SelectedCells.Count > 1)
            {
                bool isTheSameColumnSelected = true;
                bool isSelectedCellProduct = true;
                // Column position of the first selected cell; any later cell in another column
                // clears isTheSameColumnSelected.
                int? cellPosO = null;

                // Distinct column positions seen so far; a third one ends the method early.
                HashSet<int> columnPos = new HashSet<int>();

                foreach (DataGridCellInfo cellInfo in dataGrid.SelectedCells)
                {
                    if (!(cellInfo.Item is DataRowView dataRowView))
                    {
                        return;
                    }

                    string cellColumn = cellInfo.Column.Header.ToString();
                    int cellPosN = dataRowView.Row.Table.Columns.IndexOf(cellColumn);

                    if (!cellPosO.HasValue)
                    {
                        cellPosO = cellPosN;
                    }
                    else if (cellPosO != cellPosN)
                    {
                        isTheSameColumnSelected = false;
                    }

                    if (!columnPos.Contains(cellPosN))
                    {
                        columnPos.Add(cellPosN);

                        if (columnPos.Count > 2)
                        {
                            return;
                        }
                    }

                    if (!isTheSameColumnSelected && !isSelectedCellProduct)
                    {
                        return;
                    }
                }

                // Exactly two distinct columns mean a product sum; a single column falls through
                // to the plain sum.
                if (columnPos.Count != 2)
                {
                    isSelectedCellProduct = false;
                }

                if (isSelectedCellProduct)
                {
                    double productSum = 0.0;
                    // Rows already counted, so a row with both of its cells selected counts once.
                    // The row's values in both columns are used even when only one of its cells is
                    // selected.
                    var validRows = new HashSet<DataRow>();

                    foreach (DataGridCellInfo cellInfo in dataGrid.SelectedCells)
                    {
                        DataRow currentRow = (cellInfo.Item as DataRowView).Row;

                        if (!validRows.Contains(currentRow))
                        {
                            // A HashSet does not promise an order, but the product is the same
                            // either way round.
                            string firstValue = currentRow.ItemArray[columnPos.First()].ToString();
                            string secondValue = currentRow.ItemArray[columnPos.Last()].ToString();

                            CultureInfo en = CultureInfo.GetCultureInfo("en-US");

                            // Parsing allows a decimal point but no group separators, so "4,5" or
                            // "1,234" fails, and a failed parse leaves 0. For example, rows
                            // holding 2 and 1.5 and holding 3 and 0.5 give 2*1.5 + 3*0.5 = 4.50.
                            _ = double.TryParse(firstValue, NumberStyles.Float, en, out double valueX);
                            _ = double.TryParse(secondValue, NumberStyles.Float, en, out double valueY);

                            productSum = productSum + valueX * valueY;
                            validRows.Add(currentRow);
                        }
                    }
                    // N2 in the invariant culture prints two decimals with comma grouping, so
                    // 1234.5 shows as "1,234.50".
                    CalculatedValue = "Product sum of two selected column's cells: " + productSum.ToString("N2", CultureInfo.InvariantCulture);
                }
                else if (isTheSameColumnSelected)
                {
                    // Each selected cell adds its parsed value once, and unparsable text adds 0:
                    // selecting 2, 3 and "n/a" shows 5.00.
                    double cellsSum = 0.0;

                    foreach (DataGridCellInfo cellInfo in dataGrid.SelectedCells)
                    {
                        DataRowView dataRowView = cellInfo.Item as DataRowView;
                        DataRow dataRow = dataRowView.Row;

                        string ColumnHeader = cellInfo.Column.Header.ToString();
                        int position = dataRowView.Row.Table.Columns.IndexOf(ColumnHeader);

                        string cellValue = dataRow.ItemArray[position].ToString();

                        CultureInfo en = CultureInfo.GetCultureInfo("en-US");
                        _ = double.TryParse(cellValue, NumberStyles.Float, en, out double number);

                        cellsSum = cellsSum + number;
                    }
                    CalculatedValue = "Sum of selected cells: " + cellsSum.ToString("N2", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                CalculatedValue = "Please select cells of one column to get sum OR cells of two different columns to get a product sum.";
            }
        }

        #endregion "Calculate Sum For Selected Cells"

        #region "Clear Filter"

        /// <summary>
        /// Shows the last read again, unfiltered, and drops all value and column filter state along
        /// with the header colors.
        /// </summary>
        private void PerformOnClearFilter()
        {
            if (PropertiesTable == null)
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            FilteredPropertiesTable = PropertiesTable = OriginalPropertiesTable;
            // OriginalPropertiesTable may already carry this handler from an earlier read, so it
            // is removed first and each edit is written once.
            PropertiesTable.ColumnChanged -= OnColumnChanged;
            PropertiesTable.ColumnChanged += OnColumnChanged;

            // The lists are cleared in place. The column list is left empty, so the next column
            // popup rebuilds it from the original table.
            ColumnDataForFilter?.Clear();
            RowDataForFilter?.Clear();
            ColumnBackgroundColors?.Clear();

            OnPropertyChanged("ColumnBackgroundColors");

            Mouse.OverrideCursor = null;
        }

        #endregion "Clear Filter"

        #region "Create Column"

        /// <summary>
        /// Asks for a new property name in a popup at the mouse and adds a column of that name
        /// filled with the empty marker. Nothing in this method writes to a file, so the property
        /// reaches a file only when a cell in the new column is edited.
        /// </summary>
        private void PerformOnCreatePropertyColumn()
        {
            if (PropertiesTable == null)
            {
                return;
            }

            if (ReceivedOptionsForReading.IncludeCutList)
            {
                _ = MessageBox.Show("Can't creat properties when Cutlist is include. Please uncheck the cutlist option and press the read properties button again.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string enteredName = string.Empty;
            NameInput nameInput = new NameInput();
            Popup namePopup = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.Mouse,
                Child = nameInput,
                IsOpen = true,
                StaysOpen = false
            };

            nameInput.okButton.Click += (okSender, okArgs) =>
            {
                enteredName = nameInput.EnteredText;
                // A null or empty name changes nothing, and the popup stays open.
                if (enteredName != null && enteredName != string.Empty)
                {
                    if (nameInput.ConfigurationSpecific)
                    {
                        // The suffix is added before the duplicate check, so "Mass" becomes
                        // "Mass-CS" and can sit beside an existing "Mass".
                        enteredName += "-CS";
                    }

                    namePopup.IsOpen = false;
                    // A copy is built and then assigned, so the setter raises the change the grid
                    // needs to show the new column. A DataTable copy carries no event handlers,
                    // which is why the handler is attached again below.
                    DataTable dataTable = PropertiesTable.Copy();

                    if (!dataTable.Columns.Contains(enteredName))
                    {
                        _ = dataTable.Columns.Add(enteredName);
                        foreach (DataRow row in dataTable.Rows)
                        {
                            // The copy is filled before the handler is attached, so these values
                            // are not written to any file.
                            row[enteredName] = PropertiesReaderService.Constants.emptyValue;
                        }
                        // Filtering rebuilds from the original table, so the column is added there
                        // too, and to the column list once that is in use.
                        if (!OriginalPropertiesTable.Columns.Contains(enteredName))
                        {
                            OriginalPropertiesTable.Columns.Add(new DataColumn(enteredName) { DefaultValue = PropertiesReaderService.Constants.emptyValue });
                        }
                        if (ColumnDataForFilter.Count > 0)
                        {
                            ColumnDataForFilter.Add(new ListItem { IsSelected = true, Text = enteredName });
                        }
                        PropertiesTable = dataTable;
                        PropertiesTable.ColumnChanged += OnColumnChanged;
                    }
                    else
                    {
                        _ = MessageBox.Show("The property name already exists");
                    }
                }
            };
            // Cancel only closes the popup; with StaysOpen false, a click outside also closes it
            // without a change.
            nameInput.cancelButton.Click += (cancelSender, cancelArgs) =>
            {
                namePopup.IsOpen = false;
            };
        }

        #endregion "Create Column"

        #region "Filter Table"

        public Dictionary<string, Brush> ColumnBackgroundColors
        {
            get { return _columnBackgroundColors; }
            set
            {
                _columnBackgroundColors = value;
                OnPropertyChanged(nameof(ColumnBackgroundColors));
            }
        }

        /// <summary>
        /// With true, adds or updates the column's entry with the shared brush; with false, removes
        /// it. The dictionary is changed in place, so the change is raised by hand. Removing a name
        /// that has no entry does nothing and raises no change.
        /// </summary>
        public void SetColumnBackgroundColor(string columnName, bool addOrRemove)
        {
            if (ColumnBackgroundColors.ContainsKey(columnName))
            {
                if (addOrRemove == true)
                {
                    ColumnBackgroundColors[columnName] = newButtonColor;
                }
                else
                {
                    ColumnBackgroundColors.Remove(columnName);
                }
                OnPropertyChanged(nameof(ColumnBackgroundColors));
                return;
            }
            if (addOrRemove == true)
            {
                ColumnBackgroundColors.Add(columnName, newButtonColor);
                OnPropertyChanged(nameof(ColumnBackgroundColors));
            }
        }

        /// <summary>
        /// Filter popup opened last, shared by both filter kinds; a click on any filter button
        /// while it is open only closes it.
        /// </summary>
        private Popup CurrentPopup { get; set; }

        /// <summary>
        /// Opens the value filter for the column whose header holds the clicked button. The sender
        /// must be a Button inside a DataGridColumnHeader; the event arguments are not used.
        /// </summary>
        public void OnFilterTable(object sender, DataColumnChangeEventArgs e)
        {
            if (PropertiesTable == null)
            {
                return;
            }

            Button button = (Button)sender;
            string columnName = GetHeaderName(button);

            List<ListItem> rowDataForFilter = new List<ListItem>();

            PopupContent popupContent = new PopupContent();
            Popup popup = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.Mouse,
                Child = popupContent,
                IsOpen = true,
                StaysOpen = false
            };

            // A second click while a popup is open only closes that popup, and the popup created
            // above with it.
            if (CurrentPopup != null && CurrentPopup.IsOpen)
            {
                popup.IsOpen = false;
                CurrentPopup.IsOpen = false;
                CurrentPopup = null;
                return;
            }

            // The first opening of a column builds its value list from FilteredPropertiesTable, so
            // values already hidden by other filters do not appear. Later openings reuse the
            // stored list and its check states.
            if (!RowDataForFilter.Any(item => item.Name == columnName))
            {
                rowDataForFilter = GetDataForColumn(columnName, FilteredPropertiesTable);

                RowDataForFilter.Add(new RowData
                {
                    Name = columnName,
                    ColumnData = rowDataForFilter
                });
            }
            else
            {
                rowDataForFilter = RowDataForFilter.Single(item => item.Name == columnName).ColumnData;
            }

            popupContent.listOfRowsValues.ItemsSource = rowDataForFilter;

            // Search shows only values that contain the text, ignoring case. The shown items are
            // the same objects as the stored list, so checking one in a search result changes the
            // stored entry.
            popupContent.SearchTextBox.TextChanged += (okSender, okArgs) =>
            {
                string searchText = popupContent.SearchTextBox.Text;
                if (okSender != null)
                {
                    if (searchText == string.Empty)
                    {
                        popupContent.listOfRowsValues.ItemsSource = rowDataForFilter;
                    }
                    else
                    {
                        List<ListItem> filteredItems = new List<ListItem>();

                        filteredItems = rowDataForFilter.Where(item => item.Text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                        popupContent.listOfRowsValues.ItemsSource = filteredItems;
                    }
                }
            };

            popupContent.okButton.Click += (okSender, okArgs) =>
            {
                // Copies check states from the shown items to the stored list by text; values
                // hidden by the search keep their state.
                MatchChangesInSelection(popupContent.listOfRowsValues.Items, rowDataForFilter);

                // With everything selected this is the original table, which may already carry
                // the handler.
                PropertiesTable = FilteredPropertiesTable = DoFilterData(FilterColumns(OriginalPropertiesTable));
                PropertiesTable.ColumnChanged -= OnColumnChanged;
                PropertiesTable.ColumnChanged += OnColumnChanged;

                // The header stays marked while any value of this column is unchecked.
                if (rowDataForFilter.Any(member => member.IsSelected == false))
                {
                    SetColumnBackgroundColor(columnName, true);
                }
                else
                {
                    SetColumnBackgroundColor(columnName, false);
                }

                popup.IsOpen = false;
            };
            popupContent.cancelButton.Click += (cancelSender, cancelArgs) =>
            {
                popup.IsOpen = false;
            };
            // Select all applies to every value of the column, including values hidden by the
            // current search.
            popupContent.SelectAllCheck.Click += (selectSender, selectArgs) =>
            {
                foreach (ListItem row in rowDataForFilter)
                {
                    row.IsSelected = popupContent.SelectAllCheck.IsChecked.Value;
                }
            };
            popup.IsOpen = true;
            CurrentPopup = popup;
        }

        /// <summary>
        /// Removes every row that holds an unchecked value in a filtered column. With every value
        /// checked, it returns the input instance itself rather than a copy.
        /// </summary>
        private DataTable DoFilterData(DataTable originalData)
        {
            bool allColumnContentsAreSelected = RowDataForFilter.All(outer => outer.ColumnData.All(inner => inner.IsSelected));

            if (allColumnContentsAreSelected)
            {
                return originalData;
            }

            DataTable filteredData = originalData.Copy();

            foreach (var columnToBeFiltered in RowDataForFilter)
            {
                foreach (var columnData in columnToBeFiltered.ColumnData)
                {
                    if (!columnData.IsSelected)
                    {
                        string content = columnData.Text;

                        // A value filter on a column removed by the column filter is skipped.
                        if (originalData.Columns.IndexOf(columnToBeFiltered.Name) != -1)
                        {
                            // Backslashes and closing brackets in the name are escaped, and quotes
                            // in the value are doubled: column A]B with value It's gives [A\]B] =
                            // 'It''s'.
                            string filter = string.Format("[{0}] = '{1}'", columnToBeFiltered.Name.Replace("\\", "\\\\").Replace("]", "\\]"), content.Replace("'", "''"));

                            // Select returns an array, so removing rows inside this loop does not
                            // disturb the enumeration.
                            foreach (DataRow row in filteredData.Select(filter))
                            {
                                if (row != null)
                                {
                                    filteredData.Rows.Remove(row);
                                }
                            }
                        }
                    }
                }
            }
            return filteredData;
        }

        /// <summary>
        /// Makes one checked entry per row with the cell's text; a column missing from the table
        /// gives an empty list.
        /// </summary>
        private List<ListItem> GetDataForColumn(string columnName, DataTable dataTable)
        {
            List<ListItem> properties = new List<ListItem>();
            if (dataTable.Columns.Contains(columnName))
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    properties.Add(new ListItem
                    {
                        IsSelected = true,
                        Text = row[columnName].ToString(),
                    });
                }
            }

            return properties.Distinct().ToList();
        }

        /// <summary>
        /// Returns the header text of the column that owns the button, or null when the button is
        /// not inside a column header.
        /// </summary>
        private string GetHeaderName(Button button)
        {
            DataGridColumnHeader currentDataGridColumnHeader = FindVisualParent<DataGridColumnHeader>(button);

            if (currentDataGridColumnHeader != null)
            {
                string name = currentDataGridColumnHeader.Column.Header.ToString();
                return name;
            }
            return null;
        }

        /// <summary>
        /// Walks up the visual tree from the child's parent and returns the first element of type
        /// T, or null at the root.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);

            if (parent == null)
            {
                return null;
            }

            if (parent is T parentAsT)
            {
                return parentAsT;
            }

            return FindVisualParent<T>(parent);
        }

        #endregion "Filter Table"

        #region "Filter Columns"

        /// <summary>
        /// Opens the popup that shows or hides columns. Its list is built from
        /// OriginalPropertiesTable on first use and is kept with its check states until the filters
        /// are cleared or another model is read.
        /// </summary>
        public void OnFilterColumns(object sender, RoutedEventArgs e)
        {
            if (PropertiesTable == null)
            {
                return;
            }

            Button button = (Button)sender;

            if (CurrentPopup != null && CurrentPopup.IsOpen)
            {
                CurrentPopup.IsOpen = false;
                CurrentPopup = null;
                return;
            }

            if (ColumnDataForFilter.Count == 0)
            {
                ColumnDataForFilter = GetColumnList(OriginalPropertiesTable);
            }

            PopupContent popupContent = new PopupContent();

            popupContent.FilterTypeName.Text = "Filter columns";
            Popup popup = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.Mouse,
                Child = popupContent,
                IsOpen = true,
                StaysOpen = false
            };

            popupContent.listOfRowsValues.ItemsSource = ColumnDataForFilter;

            popupContent.SearchTextBox.TextChanged += (okSender, okArgs) =>
            {
                string searchText = popupContent.SearchTextBox.Text;
                if (okSender != null)
                {
                    if (searchText == string.Empty)
                    {
                        popupContent.listOfRowsValues.ItemsSource = ColumnDataForFilter;
                    }
                    else
                    {
                        List<ListItem> filteredItems = new List<ListItem>();

                        filteredItems = ColumnDataForFilter.Where(item => item.Text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                        popupContent.listOfRowsValues.ItemsSource = filteredItems;
                    }
                }
            };

            popupContent.okButton.Click += (okSender, okArgs) =>
            {
                // The highlight is keyed by the button's Name, not by a column header, so the
                // filter button stays marked while any column is hidden.
                string filterType = button.Name;

                MatchChangesInSelection(popupContent.listOfRowsValues.Items, ColumnDataForFilter);

                // Both filters are rebuilt from the original read, column filter first, then value
                // filter.
                PropertiesTable = FilteredPropertiesTable = DoFilterData(FilterColumns(OriginalPropertiesTable));
                PropertiesTable.ColumnChanged -= OnColumnChanged;
                PropertiesTable.ColumnChanged += OnColumnChanged;

                if (ColumnDataForFilter.Any(member => member.IsSelected == false))
                {
                    SetColumnBackgroundColor(filterType, true);
                }
                else
                {
                    SetColumnBackgroundColor(filterType, false);
                }

                popup.IsOpen = false;
            };
            popupContent.cancelButton.Click += (cancelSender, cancelArgs) =>
            {
                popup.IsOpen = false;
            };
            popupContent.SelectAllCheck.Click += (selectSender, selectArgs) =>
            {
                foreach (ListItem row in ColumnDataForFilter)
                {
                    row.IsSelected = popupContent.SelectAllCheck.IsChecked.Value;
                }
            };
            popup.IsOpen = true;
            CurrentPopup = popup;
        }

        /// <summary>
        /// For each stored item, copies IsSelected from every shown item with the same Text. Shown
        /// items are read by reflection, so any item type with IsSelected and Text properties
        /// works.
        /// </summary>
        private void MatchChangesInSelection(ItemCollection items, List<ListItem> dataItems)
        {
            foreach (ListItem listItemData in dataItems)
            {
                foreach (var item in items)
                {
                    bool isSelected = (bool)item.GetType().GetProperty("IsSelected").GetValue(item, null);
                    string text = (string)item.GetType().GetProperty("Text").GetValue(item, null);

                    if ((listItemData.Text.ToString() == text) && listItemData.IsSelected != isSelected)
                    {
                        listItemData.IsSelected = isSelected;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a table of only the checked columns, in list order, with each row's values
        /// copied. With all columns checked, or an empty list, it returns the input instance.
        /// </summary>
        private DataTable FilterColumns(DataTable originalData)
        {
            bool allColumnAreSelected = ColumnDataForFilter.All(member => member.IsSelected == true);

            if (allColumnAreSelected == true)
            {
                return originalData;
            }

            DataTable filteredData = new DataTable();

            foreach (ListItem listItemData in ColumnDataForFilter)
            {
                bool isSelected = listItemData.IsSelected;
                string text = listItemData.Text;

                if (isSelected)
                {
                    DataColumn originalColumn;

                    if (originalData.Columns.Contains(text))
                    {
                        originalColumn = originalData.Columns[text];
                    }
                    else
                    {
                        // A selected column name that is not in the source table, e.g. after a
                        // read with other options, is left out.
                        continue;
                    }

                    // New columns keep the data type but not settings such as ReadOnly; the
                    // PropertiesTable setter marks the key columns again.
                    _ = filteredData.Columns.Add(originalColumn.ColumnName, originalColumn.DataType);
                }
            }

            foreach (DataRow originalRow in originalData.Rows)
            {
                DataRow filteredRow = filteredData.NewRow();

                foreach (DataColumn filteredColumn in filteredData.Columns)
                {
                    filteredRow[filteredColumn.ColumnName] = originalRow[filteredColumn.ColumnName];
                }
                filteredData.Rows.Add(filteredRow);
            }

            return filteredData;
        }

        /// <summary>
        /// Lists every column of the table, each one checked, in table order.
        /// </summary>
        private List<ListItem> GetColumnList(DataTable originalData)
        {
            List<ListItem> filterContent = new List<ListItem>();
            foreach (DataColumn column in originalData.Columns)
            {
                filterContent.Add(new ListItem
                {
                    IsSelected = true,
                    Text = column.ColumnName,
                });
            }
            return filterContent;
        }

        #endregion "Filter Columns"

        internal void OnApplyFilter()
        {
            string selectedColumn = "File Path";

            if (!string.IsNullOrEmpty(selectedColumn))
            {
                DataView dv = PropertiesTable.DefaultView;
                dv.Sort = "SIZE DESC";
                dv.RowFilter = "SIZE LIKE '%4,00W%'";
                PropertiesTable = dv.ToTable();
            }
        }

        #region "Reorder columns"

        public void ReorderColumns(DataGrid dataGrid)
        {
            var dataGridColumns = dataGrid.Columns;
            foreach (DataGridColumn column in dataGridColumns.OrderBy(c => c.DisplayIndex))
            {
                // Table columns are moved to each grid column's display index, in display order
                // and by name, so cell lookups by position follow the order shown on screen. This
                // assumes the grid and the table have the same number of columns.
                PropertiesTable.Columns[column.Header.ToString()].SetOrdinal(column.DisplayIndex);
            }
        }

        #endregion "Reorder columns"

        #region "On user paste"

        /// <summary>
        /// Pastes clipboard text into the selected cells. The text is split on any line break,
        /// blank lines are dropped, and only the first tab-separated field of each line is kept:
        /// "10\t20\r\n\r\n30" gives "10" and "30".
        /// </summary>
        public void OnPaste(IList<DataGridCellInfo> selectedCells)
        {
            string[] SplitString = Clipboard.GetText().Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).Where(row => !string.IsNullOrWhiteSpace(row)).Select(row => row.Split('\t')[0]).ToArray();

            // A single value goes into every selected writable cell, and each assignment is
            // written back through OnColumnChanged.
            if (selectedCells.Count > 0 && selectedCells != null && SplitString.Length == 1)
            {
                foreach (DataGridCellInfo info in selectedCells)
                {
                    if (info.Item is DataRowView view)
                    {
                        DataRow row = view.Row;
                        string ColumnHeader = info.Column.Header.ToString();
                        // The read-only key columns (file path, configuration) are skipped.
                        if (!row.Table.Columns[ColumnHeader].ReadOnly)
                        {
                            row[ColumnHeader] = SplitString[0];
                        }
                    }
                }
            }
            else if (selectedCells.Count > 0 && selectedCells != null && SplitString.Length > 1)
            {
                // Several values fill downward, one per row, in the first selected cell's column,
                // starting at that cell's row. The index follows the table's row order, which may
                // differ from a sorted grid. Values past the last row are dropped, and a read-only
                // column takes nothing.
                DataGridCellInfo position = selectedCells[0];
                DataRow row = ((DataRowView)position.Item).Row;
                int positionRow = PropertiesTable.Rows.IndexOf(row);
                DataRow dataRow = PropertiesTable.Rows[positionRow];
                string ColumnHeader = selectedCells[0].Column.Header.ToString();
                if (PropertiesTable.Columns[ColumnHeader].ReadOnly)
                {
                    return;
                }

                for (int i = 0; i < SplitString.Length; i++)
                {
                    if (PropertiesTable.Rows.Count - 1 < positionRow + i)
                    {
                        return;
                    }

                    PropertiesTable.Rows[positionRow + i][ColumnHeader] = SplitString[i];
                }
            }
        }

        #endregion "On user paste"

        #region "On user delete"

        /// <summary>
        /// Clears each selected cell in turn; items that are not data rows, such as the grid's
        /// new-row placeholder, are skipped.
        /// </summary>
        internal void DeleteValues(IList<DataGridCellInfo> selectedCells)
        {
            foreach (DataGridCellInfo info in selectedCells)
            {
                if (info.Item is DataRowView view)
                {
                    DataRow row = view.Row;
                    string ColumnHeader = info.Column.Header.ToString();
                    // Each cleared cell raises ColumnChanged, so an empty string is written to the
                    // file as the new value. The absence marker is not used here. The read-only key
                    // columns are skipped.
                    if (!row.Table.Columns[ColumnHeader].ReadOnly)
                    {
                        row[ColumnHeader] = "";
                    }
                }
            }
        }

        #endregion "On user delete"
    }
}
