/*
 * Hosts the editable property grid and wires its events to PropertiesTableVM, which does the
 * reading, editing, filtering, pasting and template work while the window handles menus,
 * selection, scrolling and row locking. The constructor builds the reader service and view model,
 * binds the view model as DataContext and hands it a FreeRowProvider that returns the first row of
 * the current view. In the free edition only that row stays editable: LoadingRow styles rows as
 * they are created, and ScheduleRowLockRefresh restyles the rows that exist whenever the items or
 * the license state change. Locked cells are dropped from the selection, their edits are cancelled
 * and their clipboard content is blanked. Closing only hides the window, so one instance lives on
 * and is shown again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Peers;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Media.Effects;
using SolidWorks.Interop.sldworks;
using Xarial.XCad.SolidWorks.UI;
using PropertyManagerAddIn.Licensing;
using Xarial.XCad.UI;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// Interaction logic for PropertiesTableWindow.xaml
    /// </summary>
    /// 
    [ComVisible(true)]
    public partial class PropertiesTableWindow : Window
    {

        private readonly Xarial.XCad.IXApplication m_App;
        private readonly PropertiesTableVM m_propertiesTableVM;
        private readonly PropertiesReaderService m_PrpsReader;
        /// <summary>
        /// Set to the grid that raised the latest selection change.
        /// </summary>
        private DataGrid m_grid;
        private double totalTime = 2000; // 2 seconds for the scroll animation; can be changed
        private int initialDelay = 35; // intital delay at which the scrollviwer scrolls
        private int minDelay = 5; // the the fastest scrolling of the scroll viewer; the smaller the number, the faster the scroll
        /// <summary>
        /// True from a left mouse press until its release; the auto-scroll loop runs while it stays
        /// set.
        /// </summary>
        private bool selecting = false;
        /// <summary>Counts presses, so a scroll loop ends once a newer press has started its own.</summary>
        private int m_SelectPress;
        private ScrollViewer m_GridScrollViewer;

        // Rows outside the free version's row 1 are kept with disabled
        // styling (not collapsed), so the row layout stays identical.
        private static readonly Brush s_LockedBackground = CreateFrozenBrush(Color.FromRgb(0xEE, 0xEE, 0xEE));
        private static readonly Brush s_LockedForeground = CreateFrozenBrush(Color.FromRgb(0x99, 0x99, 0x99));
        /// <summary>
        /// Set while a row lock refresh is queued, so any number of requests before it runs produce
        /// one refresh.
        /// </summary>
        private bool m_RowLockRefreshPending;
        /// <summary>
        /// Set while RemoveLockedCellsFromSelection rewrites the selection, so the selection events
        /// that rewrite raises do not filter again.
        /// </summary>
        private bool m_FilteringSelection;

        // Background of read-only cut list columns.
        private static readonly Brush s_CutListBackground = CreateFrozenBrush(Color.FromRgb(0xF3, 0xF3, 0xF3));

        public PropertiesTableWindow(Xarial.XCad.IXApplication app)
        {
            InitializeComponent();

            m_App = app;
            m_PrpsReader = new PropertiesReaderService(m_App);

            //Prepare View Model and view itself
            m_propertiesTableVM = new PropertiesTableVM(m_PrpsReader, m_App);
            this.DataContext = m_propertiesTableVM;

            // Lets keyboard input reach this modeless WPF window when it is shown from a Win32 or
            // Windows Forms host.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(
                this);

            // Assigned before any column is generated, because DataGrid_AutoGeneratingColumn bases
            // the cut list cell style on this style.
            NameOfDataGrid1.CellStyle = CreateCellStyle();

            // Only the exact value "1" turns column virtualization off, so every column's cells
            // are created rather than just the visible ones.
            if (Environment.GetEnvironmentVariable("PM_DIAGNOSTICS") == "1")
            {
                NameOfDataGrid1.EnableColumnVirtualization = false;
            }

            // The top row is the first DataRowView in Items, which reflects the current filtering
            // and sorting; for an empty view it is null.
            m_propertiesTableVM.FreeRowProvider = () =>
            {
                foreach (var item in NameOfDataGrid1.Items)
                {
                    if (item is DataRowView drv)
                    {
                        return drv.Row;
                    }
                }

                return null;
            };

            // The row lock styling depends on the licensing state and applies to
            // exactly one row at a time, which the filter can change at any time.
            ((INotifyCollectionChanged)NameOfDataGrid1.Items).CollectionChanged += (s, e) => ScheduleRowLockRefresh();

            // Apply the license state whenever it changes.
            LicenseService.Changed += () => Dispatcher.BeginInvoke(
                (Action)ScheduleRowLockRefresh);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The close is cancelled and the window is only hidden, so the same instance and view
            // model are reused; the reading options are cleared, so the next time it is shown
            // every include checkbox starts unchecked.
            this.Visibility = Visibility.Hidden;
            this.m_propertiesTableVM.ReceivedOptionsForReading.IncludeAllConfigs = false;
            this.m_propertiesTableVM.ReceivedOptionsForReading.IncludeOnlyMain = false;
            this.m_propertiesTableVM.ReceivedOptionsForReading.IncludeCutList = false;
            this.m_propertiesTableVM.ReceivedOptionsForReading.IncludeBomExcluded = false;
            this.m_propertiesTableVM.ReceivedOptionsForReading.IncludeAssemblies = false;
            this.m_propertiesTableVM.ReceivedOptionsForReading.IncludeToolBox = false;

            e.Cancel = true;
        }

        private void DeleteProperty_Click(object sender, RoutedEventArgs e)
        {
            m_propertiesTableVM.DeleteProperties(NameOfDataGrid1.SelectedCells.ToList());
        }


        #region Template picker and Settings

        private void TemplateButton_Click(object sender, RoutedEventArgs e)
        {
            // Anchored below the button, not below the mouse.
            var menu = new ContextMenu
            {
                PlacementTarget = TemplateButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            };

            var noneItem = new MenuItem
            {
                Header = "None (all columns)",
                IsChecked = m_propertiesTableVM.ActiveTemplateName == null,
            };
            noneItem.Click += (s, args) => m_propertiesTableVM.ApplyTemplate(null);
            menu.Items.Add(noneItem);

            foreach (var template in m_propertiesTableVM.Templates)
            {
                // Copied into a local so that each click handler applies its own template rather
                // than a shared loop variable.
                var name = template.Name;
                var item = new MenuItem
                {
                    Header = name,
                    IsChecked = string.Equals(
                        m_propertiesTableVM.ActiveTemplateName, name, StringComparison.OrdinalIgnoreCase),
                    ToolTip = m_propertiesTableVM.DescribeTemplate(template),
                };
                item.Click += (s, args) => m_propertiesTableVM.ApplyTemplate(name);
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());

            // Disabled while no table is loaded, since there would be no columns to save.
            var saveItem = new MenuItem
            {
                Header = "Save current columns as template…",
                IsEnabled = m_propertiesTableVM.PropertiesTable != null,
            };
            saveItem.Click += (s, args) =>
                OpenTemplatesWindow(GetShownColumnsInDisplayOrder());
            menu.Items.Add(saveItem);

            var manageItem = new MenuItem
            {
                Header = "Manage templates…",
            };
            manageItem.Click += (s, args) => OpenTemplatesWindow(null);
            menu.Items.Add(manageItem);

            menu.IsOpen = true;
        }

        // Opens the template window. When newTemplateColumns is given it goes
        // straight to the naming page with those columns.
        private void OpenTemplatesWindow(IList<string> newTemplateColumns)
        {
            var window = new TemplatesWindow(
                m_propertiesTableVM, newTemplateColumns, GetAllColumns())
            {
                Owner = this,
            };
            window.ShowDialog();
        }

        private List<string> GetShownColumnsInDisplayOrder()
        {
            // Hidden columns are left out, the rest are sorted by on-screen position instead of
            // data order, and a header that is null is dropped.
            return NameOfDataGrid1.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .Select(c => c.Header?.ToString())
                .Where(h => h != null)
                .ToList();
        }

        private List<string> GetAllColumns()
        {
            // Read from the underlying data table rather than the grid, so columns hidden by a
            // template or filter are included; the internal row id column is excluded, and an
            // empty list is returned while no table is loaded.
            return m_propertiesTableVM.OriginalPropertiesTable?.Columns
                .Cast<DataColumn>()
                .Select(c => c.ColumnName)
                .Where(n => n != PropertiesTableVM.ROW_ID_COLUMN)
                .ToList() ?? new List<string>();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens on click, anchored under the button like the Templates
            // menu.
            var menu = SettingsButton.ContextMenu;
            menu.PlacementTarget = SettingsButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        #endregion

        #region Tooltips

        // Cell tooltips are generated on demand when they open
        // (see PropertiesTableVM.GetCellToolTip).
        private Style CreateCellStyle()
        {
            // The tooltip is given an empty string so that ToolTipOpening fires at all; the real
            // text is fetched only when a cell's tooltip is about to open.
            return new Style(typeof(DataGridCell))
            {
                Setters =
                {
                    new Setter(ToolTipProperty, string.Empty),
                    new EventSetter(ToolTipOpeningEvent, (ToolTipEventHandler)Cell_ToolTipOpening)
                }
            };
        }

        private void Cell_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var cell = sender as DataGridCell;

            if (cell == null)
            {
                return;
            }

            var tip = m_propertiesTableVM.GetCellToolTip(
                (cell.DataContext as DataRowView)?.Row,
                cell.Column?.Header?.ToString());

            // An empty answer marks the event handled, which stops an empty tooltip from showing;
            // otherwise the text replaces the placeholder on that cell.
            if (string.IsNullOrEmpty(tip))
            {
                e.Handled = true;
            }
            else
            {
                cell.ToolTip = tip;
            }
        }

        #endregion
        private void FilterArrowButton_Click(object sender, RoutedEventArgs e)
        {
            // The sender is the header's arrow button, whose Tag is bound to the column header
            // content.
            m_propertiesTableVM.OnFilterTable(sender, null);
        }

        private void FilterColumns_Click(object sender, RoutedEventArgs e)
        {
            m_propertiesTableVM.OnFilterColumns(sender, null);
        }
        #region Column Resizing
        // Resizes a column when the thumb of its header is dragged.
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {

            Thumb thumb = (Thumb)sender;
            // The thumb sits in the column header template, so its templated parent is the header
            // being dragged.
            DataGridColumnHeader header = (DataGridColumnHeader)thumb.TemplatedParent;

            // The new width is the current rendered width plus the drag offset: a 120 pixel column
            // dragged 15 pixels right becomes 135 pixels, and dragging left shrinks it.
            header.Column.Width = new DataGridLength(header.Column.ActualWidth + e.HorizontalChange, DataGridLengthUnitType.Pixel);
        }
        #endregion

        private void DataGrid_SelectionChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            DataGrid grid = this.m_grid = sender as DataGrid;

            if (grid == null)
            {
                return;
            }

            // When locked cells were stripped, RemoveLockedCellsFromSelection has already
            // recalculated the values for the reduced selection.
            if (RemoveLockedCellsFromSelection(grid))
            {
                return;
            }

            m_propertiesTableVM.CalculateValuesOfSelectedCells(grid);
        }

        

        #region Data Grid drag select
        // These 3 functions are for when the user selects cells and drags their mouse off the grid, 
        // this needs to scroll the grid so the user can continue to select cells 

        private void DataGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            selecting = false;
        }

        private ScrollViewer scrollViewer
        {
            get
            {
                // Found lazily because the grid's template may not be applied yet; a null result
                // is not cached, so the search is retried on the next access.
                if (m_GridScrollViewer == null)
                {
                    m_GridScrollViewer = FindDescendant<ScrollViewer>(NameOfDataGrid1);
                }

                return m_GridScrollViewer;
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first T met in child order,
        /// checking each child before its descendants, or null when none is found.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T match)
                {
                    return match;
                }

                T nestedMatch = FindDescendant<T>(child);

                if (nestedMatch != null)
                {
                    return nestedMatch;
                }
            }

            return null;
        }

        private async void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            selecting = true;
            int press = ++m_SelectPress;

            int currentDelay = initialDelay;
            // With the default fields this is (35 − 5) / 2000 = 0.015 per step.
            double delayChangeRate = (initialDelay - minDelay) / totalTime;

            // The half-second wait keeps ordinary clicks from scrolling; only a press that is
            // still held starts the edge scrolling.
            await Task.Delay(500);

            while (selecting && press == m_SelectPress)
            {

                selecting = true;

                var scrollViewer = this.scrollViewer;

                // Without a scroll viewer there is nothing to scroll, so the loop ends.
                if (scrollViewer == null)
                {
                    break;
                }

                Point mousePosition = e.GetPosition(scrollViewer);
                double edgeThreshold = 10;


                // The first matching edge in this chain wins, so near a corner the horizontal
                // scroll takes precedence over the vertical one.
                if (mousePosition.X < edgeThreshold)
                {
                    scrollViewer.LineLeft();
                }
                else if (mousePosition.X > scrollViewer.ActualWidth - edgeThreshold)
                {
                    scrollViewer.LineRight();
                }
                else if (mousePosition.Y < edgeThreshold)
                {
                    scrollViewer.LineUp();
                }

                else if (mousePosition.Y > scrollViewer.ActualHeight - edgeThreshold)
                {
                    scrollViewer.LineDown();
                }

                // Truncation to int makes the delay drop by at least one millisecond per step
                // while it is below about 66: starting at 35, 35 − 0.525 gives 34, then 33, and so
                // on until it holds at minDelay after about 30 steps.
                currentDelay = (int)Math.Max(currentDelay - (delayChangeRate * currentDelay), minDelay);

                await Task.Delay(currentDelay);
            }
        }

        #endregion
        private void DataGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            // Records the new order of the shown columns.
            m_propertiesTableVM.RecordColumnOrder(GetShownColumnsInDisplayOrder());
        }



        private void PropertyManagerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            m_propertiesTableVM.SetUI();
        }

        private void PropertyManagerWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Running SetUI on every show is needed because closing only hides the window.
                m_propertiesTableVM.SetUI();
                // Rows may have changed while hidden, so the locks are reapplied for the new
                // contents.
                ScheduleRowLockRefresh();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+V and other combinations are
            // ignored, as is a clipboard without text.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Clipboard.ContainsText())
            {
                var selectedCells = NameOfDataGrid1.SelectedCells;
                m_propertiesTableVM.OnPaste(selectedCells);
            }
        }

        public string LastReadReport => m_propertiesTableVM.LastReadReport;

        /// <summary>
        /// Walks the automation peers of this window and reports every peer
        /// that throws while its properties or children are read, followed by
        /// the walk time and the number of peers per type.
        /// </summary>
        public string UiaSelfCheck()
        {
            var sb = new StringBuilder();
            var counts = new Dictionary<string, int>();

            // Recursive walk capped at depth 12 below the root; every visited peer is counted
            // before its properties are read, so peers that throw still appear in the totals.
            void Walk(AutomationPeer peer, int depth)
            {
                if (peer == null || depth > 12)
                {
                    return;
                }

                var typeName = peer.GetType().Name;
                counts[typeName] = counts.TryGetValue(typeName, out var c) ? c + 1 : 1;

                try
                {
                    peer.GetName();
                    peer.GetAutomationControlType();
                    peer.GetAutomationId();
                    peer.GetBoundingRectangle();
                }
                catch (Exception ex)
                {
                    sb.AppendLine(new string(' ', depth * 2) +
                        $"PROPERTY EXCEPTION {typeName}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                }

                List<AutomationPeer> children;
                try
                {
                    // When listing the children fails, the peer's name is reported if it can still
                    // be read, otherwise "?", and that branch is not walked further.
                    children = peer.GetChildren();
                }
                catch (Exception ex)
                {
                    string name = "?";
                    try { name = peer.GetName(); } catch { }
                    sb.AppendLine(new string(' ', depth * 2) +
                        $"GetChildren EXCEPTION {typeName} '{name}': {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                    return;
                }

                if (children != null)
                {
                    foreach (var child in children)
                    {
                        Walk(child, depth + 1);
                    }
                }
            }

            var root = UIElementAutomationPeer.CreatePeerForElement(this);
            var sw = Stopwatch.StartNew();
            Walk(root, 0);
            // The report lists exceptions in walk order, then the elapsed time, then one "count ×
            // peer type" line per type, most frequent first.
            sb.AppendLine($"walk: {sw.ElapsedMilliseconds} ms");

            foreach (var kvp in counts.OrderByDescending(c => c.Value))
            {
                sb.AppendLine($"{kvp.Value} × {kvp.Key}");
            }

            return sb.ToString();
        }

        public void OnActiveModelChanged()
        {
            // A hidden window skips the reload; showing it calls SetUI again through
            // PropertyManagerWindow_IsVisibleChanged.
            if (this.IsVisible)
            {
                m_propertiesTableVM.OnActiveModelChanged();
            }
        }

        #region Grid configuration (selection, editing, layout)

        private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // The internal row id column backs the data but is never shown as a column.
            if (e.PropertyName == PropertiesTableVM.ROW_ID_COLUMN)
            {
                e.Cancel = true;
                return;
            }

            // Cut list columns are read-only for users without edit rights, but
            // keep the default settings otherwise.
            if (PropertiesReaderService.IsCutListColumn(e.PropertyName)
                && !m_propertiesTableVM.CanEditColumn(e.PropertyName, false))
            {
                e.Column.IsReadOnly = true;
                // The style is based on the grid's cell style, so the tooltip setters from
                // CreateCellStyle still apply to the shaded cut list cells.
                var style = new Style(typeof(DataGridCell), NameOfDataGrid1.CellStyle);
                style.Setters.Add(new Setter(BackgroundProperty, s_CutListBackground));
                e.Column.CellStyle = style;
            }
        }

        #endregion

        #region Excel-like interaction and editing

        /// <summary>
        /// Rebuilds the property type menu on each right-click, so its state
        /// matches the cells currently selected.
        /// </summary>
        private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            BuildPropertyTypeMenu();
        }

        private void BuildPropertyTypeMenu()
        {
            // Items and header are reset on every build, since the menu is reused between
            // right-clicks.
            PropertyTypeMenu.Items.Clear();
            PropertyTypeMenu.Header = "Property type";

            var cells = NameOfDataGrid1.SelectedCells.ToList();
            var types = m_propertiesTableVM.GetSelectedPropertyTypes(
                cells, out bool hasProperties, out bool tooMany);

            // The whole submenu is disabled unless the selection holds an editable property and
            // the locked model may be edited.
            PropertyTypeMenu.IsEnabled = hasProperties && m_propertiesTableVM.CanEditLockedModel;

            if (!PropertyTypeMenu.IsEnabled)
            {
                return;
            }

            // A current type is known only when the selection holds exactly one type; several
            // types give the "mixed" header and none gives the plain header.
            int? current = types.Count == 1 ? types.First() : (int?)null;

            if (types.Count > 1)
            {
                PropertyTypeMenu.Header = "Property type (mixed)";
            }
            else if (current != null)
            {
                var label = PropertiesTableVM.PropertyTypeOptions
                    .FirstOrDefault(o => o.Type == current.Value)?.Label;

                if (label != null)
                {
                    PropertyTypeMenu.Header = "Property type: " + label;
                }
            }

            // When the selection was too large to sample fully, a disabled note is shown above the
            // options.
            if (tooMany)
            {
                PropertyTypeMenu.Items.Add(new MenuItem
                {
                    Header = "(too many cells selected to show the current type)",
                    IsEnabled = false,
                });
            }

            foreach (var option in PropertiesTableVM.PropertyTypeOptions)
            {
                var item = new MenuItem
                {
                    Header = "Change to " + option.Label,
                    IsChecked = current == option.Type,
                };
                var type = option.Type;
                // Each handler keeps the cell list taken when the menu opened, not the selection
                // at the time of the click.
                item.Click += (s, args) => m_propertiesTableVM.ChangePropertyType(cells, type);
                PropertyTypeMenu.Items.Add(item);
            }
        }

        private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var columnName = e.Column?.Header?.ToString();
            var row = (e.Row.Item as DataRowView)?.Row;

            // The checks run in order: column and model rights first, then the free edition row
            // lock with its upgrade prompt, then confirmation before overwriting linked values;
            // any failure cancels the edit before the editor opens.
            if (!m_propertiesTableVM.CanEditColumn(columnName, true)
                || !m_propertiesTableVM.EnsureLockedModelAvailable())
            {
                e.Cancel = true;
                return;
            }

            // Rows the free version cannot edit show the upgrade prompt
            // instead of opening the editor.
            if (!m_propertiesTableVM.IsRowEditable(row))
            {
                ProGate.Check("Editing rows below the top row");
                e.Cancel = true;
                return;
            }

            if (!m_propertiesTableVM.ConfirmOverwriteOfLinkedValues(new[] { (row, columnName) }))
            {
                e.Cancel = true;
            }
        }

        // Removes cells on locked rows from a new selection and keeps the
        // editable ones selected.
        private bool RemoveLockedCellsFromSelection(DataGrid grid)
        {
            // Nothing is filtered while the selection is already being rewritten, in the Pro
            // edition, or when nothing is selected; the return value is true only when the
            // selection was actually changed.
            if (m_FilteringSelection
                || LicenseService.IsProAllowed
                || grid.SelectedCells.Count == 0)
            {
                return false;
            }

            var editable = grid.SelectedCells.Where(c => IsItemEditable(c.Item)).ToList();

            // For example, with three cells selected of which one lies on the top row, the
            // selection is cleared, that one cell is added back and true is returned.
            if (editable.Count == grid.SelectedCells.Count)
            {
                return false;
            }

            m_FilteringSelection = true;

            try
            {
                // Unselecting and adding raise selection changes again, which m_FilteringSelection
                // lets pass without a second round of filtering.
                grid.UnselectAllCells();

                foreach (var cell in editable)
                {
                    grid.SelectedCells.Add(cell);
                }
            }
            finally
            {
                m_FilteringSelection = false;
            }

            m_propertiesTableVM.CalculateValuesOfSelectedCells(grid);
            return true;
        }

        private void DataGrid_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            // "Select All" still selects locked cells, and Ctrl+C copies
            // through this event; a locked row's cells come out empty.
            if (!e.IsColumnHeadersRow && !IsItemEditable(e.Item))
            {
                e.ClipboardRowContent.Clear();
            }
        }

        private void UpgradeLink_Click(object sender, RoutedEventArgs e)
        {
            LicenseService.ShowLicenseWindow?.Invoke();
        }

        private void DeleteValues_Click(object sender, RoutedEventArgs e)
        {

            // Nothing is sent to the view model when no cells are selected.
            if (NameOfDataGrid1.SelectedCells.Count > 0)
            {
                var selectedCells = NameOfDataGrid1.SelectedCells;
                m_propertiesTableVM.DeleteValues(selectedCells);
            }

        }

        #endregion
        #region Helper Functions

        private static Brush CreateFrozenBrush(Color color)
        {
            // Frozen brushes are immutable and can be kept in static fields and shared by every
            // row that uses them.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private DataRow GetFreeRow()
        {
            // Same rule as FreeRowProvider: the first DataRowView in the current view, or null for
            // an empty grid.
            foreach (var item in NameOfDataGrid1.Items)
            {
                if (item is DataRowView drv)
                {
                    return drv.Row;
                }
            }

            return null;
        }

        private bool IsItemEditable(object item)
        {
            return m_propertiesTableVM.IsRowEditable((item as DataRowView)?.Row);
        }

        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Styles each row as its container is created, which covers rows that scroll into view
            // after a refresh.
            ApplyRowLock(e.Row, IsItemEditable(e.Row.Item));
        }

        private static void ApplyRowLock(DataGridRow row, bool editable)
        {
            // A disabled row blocks editing and selection input, while the row keeps its normal
            // height and position.
            row.IsEnabled = editable;

            if (editable)
            {
                row.ClearValue(BackgroundProperty);
                row.ClearValue(ForegroundProperty);
                row.ClearValue(ToolTipProperty);
            }
            else
            {
                row.Background = s_LockedBackground;
                row.Foreground = s_LockedForeground;
                row.ToolTip = "Free version: only the top row can be edited. Upgrade to Pro to unlock all rows.";
                // Needed because a tooltip on a disabled element does not show otherwise.
                ToolTipService.SetShowOnDisabled(row, true);
            }
        }

        private void ScheduleRowLockRefresh()
        {
            if (m_RowLockRefreshPending)
            {
                return;
            }

            m_RowLockRefreshPending = true;
            // Queued at Loaded priority so it runs after layout, when the row containers for the
            // new items exist; the flag is cleared before refreshing, so a request raised during
            // the refresh queues another one.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
            {
                m_RowLockRefreshPending = false;
                RefreshRowLocks();
            }));
        }

        private void RefreshRowLocks()
        {
            var grid = NameOfDataGrid1;
            var proAllowed = LicenseService.IsProAllowed;

            FreeVersionBanner.Visibility = proAllowed ? Visibility.Collapsed : Visibility.Visible;

            var freeRow = GetFreeRow();

            for (int i = 0; i < grid.Items.Count; i++)
            {
                // Only rows that currently have containers are restyled; with row virtualization
                // the others get their state from DataGrid_LoadingRow when created.
                if (grid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow row)
                {
                    // With Pro every row is editable; otherwise only the row that is the current
                    // top row is, so after sorting or filtering the lock moves to the new first
                    // row.
                    ApplyRowLock(row, proAllowed || (row.Item as DataRowView)?.Row == freeRow);
                }
            }

            // Cells on rows that just became locked are removed from the selection.
            RemoveLockedCellsFromSelection(grid);
        }

        #endregion
    }

    /// <summary>Looks a column header's name up in the view model's ColumnBackgroundColors; unset when it has no colour.</summary>
    public sealed class ColumnBackgroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return values[0] is Dictionary<string, Brush> colors && values[1] is string column && colors.TryGetValue(column, out Brush brush)
                ? brush
                : DependencyProperty.UnsetValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
