/*
 * Reads the custom, configuration-specific and cut-list properties of the active part or assembly
 * through PropertiesReaderService and keeps the result as m_Data, with one TableRowInfo per row.
 * It projects that data into an unfiltered DataTable, and derives a column-filtered,
 * value-filtered table from it for the grid. A read locks the model it came from. Every later
 * edit, paste, clear, delete or type change is turned into a PropertyTarget by TargetFor and
 * written inside Write, which silences the model watcher. The targets are then read back, and only
 * the affected rows are redrawn in place. Display toggles kept in user settings rebuild the column
 * layout, while templates and Excel-like popups decide which columns and values are shown.
 */
using PropertyManagerAddIn.Licensing;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Xarial.XCad.SolidWorks;
using Xarial.XToolkit.Wpf;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// View model behind the grid; the DataTables, the filter lists and the lock state all live
    /// here and are changed on the dispatcher thread captured at construction.
    /// </summary>
    public class PropertiesTableVM : ObservableObject
    {
        /// <summary>
        /// Hidden int column that carries TableRowInfo.Id, so a DataRow in any derived table maps
        /// back to m_RowsById; FilterColumns always keeps it as the first column.
        /// </summary>
        public const string ROW_ID_COLUMN = "__RowId";
        public const string FILE_COLUMN = "File";
        public const string CONFIGURATION_COLUMN = "Configuration";
        public const string QUANTITY_COLUMN = "BOM Qty";
        public const string CUT_LIST_ITEM_COLUMN = "Cut-list item";

        /// <summary>
        /// Key in ColumnBackgroundColors for the column-filter button rather than a real column;
        /// RebuildTable keeps it when it prunes colors of columns that disappeared.
        /// </summary>
        private const string COLUMN_FILTER_BUTTON = "_ColumnFilterButton_";
        private const string CUT_LIST_NOT_EDITABLE_MESSAGE =
            "Weldment body (cut-list) properties can be edited in assembly mode, " +
            "or in part mode with one configuration.\n" +
            "Untick 'Include all configurations' and press 'Read active model' again.";

        /// <summary>
        /// Above this many distinct selected properties GetSelectedPropertyTypes reports tooMany
        /// and returns an empty set instead of reading each type.
        /// </summary>
        private const int MaxPropertiesForTypeDetection = 200;

        #region Fields

        private readonly PropertiesReaderService m_PrpsReader;
        private readonly SldWorks swApp;
        private readonly Dispatcher m_Dispatcher;

        /// <summary>
        /// Result of the last successful read; null until then, and RebuildTable and
        /// PerformOnCreatePropertyColumn do nothing while it is null.
        /// </summary>
        private ReadResult m_Data;

        /// <summary>
        /// Built from m_Data.Rows by Id after each read; GetRowInfo and RedrawRows look rows up
        /// here.
        /// </summary>
        private Dictionary<int, TableRowInfo> m_RowsById = new Dictionary<int, TableRowInfo>();

        //The table may show values from before a model edit; pressing 'Read active model' refreshes.
        private string m_LockedModelTitle;
        /// <summary>
        /// Set true by LockModel and updated by RefreshLockedModelState; CanEditLockedModel and
        /// EnsureLockedModelAvailable depend on it.
        /// </summary>
        private bool m_IsLockedModelOpen;
        /// <summary>
        /// Set once by the watcher's Changed event and cleared only by the next LockModel; it adds
        /// the refresh hint to LockStatusText.
        /// </summary>
        private bool m_IsTableStale;
        /// <summary>
        /// True while RedrawRows assigns cells programmatically, so OnColumnChanged does not write
        /// those values back into the model.
        /// </summary>
        private bool m_SuppressWrite;
        /// <summary>
        /// Watches the locked model for edits and closing; null when none could be created or after
        /// the model closed.
        /// </summary>
        private LockedModelWatcher m_Watcher;

        /// <summary>
        /// Maps each displayed column name to its ColumnInfo; BuildOriginalTable adds columns and
        /// row values in the order this dictionary enumerates.
        /// </summary>
        private Dictionary<string, ColumnInfo> m_Columns = new Dictionary<string, ColumnInfo>();

        /// <summary>
        /// Backing field of IsPartUICollapsed; assigning it directly skips the visibility change
        /// notifications.
        /// </summary>
        public bool _isPartUICollapsed = false;

        public ICommand OnReadProperties { get; }
        public ICommand OnClearFilter { get; }
        public ICommand OnCreatePropertyColumn { get; }

        /// <summary>
        /// Passed to ReadProperties on each read; SetUI sets IsThisPartMode from the active
        /// document type.
        /// </summary>
        public OptionsForReading ReceivedOptionsForReading { get; set; } = new OptionsForReading();

        #endregion
        #region Constructor

        /// <summary>
        /// Needs an application that casts to ISwApplication; the cast throws otherwise.
        /// </summary>
        public PropertiesTableVM(PropertiesReaderService prpsReader, Xarial.XCad.IXApplication app)
        {
            var swApp = (Xarial.XCad.SolidWorks.ISwApplication)app;
            this.swApp = (SldWorks)swApp.Sw;
            m_PrpsReader = prpsReader;
            // The dispatcher of the constructing thread is used for every deferred refresh, so the
            // view model must be built on the UI thread.
            m_Dispatcher = Dispatcher.CurrentDispatcher;

            // The read command runs asynchronously so the wait cursor and grid redraw can happen
            // between the read and the table build.
            OnReadProperties = new RelayCommand(async () => await PerformOnReadProperties());
            OnClearFilter = new RelayCommand(() => PerformOnClearFilter());
            OnCreatePropertyColumn = new RelayCommand(() => PerformOnCreatePropertyColumn());
        }

        #endregion
        #region Table

        private DataTable m_PropertiesTable;

        /// <summary>
        /// The grid binds to this table; it is reassigned by ApplyFilters after every filter or
        /// layout change.
        /// </summary>
        public DataTable PropertiesTable
        {
            get => m_PropertiesTable;
            set
            {
                // Unhooks the old table so edits in a table no longer shown don't reach
                // OnColumnChanged.
                if (m_PropertiesTable != null)
                {
                    m_PropertiesTable.ColumnChanged -= OnColumnChanged;
                }

                m_PropertiesTable = value;

                if (m_PropertiesTable != null)
                {
                    // Marks every non-property column, and cut-list columns when the read
                    // disallows cut-list edits, as read-only so the grid refuses those edits.
                    foreach (DataColumn column in m_PropertiesTable.Columns)
                    {
                        column.ReadOnly = !IsWritableColumn(column.ColumnName);
                    }

                    // Removing first keeps exactly one subscription, since ApplyFilters can assign
                    // the same instance (OriginalPropertiesTable) again.
                    m_PropertiesTable.ColumnChanged -= OnColumnChanged;
                    m_PropertiesTable.ColumnChanged += OnColumnChanged;
                }

                OnPropertyChanged(nameof(PropertiesTable));
            }
        }

        /// <summary>
        /// Result of the column and row filters; it is the same instance as OriginalPropertiesTable
        /// when nothing is filtered.
        /// </summary>
        public DataTable FilteredPropertiesTable { get; set; }
        /// <summary>
        /// Full projection of m_Data with every layout column; filters are always recomputed from
        /// this table.
        /// </summary>
        public DataTable OriginalPropertiesTable { get; set; }

        /// <summary>
        /// Writable means a property or merged column, and for cut-list columns only when the last
        /// read reported CutListEditable; unknown names give false.
        /// </summary>
        private bool IsWritableColumn(string column)
        {
            return m_Columns.TryGetValue(column, out ColumnInfo info)
                && info.IsProperty
                && (!info.IsCutList || (m_Data?.CutListEditable ?? false));
        }

        /// <summary>Metadata of the model a DataRow refers to (hidden __RowId column).</summary>
        private TableRowInfo GetRowInfo(DataRow row)
        {
            // Deleted or detached rows, tables without the id column, and ids not in m_RowsById
            // all yield null, so callers treat the row as not from a model.
            if (row == null || row.RowState == DataRowState.Detached || !row.Table.Columns.Contains(ROW_ID_COLUMN))
            {
                return null;
            }

            return row[ROW_ID_COLUMN] is int id && m_RowsById.TryGetValue(id, out TableRowInfo info) ? info : null;
        }

        private CellValue GetCell(TableRowInfo row, ColumnInfo info)
        {
            if (row == null || info == null)
            {
                return null;
            }

            // Property columns look up their Source key directly; merged columns try Source plus
            // '-CS' first, then Source. Example: Source 'Material' with 'Material-CS' = 'Steel'
            // and 'Material' = 'Alu' gives Steel.
            switch (info.Kind)
            {
                case ColumnKind.Property:
                    return row.Values.TryGetValue(info.Source, out CellValue value) ? value : null;
                case ColumnKind.Merged:
                    //SWX behaviour: configuration-specific value wins (shown with '-CS'), otherwise the file-wide one.
                    return row.Values.TryGetValue(info.Source + "-CS", out value) ? value
                        : row.Values.TryGetValue(info.Source, out value) ? value
                        : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Computes what a cell shows; every call reads the current display settings, so toggling
        /// them needs the table rebuilt or rows redrawn.
        /// </summary>
        private object DisplayValue(TableRowInfo row, string column, ColumnInfo info)
        {
            switch (info.Kind)
            {
                case ColumnKind.RowId:
                    return row.Id;
                case ColumnKind.File:
                    return ShowFullPath ? row.FilePath : Path.GetFileName(row.FilePath);
                case ColumnKind.Configuration:
                    return row.Configuration;
                case ColumnKind.Quantity:
                    // The Quantity column is typed int, so a missing quantity must be DBNull
                    // rather than null or text.
                    return row.Quantity.HasValue ? (object)row.Quantity.Value : DBNull.Value;
                case ColumnKind.CutListItem:
                    return row.CutListItem ?? string.Empty;
                default:
                    //Expression or evaluated value, depending on the display mode.
                    CellValue cell = GetCell(row, info);
                    // A missing property shows a placeholder string; OnColumnChanged ignores a
                    // commit of that exact text, so it is never written as a value.
                    return cell == null ? PropertiesReaderService.Constants.emptyValue : (ShowExpressions ? cell.Expression : cell.Evaluated);
            }
        }

        /// <summary>The layout is rebuilt after every read (the user can include more configurations or turn mode options on or off).</summary>
        private Dictionary<string, ColumnInfo> BuildColumnLayout()
        {
            // Built in display order: the hidden id first, then the fixed model columns, then
            // property columns.
            var layout = new Dictionary<string, ColumnInfo>();

            // A name already taken gets ' (property)' appended, repeatedly if needed, while Source
            // keeps the real property name. Example: a custom property 'Configuration' becomes
            // column 'Configuration (property)' with Source 'Configuration'.
            void add(string name, ColumnKind kind, string source = null)
            {
                string key = name;
                while (layout.ContainsKey(key))
                {
                    key += " (property)"; //edge case: a custom property named like a built-in column (e.g. 'Configuration')
                }

                layout.Add(key, new ColumnInfo { Kind = kind, Source = source });
            }

            // The fixed columns are added before any property, so a clashing property name is the
            // one that gets renamed.
            add(ROW_ID_COLUMN, ColumnKind.RowId);
            add(FILE_COLUMN, ColumnKind.File);
            add(CONFIGURATION_COLUMN, ColumnKind.Configuration);

            // BOM quantity needs both a read that produced quantities and the ShowQuantity
            // setting.
            if (m_Data.HasQuantity && ShowQuantity)
            {
                add(QUANTITY_COLUMN, ColumnKind.Quantity);
            }

            if (m_Data.HasCutList)
            {
                add(CUT_LIST_ITEM_COLUMN, ColumnKind.CutListItem);
            }

            // Union with ordinal comparison gives one column per name even when a property exists
            // in both scopes; GetCell then picks the configuration value.
            if (MergeProperties)
            {
                //Alphabetical order, file- and configuration-specific merged
                foreach (string name in m_Data.FileProperties.Union(m_Data.ConfigurationProperties, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal))
                {
                    add(name, ColumnKind.Merged, name);
                }
            }
            else
            {
                //SWX show file-specific properties first, then configuration-specific ones
                foreach (string name in m_Data.FileProperties)
                {
                    add(name, ColumnKind.Property, name);
                }

                foreach (string name in m_Data.ConfigurationProperties)
                {
                    // The '-CS' suffix is in both the column key and Source; TargetFor strips it
                    // again to find the property name.
                    add(name + "-CS", ColumnKind.Property, name + "-CS");
                }
            }

            // Cut-list properties are never merged; their '-CL' suffix tells TargetFor to use
            // cut-list scope.
            foreach (string name in m_Data.CutListProperties)
            {
                add(name + "-CL", ColumnKind.Property, name + "-CL");
            }

            return layout;
        }

        private DataTable BuildOriginalTable()
        {
            var table = new DataTable();
            foreach (var pair in m_Columns)
            {
                // RowId and Quantity are int columns so they sort numerically; all other columns
                // hold strings.
                Type type = pair.Value.Kind == ColumnKind.RowId || pair.Value.Kind == ColumnKind.Quantity ? typeof(int) : typeof(string);
                table.Columns.Add(pair.Key, type);
            }

            foreach (TableRowInfo row in m_Data.Rows)
            {
                // One DataRow per TableRowInfo, with values in m_Columns order, so values line up
                // with the columns added above.
                table.Rows.Add(m_Columns.Select(pair => DisplayValue(row, pair.Key, pair.Value)).ToArray());
            }

            return table;
        }

        /// <summary>The layout is rebuilt after every read</summary>
        private void RebuildTable(bool keepRowFilters)
        {
            // Nothing to rebuild before the first read.
            if (m_Data == null)
            {
                return;
            }

            // Order matters: the layout feeds the original table, the pruning and
            // SyncColumnFilterList read its columns, and ApplyFilters needs the synced filter
            // list.
            m_Columns = BuildColumnLayout();
            OriginalPropertiesTable = BuildOriginalTable();

            if (!keepRowFilters)
            {
                // Clearing row filters also drops their header colors, since the colors mark
                // columns with an active value filter.
                RowDataForFilter.Clear();
                ColumnBackgroundColors = new Dictionary<string, Brush>();
            }
            else
            {
                //Row filters match on column names – drop the ones that no longer exist (e.g. the 'Configuration' filter when mode changed)
                RowDataForFilter.RemoveAll(r => !OriginalPropertiesTable.Columns.Contains(r.Name));

                // ToList takes a copy first, because removing keys while enumerating the
                // dictionary would throw.
                foreach (string name in ColumnBackgroundColors.Keys.Where(k => k != COLUMN_FILTER_BUTTON && !OriginalPropertiesTable.Columns.Contains(k)).ToList())
                {
                    ColumnBackgroundColors.Remove(name);
                }
            }

            SyncColumnFilterList();
            ApplyFilters();
        }

        /// <summary>
        /// Rebuilds the shown table from OriginalPropertiesTable: column visibility and order
        /// first, then value filters on the remaining columns.
        /// </summary>
        private void ApplyFilters()
        {
            if (OriginalPropertiesTable == null)
            {
                return;
            }

            // DoFilterData skips filters whose column was hidden by FilterColumns, so a hidden
            // column's value filter stops excluding rows until it is shown again.
            PropertiesTable = FilteredPropertiesTable = DoFilterData(FilterColumns(OriginalPropertiesTable));

            // The column-filter button is colored while at least one column is unticked.
            SetColumnBackgroundColor(COLUMN_FILTER_BUTTON, ColumnDataForFilter.Any(c => !c.IsSelected));

            OnPropertyChanged(nameof(ColumnBackgroundColors));
            OnPropertyChanged(nameof(TemplateButtonText));
        }

        private static UserSettings Settings => UserSettingsStore.Current;

        /// <summary>
        /// Persisted setting; the table is rebuilt without row filters because the cell texts that
        /// filters match on change between expressions and values.
        /// </summary>
        public bool ShowExpressions
        {
            get => Settings.ShowExpressions;
            set
            {
                if (Settings.ShowExpressions == value)
                {
                    return;
                }

                Settings.ShowExpressions = value;
                UserSettingsStore.Save();
                OnPropertyChanged(nameof(ShowExpressions));
                OnPropertyChanged(nameof(ValueModeText));
                RebuildTable(keepRowFilters: false);
            }
        }

        public string ValueModeText => ShowExpressions ? "Showing: expressions" : "Showing: evaluated values";

        /// <summary>
        /// Persisted setting; File cells change text between name and full path, so saved value
        /// filters no longer match and are dropped.
        /// </summary>
        public bool ShowFullPath
        {
            get => Settings.ShowFullPath;
            set
            {
                if (Settings.ShowFullPath == value)
                {
                    return;
                }

                Settings.ShowFullPath = value;
                UserSettingsStore.Save();
                OnPropertyChanged(nameof(ShowFullPath));
                RebuildTable(keepRowFilters: false);
            }
        }

        /// <summary>
        /// Persisted setting; merging renames property columns (no '-CS' suffix), so value filters
        /// keyed by column name are dropped.
        /// </summary>
        public bool MergeProperties
        {
            get => Settings.MergeProperties;
            set
            {
                if (Settings.MergeProperties == value)
                {
                    return;
                }

                Settings.MergeProperties = value;
                UserSettingsStore.Save();
                OnPropertyChanged(nameof(MergeProperties));
                RebuildTable(keepRowFilters: false);
            }
        }

        /// <summary>
        /// Persisted setting; only the quantity column appears or disappears, so filters on the
        /// other columns are kept.
        /// </summary>
        public bool ShowQuantity
        {
            get => Settings.ShowQuantity;
            set
            {
                if (Settings.ShowQuantity == value)
                {
                    return;
                }

                Settings.ShowQuantity = value;
                UserSettingsStore.Save();
                OnPropertyChanged(nameof(ShowQuantity));
                RebuildTable(keepRowFilters: true);
            }
        }

        /// <summary>
        /// Null until the first read; an empty string when the locked model has never been saved
        /// (GetPathName gave null or empty).
        /// </summary>
        public string LockedModelPath { get; private set; }
        public bool HasLockedModel => LockedModelPath != null;

        /// <summary>Editing is on only if the locked model is loaded.</summary>
        public bool CanEditLockedModel => HasLockedModel && m_IsLockedModelOpen;

        /// <summary>
        /// Shows the locked model's title, which LockModel sets from the file name or from the
        /// document title of an unsaved model.
        /// </summary>
        public string WindowTitle => HasLockedModel
            ? "Properties manager – " + m_LockedModelTitle
            : "Properties manager Add-In for SolidWorks";

        /// <summary>
        /// Priority: no locked model, then locked but closed, then locked and open with the last
        /// read summary and, once the watcher saw a change, the refresh hint.
        /// </summary>
        public string LockStatusText
        {
            get
            {
                if (!HasLockedModel)
                {
                    return "Activate a part or assembly and press 'Read active model'.";
                }

                if (!m_IsLockedModelOpen)
                {
                    return "'" + m_LockedModelTitle + "' was closed – editing is off. Press 'Read active model' to load the active model.";
                }

                string text = "Locked to: " + m_LockedModelTitle + " – edits are written to this model.";
                if (!string.IsNullOrEmpty(LastReadSummary))
                {
                    text += "  " + LastReadSummary;
                }

                return m_IsTableStale ? text + "  Model changed – press 'Read active model' to refresh." : text;
            }
        }

        /// <summary>
        /// Warning shown when the locked model was closed or changed since the read.
        /// </summary>
        public bool HasLockWarning => HasLockedModel && (!m_IsLockedModelOpen || m_IsTableStale);

        /// <summary>
        /// All lock-derived properties are raised together because each depends on the same fields.
        /// </summary>
        private void RaiseLockStatusChanged()
        {
            OnPropertyChanged(nameof(LockStatusText));
            OnPropertyChanged(nameof(HasLockWarning));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(CanEditLockedModel));
        }

        /// <summary>
        /// Called after every successful read; the old watcher is disposed first so events from a
        /// previous model can't mark this one stale or closed.
        /// </summary>
        private void LockModel(ModelDoc2 model)
        {
            m_Watcher?.Dispose();
            m_Watcher = null;

            // The path may be empty for an unsaved model; the title then falls back to GetTitle.
            LockedModelPath = model.GetPathName() ?? string.Empty;
            m_LockedModelTitle = string.IsNullOrEmpty(LockedModelPath) ? model.GetTitle() : Path.GetFileName(LockedModelPath);
            m_IsLockedModelOpen = true;
            m_IsTableStale = false;

            try
            {
                //Watch for model edits and closing.
                m_Watcher = new LockedModelWatcher(model);
                // Destroyed is posted to the dispatcher at Background priority, so the open check
                // runs later on the UI thread and not inside the model's notification.
                m_Watcher.Destroyed += () => m_Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)RefreshLockedModelState);
                // Staleness is raised only on the first change; later changes don't repeat the
                // notification.
                m_Watcher.Changed += () => { if (!m_IsTableStale) { m_IsTableStale = true; RaiseLockStatusChanged(); } };
            }
            catch
            {
                m_Watcher = null; //Edits still work; only the staleness warning is lost
            }

            RaiseLockStatusChanged();
        }

        /// <summary>Drops the watcher once the model is gone and refreshes LockStatusText.</summary>
        public void RefreshLockedModelState()
        {
            // Nothing is locked before the first read.
            if (!HasLockedModel)
            {
                return;
            }

            // An unsaved model has no path to look up, so it always counts as open; otherwise the
            // path is looked up among open models.
            bool open = string.IsNullOrEmpty(LockedModelPath) || m_PrpsReader.GetOpenModel(LockedModelPath) != null;
            // Notifications and watcher disposal happen only when the open state actually changes.
            if (open == m_IsLockedModelOpen)
            {
                return;
            }

            m_IsLockedModelOpen = open;
            // Once closed, the watcher is dropped; a later reopen is seen as open again, but
            // LockModel on the next read creates the new watcher.
            if (!open)
            {
                m_Watcher?.Dispose();
                m_Watcher = null;
            }

            RaiseLockStatusChanged();
        }

        /// <summary>The locked model stays the target even when another model is activated.</summary>
        public void OnActiveModelChanged()
        {
            // Adjusts part/assembly options to the newly active document while edits still go to
            // the locked model.
            SetUI();
            RefreshLockedModelState();
        }

        /// <summary>Guards the inline-edit handlers: editing needs the locked model – if it was closed, writing to whatever is active would put properties into the wrong file.</summary>
        public bool EnsureLockedModelAvailable()
        {
            // No table or no locked model means nothing can be edited; no message is shown for
            // this case.
            if (PropertiesTable == null || !HasLockedModel)
            {
                return false;
            }

            // The open state is checked again here rather than trusted, since the model may have
            // closed without the watcher noticing.
            RefreshLockedModelState();
            if (m_IsLockedModelOpen)
            {
                return true;
            }

            MessageBox.Show(
                "The locked model '" + m_LockedModelTitle + "' is no longer open, so the table can't be edited.\n\n" +
                "Activate a model and press 'Read active model'.",
                "Property Manager", MessageBoxButton.OK, MessageBoxImage.Information);

            return false;
        }

        /// <summary>Cut-list item properties are editable only when the read allows it (assembly mode, or a part read with one configuration).</summary>
        public bool CanEditColumn(string columnName, bool showMessage)
        {
            // Null, unknown and non-property columns (File, Configuration, BOM Qty, Cut-list item)
            // are never editable.
            if (columnName == null || !m_Columns.TryGetValue(columnName, out ColumnInfo info) || !info.IsProperty)
            {
                return false;
            }

            // Cut-list columns also need a read that allowed cut-list edits; the row's Pro status
            // and the lock are checked elsewhere.
            if (info.IsCutList && !(m_Data?.CutListEditable ?? false))
            {
                if (showMessage)
                {
                    MessageBox.Show(CUT_LIST_NOT_EDITABLE_MESSAGE, "Property Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return false;
            }

            return true;
        }

        /// <summary>Wraps every edit so our own watcher doesn't flag our writes as external model changes.</summary>
        private T Write<T>(Func<T> write)
        {
            // Suppress stays set only for the duration of the write; the finally block clears it
            // even when the write throws.
            if (m_Watcher != null) m_Watcher.Suppress = true;
            try { return write(); }
            finally { if (m_Watcher != null) m_Watcher.Suppress = false; }
        }

        private async Task PerformOnReadProperties()
        {
            // The read always targets the currently active model, which becomes the new locked
            // model.
            var activeDoc = m_PrpsReader.GetActiveModel();

            //No open model or a drawing can't be read.
            if (activeDoc == null || activeDoc.GetType() == (int)swDocumentTypes_e.swDocDRAWING)
            {
                MessageBox.Show("Activate a part or assembly, then press 'Read active model'.", "Property Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // SetUI runs first so IsThisPartMode in the reading options matches the model about to
            // be read.
            SetUI();
            Statistics.readUsed++;
            MessageBoxResult result = MessageBoxResult.Yes;

            // Only the combination of cut-list and all configurations asks first; any answer but
            // Yes cancels before the lock moves.
            if (ReceivedOptionsForReading.IncludeCutList && ReceivedOptionsForReading.IncludeAllConfigs)
            {
                result = MessageBox.Show("This functiom will rebuild all configuration and may take a longer time. Do you still want to continue?", "", MessageBoxButton.YesNo);
            }

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Computed before LockModel overwrites LockedModelPath; on the same model filters,
            // column ticks and user order are kept.
            bool sameModel = HasLockedModel && string.Equals(LockedModelPath, activeDoc.GetPathName(), StringComparison.OrdinalIgnoreCase);

            ReadResult data = null;
            var total = Stopwatch.StartNew();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var options = ReceivedOptionsForReading;

                if (ReadOnBackgroundThread)
                {
                    // The data variable is assigned inside the task; ReadProperties then runs on a
                    // thread-pool thread.
                    await Task.Run(() => data = m_PrpsReader.ReadProperties(options));
                }
                else
                {
                    // Yielding at Background priority lets the wait cursor appear before the
                    // blocking read on the UI thread.
                    await Dispatcher.Yield(DispatcherPriority.Background); //let the wait cursor get painted first
                    data = m_PrpsReader.ReadProperties(options);
                }
            }
            catch (Exception ex)
            {
                // On failure the previous table and m_Data stay shown, and no summary is produced.
                MessageBox.Show("Reading failed: " + ex.Message, "Property Manager", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                // The cursor is reset in every case, including the failure path that returns
                // above.
                Mouse.OverrideCursor = null;
            }

            // The lock moves to the active model only once it was read, so a failed read leaves
            // the lock on the model whose rows are still shown.
            LockModel(activeDoc);
            m_Data = data;
            // Row lookup is replaced together with m_Data; ToDictionary throws if two rows share
            // an Id.
            m_RowsById = data.Rows.ToDictionary(r => r.Id);

            // Another model means other columns, so the column tick list and the user's column
            // order start over.
            if (!sameModel)
            {
                ColumnDataForFilter.Clear();
                m_UserOrder = null;
            }

            // The read time covers everything since the stopwatch started, including the yield or
            // thread switch.
            double readMs = total.Elapsed.TotalMilliseconds;
            var build = Stopwatch.StartNew();
            RebuildTable(keepRowFilters: sameModel);
            double buildMs = build.Elapsed.TotalMilliseconds;

            var profile = m_PrpsReader.LastProfile;

            // Yielding at ApplicationIdle lets the grid lay out and render; the time left after
            // read and build is reported as draw time. Example: total 1500 ms, read 1000 ms and
            // build 200 ms give draw 300 ms.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

            double totalMs = total.Elapsed.TotalMilliseconds;
            LastReadReport = (profile?.Report() ?? string.Empty) +
                string.Format(CultureInfo.InvariantCulture,
                    "TABLE: read {0:0} ms (background thread: {1}), build table {2:0} ms, draw grid {3:0} ms, total {4:0} ms\n",
                    readMs, ReadOnBackgroundThread, buildMs, totalMs - readMs - buildMs, totalMs);

            // Example: 250 rows in 1234 ms gives 'Read 250 rows in 1.2 s.'.
            LastReadSummary = string.Format(CultureInfo.InvariantCulture,
                "Read {0} rows in {1:0.0} s.", data.Rows.Count, totalMs / 1000.0);
            RaiseLockStatusChanged();
        }

        /// <summary>
        /// Chooses whether ReadProperties runs on a thread-pool thread or on the UI thread after a
        /// yield.
        /// </summary>
        public bool ReadOnBackgroundThread { get; set; }
        public string LastReadReport { get; private set; } = string.Empty;
        public string LastReadSummary { get; private set; }

        #endregion
        #region Part/Assembly UI

        /// <summary>
        /// True for assemblies: hides the part options and shows the assembly ones.
        /// </summary>
        public bool IsPartUICollapsed
        {
            get => _isPartUICollapsed;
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

        public void SetUI()
        {
            // Without an active model the current part/assembly mode is kept.
            if (!(swApp.ActiveDoc is ModelDoc2 modelDoc))
                return;

            int modelType = modelDoc.GetType();

            // Other types such as drawings leave the mode unchanged.
            if (modelType == (int)swDocumentTypes_e.swDocPART)
            {
                ReceivedOptionsForReading.IsThisPartMode = true;
                IsPartUICollapsed = false;
            }
            else if (modelType == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                ReceivedOptionsForReading.IsThisPartMode = false;
                IsPartUICollapsed = true;
            }
        }

        public Visibility PartUIVisibility
        {
            get => IsPartUICollapsed ? Visibility.Collapsed : Visibility.Visible;
        }

        public Visibility AssemblyUIVisibility
        {
            get => IsPartUICollapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion
        #region Free-edit limit (delete restrictions)

        /// <summary>
        /// Supplied by the view; the row it returns is the one row editable without a Pro license.
        /// </summary>
        public Func<DataRow> FreeRowProvider { get; set; }

        public bool IsRowEditable(DataRow row)
        {
            // With Pro every row is editable; otherwise only the exact DataRow object from
            // FreeRowProvider qualifies.
            if (LicenseService.IsProAllowed) return true;
            if (row == null) return false;
            // Reference equality means a row from another DataTable instance never matches, even
            // when it shows the same model row.
            return ReferenceEquals(row, FreeRowProvider?.Invoke());
        }

        //Editing rows other than the free row is Pro
        public bool EnsureCellsEditable(System.Collections.Generic.IEnumerable<DataGridCellInfo> cells, string featureName)
        {
            // All cells in the free row pass without a prompt; otherwise the result depends on
            // ProGate.Check for the named feature.
            bool allowed = cells.All(c => IsRowEditable((c.Item as DataRowView)?.Row));
            return allowed || ProGate.Check(featureName);
        }

        #endregion

        #region Identity ↔ target mapping

        /// <summary>Where a cell's value is written. Null for plain model columns (File, Configuration, BOM Qty, Cut-list item).</summary>
        private PropertyTarget TargetFor(TableRowInfo row, string column, bool forWrite)
        {
            // Only property and merged columns map to a property; model columns and unknown rows
            // give null.
            if (row == null || column == null || !m_Columns.TryGetValue(column, out ColumnInfo info) || !info.IsProperty)
            {
                return null;
            }

            PropertyScope scope;
            string name;

            // Merged columns pick their scope by purpose: writes always target the
            // configuration-specific property, while reads and deletes use the scope of the value
            // currently shown.
            if (info.Kind == ColumnKind.Merged)
            {
                name = info.Source;
                if (forWrite)
                {
                    scope = PropertyScope.Configuration; //configuration-specific properties are the default
                }
                else
                {
                    //Reading the '-CS' value means a configuration-specific property exists; otherwise it is file-specific.
                    CellValue cell = GetCell(row, info);
                    // Example: a merged 'Material' cell showing the file value deletes the file
                    // property, while typing into it creates or updates 'Material' for the
                    // configuration.
                    scope = cell == null ? PropertyScope.Configuration : cell.Scope;
                }
            }
            else if (info.Source.EndsWith("-CL", StringComparison.Ordinal))
            {
                scope = PropertyScope.CutList;
                name = info.Source.Substring(0, info.Source.Length - 3);
            }
            else if (info.Source.EndsWith("-CS", StringComparison.Ordinal))
            {
                scope = PropertyScope.Configuration;
                name = info.Source.Substring(0, info.Source.Length - 3);
            }
            else
            {
                // Columns without a suffix are file-wide custom properties.
                scope = PropertyScope.File;
                name = info.Source;
            }

            // The target carries the row's file, configuration and cut-list item, so the same
            // column maps to a different property on each row.
            return new PropertyTarget
            {
                FilePath = row.FilePath,
                Configuration = row.Configuration,
                CutListItem = row.CutListItem,
                Scope = scope,
                Name = name
            };
        }

        #endregion
        #region Inline editing

        /// <summary>Fires while the DataGrid commits an edit; the value is written to the model and the affected rows are refreshed afterwards.</summary>
        public void OnColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            // Programmatic updates from RedrawRows must not be written back to the model.
            if (m_SuppressWrite)
            {
                return;
            }

            TableRowInfo row = GetRowInfo(e.Row);
            string column = e.Column.ColumnName;
            // A null or DBNull proposal becomes an empty string, so clearing a cell writes an
            // empty value.
            string value = e.ProposedValue?.ToString() ?? string.Empty;

            //Rows not read from a model, or the placeholder of a missing property.
            if (row == null || value == PropertiesReaderService.Constants.emptyValue)
            {
                return;
            }

            // If any guard refuses, the DataRow already holds the typed text, so the row is
            // redrawn from model data to undo it; the column and lock checks show their own
            // messages.
            if (!IsRowEditable(e.Row) || !CanEditColumn(column, showMessage: true) || !EnsureLockedModelAvailable())
            {
                ScheduleRedraw(new[] { row });
                return;
            }

            // forWrite is true, so a merged column writes a configuration-specific property.
            PropertyTarget target = TargetFor(row, column, forWrite: true);

            string error;
            try
            {
                // Exceptions from the write are turned into the same error text as a returned
                // error.
                error = Write(() => m_PrpsReader.WriteValue(target, value));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // A failed write is reported, and the refresh below still runs, so the cell shows what
            // the model actually holds.
            if (error != null)
            {
                MessageBox.Show("The value was not written (" + Path.GetFileName(row.FilePath) + ", " + column + "): " + error + ".", "Property Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            //We can't edit the bound cell from inside ColumnChanged (we're in the middle of the edit) – do it right after.
            m_Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => RefreshTargets(new[] { target })));
        }

        /// <summary>Reads the targets back from SWX (so linked/unresolved values show as SWX evaluates them) and redraws the rows that use them.</summary>
        private void RefreshTargets(IEnumerable<PropertyTarget> targets)
        {
            // Collects every row whose data changed so RedrawRows updates them together.
            var touched = new HashSet<TableRowInfo>();
            // Null targets are dropped and duplicates by Identity are read only once.
            foreach (PropertyTarget target in targets.Where(t => t != null).GroupBy(t => t.Identity).Select(g => g.First()))
            {
                CellValue value;
                try
                {
                    // A target that can't be read back, or whose read throws, is skipped; its rows
                    // are not redrawn and keep their current cell text.
                    if (!m_PrpsReader.TryReadValue(target, out value))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                // The value is stored in every row the target applies to, so rows sharing the same
                // property update together.
                foreach (TableRowInfo row in m_Data.Rows.Where(target.AppliesTo))
                {
                    // A null value means the property no longer exists, so its key is removed and
                    // the cell shows the missing-property placeholder.
                    if (value == null)
                    {
                        row.Values.Remove(target.SourceKey);
                    }
                    else
                    {
                        row.Values[target.SourceKey] = value;
                    }

                    touched.Add(row);
                }
            }

            RedrawRows(touched);
        }

        private void ScheduleRedraw(IEnumerable<TableRowInfo> rows)
        {
            // The rows are copied now so the deferred redraw doesn't re-enumerate a lazy sequence
            // later.
            var snapshot = rows.ToList();
            m_Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => RedrawRows(snapshot)));
        }

        /// <summary>Updates the displayed cells of the given rows in place (so filters, expression toggles and in-place edits don't rebuild the table).</summary>
        private void RedrawRows(ICollection<TableRowInfo> rows)
        {
            // Nothing touched means no table pass at all.
            if (rows.Count == 0)
            {
                return;
            }

            var ids = new HashSet<int>(rows.Select(r => r.Id));

            // Blocks OnColumnChanged for the whole pass; the finally block restores it even if an
            // update throws.
            m_SuppressWrite = true;
            try
            {
                // The shown table and the original are updated together; Distinct stops a double
                // pass when they are the same instance.
                foreach (DataTable table in new[] { OriginalPropertiesTable, PropertiesTable }.Where(t => t != null).Distinct())
                {
                    // Only property columns change after a write; model columns such as File stay
                    // as built.
                    var columns = table.Columns.Cast<DataColumn>().Where(c => m_Columns.TryGetValue(c.ColumnName, out ColumnInfo info) && info.IsProperty).ToList();
                    foreach (DataRow tableRow in table.Rows)
                    {
                        // Rows from other reads, or without an int id, are left alone.
                        if (!(tableRow[ROW_ID_COLUMN] is int id) || !ids.Contains(id))
                        {
                            continue;
                        }

                        TableRowInfo info = m_RowsById[id];
                        foreach (DataColumn column in columns)
                        {
                            object value = DisplayValue(info, column.ColumnName, m_Columns[column.ColumnName]);
                            // Only changed cells are assigned, which avoids ColumnChanged events
                            // and grid updates for identical values.
                            if (!Equals(tableRow[column], value))
                            {
                                //Non-writable columns are read-only – lift that just for the programmatic update
                                bool wasReadOnly = column.ReadOnly;
                                column.ReadOnly = false;
                                tableRow[column] = value;
                                column.ReadOnly = wasReadOnly;
                            }
                        }
                    }
                }
            }
            finally
            {
                m_SuppressWrite = false;
            }
        }

        #endregion
        #region Cell editing UI helpers (properties dialog, linked-value guard)

        /// <summary>Typing into an expression cell replaces it with a fixed value.</summary>
        public bool ConfirmOverwriteOfLinkedValues(IEnumerable<(DataRow Row, string Column)> cells)
        {
            // Returns true without asking in expression mode, in which the typed text replaces the
            // expression.
            if (ShowExpressions)
            {
                return true; //Expression mode – the user edits the expression itself
            }

            // Only cells whose current value is Linked count; missing properties and plain values
            // never prompt.
            var linked = cells.Select(c => GetColumnCell(c.Row, c.Column)).Where(v => v != null && v.Linked).ToList();
            if (linked.Count == 0)
            {
                return true;
            }

            // One linked cell shows its full expression; several show a count and the first
            // expression as an example.
            string message = linked.Count == 1
                ? "This cell shows the evaluated value of an expression or link:\n\n" + linked[0].Expression +
                  "\n\nTyping a value replaces the expression with a fixed value. Continue?"
                : linked.Count + " of the cells show evaluated values of expressions or links (e.g. " + linked[0].Expression + ").\n\n" +
                  "Writing replaces those expressions with fixed values. Continue?";

            // No is the default button, so pressing Enter keeps the expressions.
            return MessageBox.Show(message, "Linked value", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private CellValue GetColumnCell(DataRow dataRow, string column)
        {
            // Null for unknown columns, rows without model data, or missing properties.
            return column != null && m_Columns.TryGetValue(column, out ColumnInfo info) ? GetCell(GetRowInfo(dataRow), info) : null;
        }

        /// <summary>Tooltip for a property cell: tells a configuration-specific value from a custom (file) one. Null – no tooltip.</summary>
        public string GetCellToolTip(DataRow dataRow, string column)
        {
            TableRowInfo row = GetRowInfo(dataRow);
            // No tooltip for unknown columns or rows that didn't come from a read.
            if (row == null || column == null || !m_Columns.TryGetValue(column, out ColumnInfo info))
            {
                return null;
            }

            if (info.Kind == ColumnKind.File)
            {
                //The File column shows just the name – keep the full path available when it isn't shown in full
                return ShowFullPath ? null : row.FilePath;
            }

            // Configuration, BOM Qty and Cut-list item cells have no tooltip.
            if (!info.IsProperty)
            {
                return null;
            }

            var lines = new List<string>();

            CellValue cell = GetCell(row, info);
            // In merged mode the tooltip tells whether the shown value is configuration-specific
            // or file-wide, since editing always writes the configuration-specific one.
            if (info.Kind == ColumnKind.Merged && cell != null)
            {
                lines.Add(cell.Scope == PropertyScope.Configuration
                    ? "Configuration-specific property"
                    : "Custom property (file) – editing writes a configuration-specific property");
            }

            // Linked values show the other form: the evaluated value in expression mode, the
            // expression otherwise.
            if (cell != null && cell.Linked)
            {
                lines.Add(ShowExpressions ? "Evaluated: " + cell.Evaluated : "Expression: " + cell.Expression);
            }

            // Read-only cut-list cells explain which read mode would allow edits.
            if (info.IsCutList && !(m_Data?.CutListEditable ?? false))
            {
                lines.Add("Read-only: read in assembly mode, or a part with one configuration, to edit cut-list properties.");
            }

            // Lines are joined with newlines; nothing to say gives null, so no tooltip appears.
            return lines.Count == 0 ? null : string.Join("\n", lines);
        }

        /// <summary>Removes the selected properties from the document (not just from the table).</summary>
        public void DeleteProperties(IList<DataGridCellInfo> cells)
        {
            // An empty selection is ignored silently.
            if (cells == null || cells.Count == 0)
            {
                return;
            }

            if (!EnsureLockedModelAvailable())
            {
                return; //never delete from the wrong model
            }

            // Deleting in rows other than the free row requires Pro.
            if (!EnsureCellsEditable(cells, "Deleting properties in rows below the top row"))
            {
                return;
            }

            var targets = new List<PropertyTarget>();
            bool blockedCutList = false;

            // Cells outside data rows and non-property columns are skipped; blocked cut-list cells
            // are remembered for one message at the end.
            foreach (DataGridCellInfo cell in cells)
            {
                if (!(cell.Item is DataRowView rowView) || cell.Column == null)
                {
                    continue;
                }

                string column = cell.Column.Header?.ToString();
                if (!m_Columns.TryGetValue(column ?? string.Empty, out ColumnInfo info) || !info.IsProperty)
                {
                    continue;
                }

                if (!CanEditColumn(column, showMessage: false))
                {
                    blockedCutList |= info.IsCutList;
                    continue;
                }

                TableRowInfo row = GetRowInfo(rowView.Row);
                // Cells showing the missing placeholder have nothing to delete.
                if (GetCell(row, info) == null)
                {
                    continue;
                }

                // forWrite is false, so a merged cell deletes the property in the scope it
                // currently shows.
                PropertyTarget target = TargetFor(row, column, forWrite: false);
                if (target != null)
                {
                    targets.Add(target);
                }
            }

            var failures = new List<string>();
            // Several selected cells can share one property (for example, merged rows of one
            // file); each is deleted once.
            foreach (PropertyTarget target in targets.GroupBy(t => t.Identity).Select(g => g.First()))
            {
                string error;
                try
                {
                    error = Write(() => m_PrpsReader.DeleteValue(target));
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (error != null)
                {
                    failures.Add(Path.GetFileName(target.FilePath) + " – " + target.Name + ": " + error);
                }
            }

            // Reading the targets back removes deleted values from the rows, and the redraw shows
            // the placeholder.
            RefreshTargets(targets);

            if (failures.Count > 0)
            {
                // At most 15 failures are listed, with an ellipsis when there are more.
                MessageBox.Show("Not deleted:\n" + string.Join("\n", failures.Take(15)) + (failures.Count > 15 ? "\n…" : ""), "Delete property", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (blockedCutList)
            {
                MessageBox.Show(CUT_LIST_NOT_EDITABLE_MESSAGE, "Property Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The hint text is also restored whenever fewer than two cells are selected.
        /// </summary>
        private string m_CalculatedValue = "Please select cells of one column to get sum OR cells of two different columns to get a product sum.";
        public string CalculatedValue
        {
            get => m_CalculatedValue;
            set
            {
                m_CalculatedValue = value;
                OnPropertyChanged(nameof(CalculatedValue));
            }
        }

        public void CalculateValuesOfSelectedCells(DataGrid dataGrid)
        {
            // A single cell or empty selection shows the hint; two or more cells are sum or
            // product-sum candidates.
            if (dataGrid.SelectedCells.Count > 1)
            {
                var isTheSameColumnSelected = true;
                var isSelectedCellProduct = true;
                int? lastColumnIndex = null;
                var columnIndices = new HashSet<int>();

                // The first pass counts distinct columns; a non-row item or a third column returns
                // and leaves CalculatedValue unchanged.
                foreach (DataGridCellInfo cell in dataGrid.SelectedCells)
                {
                    if (!(cell.Item is DataRowView rowView))
                        return;

                    string headerName = cell.Column.Header.ToString();
                    // The header text is used as the column name in the row's table.
                    int columnIndex = rowView.Row.Table.Columns.IndexOf(headerName);

                    if (!lastColumnIndex.HasValue)
                    {
                        lastColumnIndex = columnIndex;
                    }
                    else if (lastColumnIndex != columnIndex)
                    {
                        isTheSameColumnSelected = false;
                    }

                    if (!columnIndices.Contains(columnIndex))
                    {
                        columnIndices.Add(columnIndex);
                        if (columnIndices.Count > 2)
                        {
                            return;
                        }
                    }
                }
                // Exactly two distinct columns select the product sum; one column falls through to
                // the plain sum.
                if (columnIndices.Count != 2)
                {
                    isSelectedCellProduct = false;
                }
                // Commas are replaced by dots before parsing with en-US, so '1,5' and '1.5' both
                // give 1.5; unparsable text counts as 0.
                CultureInfo usa = CultureInfo.GetCultureInfo("en-US");

                if (isSelectedCellProduct)
                {
                    double productSum = 0;

                    // Each row is counted once even if both its cells are selected, and both
                    // values are read from the row even if only one cell is selected. Example:
                    // rows (2, 3.5) and (4, 1.25) give 7 + 5 = 12.00.
                    var countedRows = new HashSet<DataRow>();
                    foreach (DataGridCellInfo cell in dataGrid.SelectedCells)
                    {
                        DataRow row = ((DataRowView)cell.Item).Row;
                        if (countedRows.Add(row))
                        {
                            string firstValue = row.ItemArray[columnIndices.First()].ToString();
                            string secondValue = row.ItemArray[columnIndices.Last()].ToString();
                            double.TryParse(firstValue.Replace(",", "."), NumberStyles.Float, usa, out double valueX);
                            double.TryParse(secondValue.Replace(",", "."), NumberStyles.Float, usa, out double valueY);
                            productSum += valueX * valueY;
                        }
                    }

                    // N2 with the invariant culture gives two decimals and comma group separators,
                    // for example 1,234.50.
                    CalculatedValue = "Product sum of two selected column's cells: " + productSum.ToString("N2", CultureInfo.InvariantCulture);
                    return;
                }

                if (isTheSameColumnSelected)
                {
                    double cellsSum = 0;
                    // One column: every selected cell's parsed value is added.
                    foreach (DataGridCellInfo cell in dataGrid.SelectedCells)
                    {
                        DataRow row = ((DataRowView)cell.Item).Row;
                        int columnIndex = row.Table.Columns.IndexOf(cell.Column.Header.ToString());

                        double.TryParse(row.ItemArray[columnIndex].ToString().Replace(",", "."), NumberStyles.Float, usa, out double number);
                        cellsSum += number;
                    }

                    CalculatedValue = "Sum of selected cells: " + cellsSum.ToString("N2", CultureInfo.InvariantCulture);
                    return;
                }
            }
            else
            { CalculatedValue = "Please select cells of one column to get sum OR cells of two different columns to get a product sum."; return; }
        }

        private void PerformOnClearFilter()
        {
            // Before the first read there is nothing to reset.
            if (OriginalPropertiesTable == null)
            {
                return;
            }

            // Resets to the full view: no value filters, all columns ticked, no template, no
            // custom order and no colored headers.
            RowDataForFilter.Clear();
            foreach (ListItem item in ColumnDataForFilter)
            {
                item.IsSelected = true;
            }

            ActiveTemplateName = null;
            m_TemplateModified = false;
            m_UserOrder = null;
            ColumnBackgroundColors = new Dictionary<string, Brush>();
            ApplyFilters();
        }

        /// <summary>Adds a column for a property name that doesn't exist yet; values are written when its cells are edited.</summary>
        private void PerformOnCreatePropertyColumn()
        {
            // Needs a read first, because the name is added to the read's property lists.
            if (m_Data == null)
            {
                return;
            }

            if (!EnsureLockedModelAvailable())
            {
                return; //never add a property to the wrong model
            }

            // Creating properties requires Pro.
            if (!ProGate.Check("Creating properties"))
            {
                return;
            }

            var nameInput = new NameInput();
            // The popup opens at the mouse and closes when the user clicks outside it.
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
                // A blank name keeps the popup open so the user can type again.
                string name = nameInput.EnteredText?.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                namePopup.IsOpen = false;

                //File vs configuration scope follows the checkbox; in merged mode a single column covers both
                bool configScope = MergeProperties || nameInput.ConfigurationSpecific;
                // The name goes into the configuration list when merged or when the checkbox is
                // ticked, otherwise into the file list.
                var propertyList = configScope ? m_Data.ConfigurationProperties : m_Data.FileProperties;
                // Example: in split mode with configuration scope, 'Mass' becomes the column
                // 'Mass-CS'; merged or file scope keep 'Mass'.
                string display = MergeProperties || !configScope ? name : name + "-CS";

                // In merged mode a name already used as a file property would collide with its
                // merged column, so it is rejected too.
                if (propertyList.Contains(name) || m_Columns.ContainsKey(display) ||
                    (MergeProperties && m_Data.FileProperties.Contains(name)))
                {
                    MessageBox.Show("The property name already exists");
                    return;
                }

                // Only the read data changes here; every cell shows the missing placeholder until
                // a value is typed and written.
                propertyList.Add(name);
                // keepRowFilters keeps the current value filters; SyncColumnFilterList adds the
                // new column to the tick list.
                RebuildTable(keepRowFilters: true);

                // A template that doesn't list the new name would leave it unticked, so it is
                // ticked and the filters are reapplied to show it.
                var col = ColumnDataForFilter.FirstOrDefault(c => c.Text == display);
                if (col != null && !col.IsSelected)
                {
                    col.IsSelected = true;
                    ApplyFilters();
                }
            };

            nameInput.cancelButton.Click += (cancelSender, cancelArgs) =>
            {
                namePopup.IsOpen = false;
            };
        }

        //Double is treated as Number
        public static int NormalizeType(int type) => type == (int)swCustomInfoType_e.swCustomInfoDouble ? (int)swCustomInfoType_e.swCustomInfoNumber : type;

        /// <summary>Cells that hold an existing property (merged, '-CL' cut-list and '-CS' configuration-specific cells).</summary>
        private List<PropertyTarget> GetExistingPropertyTargets(IEnumerable<DataGridCellInfo> cells, out int blockedCutListCells)
        {
            // Counts selected cut-list cells refused by CanEditColumn so callers can explain why
            // nothing changed.
            blockedCutListCells = 0;
            var targets = new List<PropertyTarget>();

            foreach (DataGridCellInfo cell in cells)
            {
                if (!(cell.Item is DataRowView rowView) || cell.Column == null)
                {
                    continue;
                }

                string column = cell.Column.Header?.ToString();
                if (!m_Columns.TryGetValue(column ?? string.Empty, out ColumnInfo info) || !info.IsProperty)
                {
                    continue;
                }

                // Refused columns are skipped; only cut-list ones are counted.
                if (!CanEditColumn(column, showMessage: false))
                {
                    if (info.IsCutList) blockedCutListCells++;
                    continue;
                }

                TableRowInfo row = GetRowInfo(rowView.Row);
                // Missing properties are left out, since a type change needs an existing property.
                if (GetCell(row, info) == null)
                {
                    continue;
                }

                PropertyTarget target = TargetFor(row, column, forWrite: false);
                if (target != null)
                {
                    targets.Add(target);
                }
            }

            // One target per Identity, keeping the first selected cell for each property.
            return targets.GroupBy(t => t.Identity).Select(g => g.First()).ToList();
        }

        /// <summary>Current types of the selected existing properties, for the Property Type menu (empty set if detection isn't possible). Too-slow detection is skipped via <paramref name="tooMany"/>.</summary>
        public HashSet<int> GetSelectedPropertyTypes(IList<DataGridCellInfo> cells, out bool hasProperties, out bool tooMany)
        {
            var types = new HashSet<int>();
            tooMany = false;

            List<PropertyTarget> targets = GetExistingPropertyTargets(cells, out _);
            hasProperties = targets.Count > 0;
            // No properties, or a locked model that is closed, gives an empty set without reading
            // anything.
            if (!hasProperties || !CanEditLockedModel)
            {
                return types;
            }

            //Detection reads every selected property on the main thread, which freezes the UI on large selections; skip it instead.
            if (targets.Count > MaxPropertiesForTypeDetection)
            {
                tooMany = true;
                return types;
            }

            foreach (PropertyTarget target in targets)
            {
                try
                {
                    // Double is normalized to Number so the set can be compared with
                    // PropertyTypeOptions, which has no Double entry.
                    int? type = m_PrpsReader.GetPropertyType(target);
                    if (type != null)
                    {
                        types.Add(NormalizeType(type.Value));
                    }
                }
                catch
                {
                    //A target unreadable for type detection is left out of the set
                }
            }

            return types;
        }

        /// <summary>
        /// Entries of the Property Type menu; ChangePropertyType also uses the labels in its
        /// messages.
        /// </summary>
        public static readonly IReadOnlyList<PropertyTypeOption> PropertyTypeOptions = new[]
        {
            new PropertyTypeOption("Text",      swCustomInfoType_e.swCustomInfoText),
            new PropertyTypeOption("Number",    swCustomInfoType_e.swCustomInfoNumber),
            new PropertyTypeOption("Date",      swCustomInfoType_e.swCustomInfoDate),
            new PropertyTypeOption("Yes or no", swCustomInfoType_e.swCustomInfoYesOrNo),
            new PropertyTypeOption("Equation",  swCustomInfoType_e.swCustomInfoEquation),
        };

        /// <summary>
        /// Stores the type as int so it compares directly with the detected types and the newType
        /// argument.
        /// </summary>
        public sealed class PropertyTypeOption
        {
            public PropertyTypeOption(string label, swCustomInfoType_e type) { Label = label; Type = (int)type; }
            public string Label { get; }
            public int Type { get; }
        }

        /// <summary>
        /// Validates empty/unrecognized values first: SWX silently fixes them on a type change (empty Date→today's date, empty
        /// Number→0, empty/other Yes-or-no→No). Weird values go through a confirmation instead of being changed silently.
        /// </summary>
        public void ChangePropertyType(IList<DataGridCellInfo> cells, int newType)
        {
            // Without the locked model open nothing is checked or changed.
            if (!EnsureLockedModelAvailable())
            {
                return;
            }

            // Targets are collected before the Pro check, so an empty selection explains itself
            // without a license prompt.
            List<PropertyTarget> targets = GetExistingPropertyTargets(cells, out int blockedCutListCells);
            if (targets.Count == 0)
            {
                MessageBox.Show(blockedCutListCells > 0 ? CUT_LIST_NOT_EDITABLE_MESSAGE : "Select cells that hold a property.",
                    "Property Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!EnsureCellsEditable(cells, "Changing property types in rows below the top row"))
            {
                return;
            }

            // An unknown type number is shown as the number itself.
            string newTypeLabel = PropertyTypeOptions.FirstOrDefault(o => o.Type == newType)?.Label ?? newType.ToString();

            // Names a property by file, cut-list item (or configuration when there is none) and
            // name.
            string Describe(PropertyTarget t) => Path.GetFileName(t.FilePath) + " [" + (t.CutListItem ?? t.Configuration) + "] " + t.Name;
            // Example: 20 items list the first 15 lines, then '…and 5 more.'.
            string List(List<string> items) => string.Join("\n", items.Take(15)) + (items.Count > 15 ? "\n…and " + (items.Count - 15) + " more." : "");

            var failures = new List<string>();
            int changed = 0;
            var nonYesNo = new List<string>();      //Yes-or-no → anything that isn't Yes/No/1/0 (SWX silently sets those to No)
            var invalidTarget = new List<string>(); //target type can't represent the value (e.g. 'XYZ' → Date) – SWX would silently set today's date
            var linked = new List<string>();        //linked/expression – can't change the type
            // Every property that will be changed, whatever the new type; BecomesNo entries are
            // added here too and go ahead after the confirmation.
            var targetsToChange = new List<PropertyTarget>();

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // First pass only checks each property and writes nothing, so the user can still
                // cancel the whole change.
                foreach (PropertyTarget target in targets)
                {
                    PropertiesReaderService.TypeChangeCheck check;
                    // A check that throws counts as a failure for that property only.
                    try { check = m_PrpsReader.CheckPropertyType(target, newType); }
                    catch (Exception ex) { failures.Add(Describe(target) + ": " + ex.Message); continue; }

                    switch (check.Kind)
                    {
                        // Missing: the property was not found at check time and is reported with
                        // its reason.
                        case PropertiesReaderService.TypeChangeKind.Missing:
                            failures.Add(Describe(target) + ": " + check.Reason);
                            break;
                        case PropertiesReaderService.TypeChangeKind.LinkedBlocked:
                            linked.Add(Describe(target) + " = " + check.Value);
                            break;
                        // BecomesNo: the value will turn into No; it is still changed, but only
                        // after the confirmation below.
                        case PropertiesReaderService.TypeChangeKind.BecomesNo:
                            nonYesNo.Add(Describe(target) + " = '" + check.Value + "'");
                            targetsToChange.Add(target);
                            break;
                        // NotConvertible values stay with their old type and are listed in the
                        // prompt and in the final report.
                        case PropertiesReaderService.TypeChangeKind.NotConvertible:
                            invalidTarget.Add(Describe(target) + " = '" + check.Value + "'");
                            break;
                        // All other kinds are changed without a specific warning.
                        default:
                            targetsToChange.Add(target);
                            break;
                    }
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // The prompt appears only when a value would become No or can't be converted; linked
            // values alone don't prompt and are reported at the end.
            if (nonYesNo.Count > 0 || invalidTarget.Count > 0)
            {
                string prompt = "";
                if (nonYesNo.Count > 0)
                {
                    prompt += nonYesNo.Count + " value(s) are not Yes or No and will become \"No\":\n\n" + List(nonYesNo) + "\n\n";
                }
                if (invalidTarget.Count > 0)
                {
                    prompt += invalidTarget.Count + " value(s) are not a valid " + newTypeLabel +
                              ". SOLIDWORKS can't store an empty or invalid " + newTypeLabel +
                              ", so these properties are left unchanged (still the old type):\n\n" + List(invalidTarget) + "\n\n";
                }
                if (linked.Count > 0)
                {
                    prompt += linked.Count + " linked value(s) are left unchanged.\n\n";
                }

                // When every property is skipped, the prompt becomes an information box and
                // nothing is written.
                if (targetsToChange.Count == 0)
                {
                    MessageBox.Show(prompt + "Nothing to change.", "Property type", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                prompt += "Change the type of " + targetsToChange.Count + " propert" + (targetsToChange.Count == 1 ? "y" : "ies") + "?";
                // Cancel aborts the whole change, including the properties that had no issue.
                if (MessageBox.Show(prompt, "Property type", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                {
                    return;
                }
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Second pass writes each type change inside Write; each failure is recorded and
                // the loop goes on.
                foreach (PropertyTarget target in targetsToChange)
                {
                    string error;
                    try { error = Write(() => m_PrpsReader.SetPropertyType(target, newType, allowNo: true)); }
                    catch (Exception ex) { error = ex.Message; }

                    if (error == null)
                    {
                        changed++;
                    }
                    else
                    {
                        failures.Add(Describe(target) + ": " + error);
                    }
                }

                // Reads the changed properties back so cells show the value as the model stores it
                // after the change.
                RefreshTargets(targetsToChange);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Skipped invalid and linked properties join the failures so one report lists all of
            // them.
            failures.AddRange(invalidTarget.Select(l => l + "  (not a valid " + newTypeLabel + " - left unchanged)"));
            failures.AddRange(linked.Select(l => l + "  (linked - left unchanged)"));

            // A fully successful change shows no message; skipped cut-list cells or any failure
            // produce a summary with at most 15 failures.
            if (failures.Count > 0 || blockedCutListCells > 0)
            {
                string message = changed + " propert" + (changed == 1 ? "y" : "ies") + " changed to " + newTypeLabel + ".";
                if (failures.Count > 0)
                {
                    message += "\n\nNot changed (" + failures.Count + "):\n" + string.Join("\n", failures.Take(15));
                    if (failures.Count > 15) message += "\n…and " + (failures.Count - 15) + " more.";
                }
                if (blockedCutListCells > 0)
                {
                    message += "\n\n" + blockedCutListCells + " cut-list cell(s) skipped: " + CUT_LIST_NOT_EDITABLE_MESSAGE;
                }

                MessageBox.Show(message, "Property type", MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
        }

        #endregion
        #region Column filter template (current / saved sets)

        /// <summary>Null – no template filter is applied. Active templates grow when new columns appear; manual filter changes mark the label as modified.</summary>
        public string ActiveTemplateName
        {
            // Null means no template: every column is ticked by default and the table's own column
            // order is used.
            get => m_ActiveTemplateName;
            private set
            {
                m_ActiveTemplateName = value;
                OnPropertyChanged(nameof(ActiveTemplateName));
                OnPropertyChanged(nameof(TemplateButtonText));
            }
        }

        /// <summary>
        /// Stored with the user's casing from the template; comparisons elsewhere ignore case.
        /// </summary>
        private string m_ActiveTemplateName;
        /// <summary>
        /// Set by manual column ticks or reordering while a template is active; shown as ' *' on
        /// the button and cleared when a template is applied.
        /// </summary>
        private bool m_TemplateModified;

        /// <summary>
        /// Example: 'Columns: Basic * ▼' for a modified template, 'Columns: None (all) ▼' without
        /// one.
        /// </summary>
        public string TemplateButtonText =>
            "Columns: " + (ActiveTemplateName ?? "None (all)") + (ActiveTemplateName != null && m_TemplateModified ? " *" : "") + " ▼";

        public IReadOnlyList<ColumnTemplate> Templates => UserSettingsStore.Current.Templates;

        /// <summary>
        /// Template column names match table columns ignoring case.
        /// </summary>
        private static bool TemplateContains(ColumnTemplate template, string column) =>
            template.Columns.Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase));

        public void ApplyTemplate(string name)
        {
            // A null or unknown name clears the template, which ticks every column.
            ColumnTemplate template = name == null ? null : UserSettingsStore.FindTemplate(name);
            ActiveTemplateName = template?.Name;
            m_TemplateModified = false;
            // The user's manual order is dropped so the template's column order applies.
            m_UserOrder = null;

            foreach (ListItem item in ColumnDataForFilter)
            {
                item.IsSelected = template == null || TemplateContains(template, item.Text);
            }

            ApplyFilters();
        }

        /// <summary>Tooltip for the menu – how many of the template's columns the current model has.</summary>
        public string DescribeTemplate(ColumnTemplate template)
        {
            if (OriginalPropertiesTable == null)
            {
                // Without a read only the template's size is known.
                return template.Columns.Count + " columns";
            }

            // Example: a template of 5 columns, 2 of them absent from this table, gives '5
            // columns, 2 not in this model'.
            int missing = template.Columns.Count(c => !OriginalPropertiesTable.Columns.Cast<DataColumn>().Any(dc => string.Equals(dc.ColumnName, c, StringComparison.OrdinalIgnoreCase)));
            return template.Columns.Count + " columns" + (missing > 0 ? ", " + missing + " not in this model" : "");
        }

        public void SaveTemplate(ColumnTemplate template)
        {
            var templates = UserSettingsStore.Current.Templates;
            // A template with the same name, ignoring case, is replaced; the list is kept sorted
            // by name and saved.
            templates.RemoveAll(t => string.Equals(t.Name, template.Name, StringComparison.OrdinalIgnoreCase));
            templates.Add(template);
            templates.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            UserSettingsStore.Save();

            OnPropertyChanged(nameof(Templates));

            // Reapplying the active template makes the saved changes take effect and clears the
            // modified mark.
            if (string.Equals(ActiveTemplateName, template.Name, StringComparison.OrdinalIgnoreCase))
            {
                ApplyTemplate(template.Name);
            }
        }

        public void DeleteTemplate(string name)
        {
            // Removing the active template switches the table back to all columns.
            UserSettingsStore.Current.Templates.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            UserSettingsStore.Save();

            OnPropertyChanged(nameof(Templates));

            if (string.Equals(ActiveTemplateName, name, StringComparison.OrdinalIgnoreCase))
            {
                ApplyTemplate(null);
            }
        }

        /// <summary>Keeps the column order the user arranged in the grid.</summary>
        public void RecordColumnOrder(IList<string> displayOrder)
        {
            // The hidden id column is left out; FilterColumns prefers this order over the
            // template's.
            m_UserOrder = displayOrder.Where(c => c != ROW_ID_COLUMN).ToList();

            // Reordering under a template marks it modified, but the template itself isn't saved.
            if (ActiveTemplateName != null)
            {
                m_TemplateModified = true;
                OnPropertyChanged(nameof(TemplateButtonText));
            }
        }

        #endregion
        #region Column filter (Excel-like)

        /// <summary>
        /// One value filter per column: Name is the column name and ColumnData its distinct values,
        /// where unticked values exclude rows.
        /// </summary>
        private class RowData : ObservableObject
        {
            public string Name { get; set; }
            public List<ListItem> ColumnData { get; set; }
        }

        /// <summary>
        /// Entry in a filter popup: a column name in the column list, or a cell value in a value
        /// list; IsSelected means shown.
        /// </summary>
        public class ListItem : INotifyPropertyChanged
        {
            private bool _isSelected;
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

            private string _text;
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

            public override string ToString() => Text;

            private string _name;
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
            /// Equality uses Text and Name only, not IsSelected, so Distinct in GetDataForColumn
            /// merges equal values whatever their tick.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }

                return Equals(obj as ListItem);
            }

            public bool Equals(ListItem other)
            {
                if (other == null)
                {
                    return false;
                }

                return Text == other.Text && Name == other.Name;
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(Text, Name);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Kind says what the column shows; Source is the key into TableRowInfo.Values for property
        /// and merged columns.
        /// </summary>
        private sealed class ColumnInfo
        {
            public ColumnKind Kind;
            public string Source;

            /// <summary>
            /// Only plain property columns can be cut-list; merged columns never are, and the
            /// suffix test belongs to PropertiesReaderService.IsCutListColumn.
            /// </summary>
            public bool IsCutList => Kind == ColumnKind.Property && PropertiesReaderService.IsCutListColumn(Source);

            /// <summary>
            /// Property and merged columns are the ones that map to a property and can be edited.
            /// </summary>
            public bool IsProperty => Kind == ColumnKind.Property || Kind == ColumnKind.Merged;
        }

        private enum ColumnKind
        {
            RowId,
            File,
            Configuration,
            Quantity,
            CutListItem,
            Property,
            Merged
        }

        /// <summary>
        /// Shared brush marking headers or the column button while a filter is active.
        /// </summary>
        private static readonly SolidColorBrush newButtonColor = new SolidColorBrush(Colors.DarkGray);

        /// <summary>
        /// One ListItem per column except the hidden id; unticked columns are hidden by
        /// FilterColumns.
        /// </summary>
        private List<PropertiesTableVM.ListItem> ColumnDataForFilter { get; set; } = new List<PropertiesTableVM.ListItem>();
        /// <summary>
        /// Active value filters, matched to columns by name; RebuildTable drops those whose column
        /// disappeared.
        /// </summary>
        private List<RowData> RowDataForFilter { get; set; } = new List<RowData>();
        /// <summary>
        /// Column order from the user's last drag; null falls back to the template's order, then to
        /// the table order.
        /// </summary>
        private List<string> m_UserOrder;

        private Dictionary<string, Brush> _columnBackgroundColors = new Dictionary<string, Brush>();
        public Dictionary<string, Brush> ColumnBackgroundColors
        {
            get => _columnBackgroundColors;
            set
            {
                _columnBackgroundColors = value;
                OnPropertyChanged(nameof(ColumnBackgroundColors));
            }
        }

        /// <summary>
        /// True colors the header, false removes the color; the dictionary is changed in place, so
        /// the change event is raised by hand for the view to reread it.
        /// </summary>
        public void SetColumnBackgroundColor(string columnName, bool addOrRemove)
        {
            if (ColumnBackgroundColors.ContainsKey(columnName))
            {

                if (addOrRemove)
                {
                    ColumnBackgroundColors[columnName] = newButtonColor;
                }
                else
                {
                    ColumnBackgroundColors.Remove(columnName);
                }

                OnPropertyChanged("ColumnBackgroundColors");
                return;
            }

            if (addOrRemove)
            {
                ColumnBackgroundColors.Add(columnName, newButtonColor);
                OnPropertyChanged("ColumnBackgroundColors");
            }
        }

        #endregion
        #region Popup (x2 row filter; x1 column)


        /// <summary>
        /// Only one filter popup is tracked; clicking a filter button while it is open just closes
        /// it.
        /// </summary>
        private Popup CurrentPopup { get; set; }

        /// <summary>A template manages which columns are shown: new columns are added, columns that don't exist any more are dropped.</summary>
        private void SyncColumnFilterList()
        {
            // Ticks are carried over by column name, so a reread of the same model keeps hidden
            // columns hidden.
            var previous = new Dictionary<string, bool>();
            foreach (ListItem item in ColumnDataForFilter)
            {
                previous[item.Text] = item.IsSelected;
            }

            ColumnTemplate template = ActiveTemplateName == null ? null : UserSettingsStore.FindTemplate(ActiveTemplateName);

            // Columns seen for the first time are ticked unless an active template leaves them
            // out. Example: with template {File, Material}, a new 'Mass' column starts unticked.
            ColumnDataForFilter = OriginalPropertiesTable.Columns.Cast<DataColumn>()
                .Select(c => c.ColumnName)
                .Where(n => n != ROW_ID_COLUMN)
                .Select(n => new ListItem { Text = n, IsSelected = previous.TryGetValue(n, out bool selected) ? selected : (template == null || TemplateContains(template, n)) })
                .ToList();
        }

        public void OnFilterTable(object sender, DataColumnChangeEventArgs e)
        {
            if (PropertiesTable == null)
            {
                return;
            }

            // The sender must be the header's filter Button; the column name comes from its
            // DataGridColumnHeader ancestor.
            var button = (Button)sender;
            var columnName = GetHeaderName(button);

            // A second click on any filter button closes the open popup instead of opening
            // another.
            if (CurrentPopup != null && CurrentPopup.IsOpen)
            {
                CurrentPopup.IsOpen = false;
                CurrentPopup = null;
                return;
            }

            //Values are taken from the currently filtered table
            if (!RowDataForFilter.Any(item => item.Name == columnName))
            {
                // The value list is built once per column from the currently filtered table, so
                // values already excluded by other filters aren't offered; later opens reuse it
                // with its ticks.
                RowDataForFilter.Add(new RowData { Name = columnName, ColumnData = GetDataForColumn(columnName, FilteredPropertiesTable) });
            }

            List<PropertiesTableVM.ListItem> selectedContent = RowDataForFilter.Single(item => item.Name == columnName).ColumnData;

            var popupContent = new PopupContent();
            // On OK the header is colored while any value is unticked, and the table is
            // refiltered.
            CurrentPopup = OpenFilterPopup(popupContent, selectedContent, () =>
            {
                SetColumnBackgroundColor(columnName, selectedContent.Any(member => !member.IsSelected));
                ApplyFilters();
            });
        }

        //Text filter: the items narrow down as you type; 'Add current selection to filter' keeps checked items that the search hides
        private Popup OpenFilterPopup(PopupContent popupContent, List<ListItem> allItems, Action applyFilter)
        {
            // StaysOpen false closes the popup on an outside click, which counts as a cancel.
            var popup = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.Mouse,
                Child = popupContent,
                StaysOpen = false
            };

            // Snapshot of the ticks when the popup opened, used both to cancel and for 'Add
            // current selection to filter'.
            bool[] before = allItems.Select(item => item.IsSelected).ToArray();
            List<ListItem> visible = allItems;
            // Guards the select-all handler while RefreshList sets the checkbox, which would
            // otherwise overwrite every visible tick.
            bool updatingSelectAll = false;
            FilterSearch search = new FilterSearch(string.Empty);
            // Set only by OK, so closing by any other route restores the snapshot.
            bool applied = false;

            void RestoreSelection()
            {
                for (int i = 0; i < allItems.Count; i++)
                {
                    allItems[i].IsSelected = before[i]; //Cancelled – changing the checkboxes doesn't change the table
                }
            }

            void RefreshList()
            {
                popupContent.listOfRowsValues.ItemsSource = visible;

                updatingSelectAll = true;
                // The select-all box is checked only when the visible list is non-empty and fully
                // ticked.
                popupContent.SelectAllCheck.IsChecked = visible.Count > 0 && visible.All(item => item.IsSelected);
                updatingSelectAll = false;

                popupContent.SelectAllCheck.Content = search.IsEmpty ? "Select / unselect all" : "Select / unselect all search results";
                popupContent.AddToSelectionCheck.Visibility = search.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
            }

            popupContent.SearchTextBox.TextChanged += (s, a) =>
            {
                // Every search change starts again from the opening ticks, then ticks all matches,
                // as in Excel's search filter.
                search = new FilterSearch(popupContent.SearchTextBox.Text);
                RestoreSelection();

                if (search.IsEmpty)
                {
                    visible = allItems;
                }
                else
                {
                    visible = allItems.Where(item => search.Matches(item.Text)).ToList();
                    foreach (ListItem item in visible)
                    {
                        item.IsSelected = true;
                    }
                }

                RefreshList();
            };

            // Select all changes only the items the search currently shows.
            RoutedEventHandler selectAllHandler = (s, a) =>
            {
                if (updatingSelectAll)
                {
                    return;
                }

                bool select = popupContent.SelectAllCheck.IsChecked == true;
                foreach (ListItem item in visible)
                {
                    item.IsSelected = select;
                }
            };

            popupContent.SelectAllCheck.Checked += selectAllHandler;
            popupContent.SelectAllCheck.Unchecked += selectAllHandler;

            popupContent.okButton.Click += (s, a) =>
            {
                if (!search.IsEmpty)
                {
                    bool addCurrentSelection = popupContent.AddToSelectionCheck.IsChecked == true;
                    // With a search and no 'add' option, at least one result must stay ticked;
                    // otherwise the popup stays open with a message.
                    if (!addCurrentSelection && !visible.Any(item => item.IsSelected))
                    {
                        MessageBox.Show("Check at least one search result, or tick 'Add current selection to filter'.", "Filter", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    //Checked results + (optionally) items that were already checked but are hidden by the search
                    var matches = new HashSet<ListItem>(visible);
                    for (int i = 0; i < allItems.Count; i++)
                    {
                        ListItem item = allItems[i];
                        bool checkedViaSearch = matches.Contains(item) && item.IsSelected;
                        item.IsSelected = checkedViaSearch || (addCurrentSelection && before[i]);
                    }
                }

                // Marked before applyFilter so the Closed handler doesn't restore the snapshot.
                applied = true;
                applyFilter();
                popup.IsOpen = false;
            };

            popupContent.cancelButton.Click += (s, a) => popup.IsOpen = false;

            // Cancel, an outside click or a second button click all end here without applied, so
            // the ticks revert.
            popup.Closed += (s, a) =>
            {
                if (!applied)
                {
                    RestoreSelection();
                }
            };

            RefreshList();
            popup.IsOpen = true;
            popupContent.SearchTextBox.Focus();
            return popup;
        }

        private DataTable DoFilterData(DataTable originalData)
        {
            // Each filter becomes its column plus the set of unticked texts; filters on columns
            // not in the table, or with nothing unticked, are dropped.
            var columnFilters = RowDataForFilter
                .Where(rowData => originalData.Columns.Contains(rowData.Name)) // only apply valid filters
                .Select(rowData => new
                {
                    Column = rowData.Name,
                    Values = new HashSet<string>(
                        rowData.ColumnData
                            .Where(item => !item.IsSelected) // excluded values
                            .Select(item => item.Text))
                })
                .Where(x => x.Values.Count > 0)
                .ToList();

            if (columnFilters.Count == 0)
            {
                // With no active filters the input table is returned unchanged, not copied.
                return originalData;
            }

            DataTable filteredData = originalData.Clone();

            foreach (DataRow row in originalData.Rows)
            {
                // A row is excluded when any filtered column's text is among that column's
                // unticked values; DBNull quantities compare as an empty string.
                bool excludeRow = columnFilters.Any(x => x.Values.Contains(row[x.Column].ToString()));

                if (!excludeRow)
                {
                    // ImportRow copies the row into the cloned schema, so the result holds new
                    // DataRow objects.
                    filteredData.ImportRow(row);
                }
            }

            return filteredData;
        }

        //Is used to fill the ColumnFilter's popup list with the column's distinct values
        private List<ListItem> GetDataForColumn(string columnName, DataTable dataTable)
        {
            List<ListItem> result = new List<ListItem>();

            // A column missing from the table gives an empty list and so an empty popup.
            if (dataTable.Columns.Contains(columnName))
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    result.Add(new ListItem() { IsSelected = true, Text = row[columnName].ToString() });
                }
            }

            // Distinct uses ListItem equality on Text, so each value appears once.
            return result.Distinct().ToList();
        }

        //Header of the column whose filter button was clicked
        private string GetHeaderName(Button button)
        {
            return FindVisualParent<DataGridColumnHeader>(button)?.Column?.Header?.ToString();
        }

        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Walks up the visual tree one parent at a time; reaching the root without a match
            // gives null.
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            return parent as T ?? FindVisualParent<T>(parent);
        }

        public void OnFilterColumns(object sender, RoutedEventArgs e)
        {
            if (PropertiesTable == null)
            {
                return;
            }

            if (CurrentPopup != null && CurrentPopup.IsOpen)
            {
                CurrentPopup.IsOpen = false;
                CurrentPopup = null;
                return;
            }

            var popupContent = new PopupContent();
            popupContent.FilterTypeName.Text = "Filter columns";

            // The same popup lists column names; applying it under a template marks the template
            // as modified.
            CurrentPopup = OpenFilterPopup(popupContent, ColumnDataForFilter, () =>
            {
                if (ActiveTemplateName != null)
                {
                    m_TemplateModified = true; //Template stays the base; the button shows how the table differs from it
                }

                ApplyFilters();
            });
        }

        private DataTable FilterColumns(DataTable originalData)
        {
            var columns = originalData.Columns.Cast<DataColumn>()
                .Where(c => c.ColumnName != ROW_ID_COLUMN)
                .ToList();

            // A column is kept unless it has an unticked entry; columns missing from the list stay
            // visible.
            var columnsToKeep = columns.Where(c => ColumnDataForFilter.All(item => item.Text != c.ColumnName || item.IsSelected)).ToList();

            List<string> order = m_UserOrder ??
                (ActiveTemplateName != null ? UserSettingsStore.FindTemplate(ActiveTemplateName)?.Columns : null);

            if (order != null)
            {
                // Columns not in the order list get int.MaxValue, so they follow the listed ones,
                // keeping their table order through ThenBy.
                int IndexOf(DataColumn c)
                {
                    int index = order.FindIndex(o => string.Equals(o, c.ColumnName, StringComparison.OrdinalIgnoreCase));
                    return index >= 0 ? index : int.MaxValue;
                }

                columnsToKeep = columnsToKeep.Select((c, i) => new { c, i })
                    .OrderBy(x => IndexOf(x.c))
                    .ThenBy(x => x.i)
                    .Select(x => x.c)
                    .ToList();
            }

            // Unchanged set and order returns the original table itself, so edits go straight to
            // OriginalPropertiesTable.
            if (columnsToKeep.Count == columns.Count && columnsToKeep.SequenceEqual(columns))
            {
                return originalData;
            }

            DataTable filteredData = new DataTable();
            // The hidden id column always comes first so the copied rows still map to their
            // TableRowInfo.
            var selectedColumns = new List<DataColumn> { originalData.Columns[ROW_ID_COLUMN] }.Concat(columnsToKeep).ToList();
            foreach (DataColumn column in selectedColumns)
            {
                filteredData.Columns.Add(column.ColumnName, column.DataType);
            }

            foreach (DataRow row in originalData.Rows)
            {
                // Copies values into new rows; edits in this table reach the model through
                // ColumnChanged, and RedrawRows updates both tables.
                filteredData.Rows.Add(selectedColumns.Select(c => row[c]).ToArray());
            }

            return filteredData;
        }

        #endregion
        #region Copy-paste / Delete (multi-rows)

        public void OnPaste(IList<DataGridCellInfo> selectedCells)
        {
            if (selectedCells == null || selectedCells.Count == 0)
            {
                return;
            }

            // Pasting writes to the model, so the locked model must still be open.
            if (!EnsureLockedModelAvailable())
            {
                return;
            }

            // Each non-blank clipboard line gives its first tab-separated field. Example: '10\tx',
            // '20', '' and '30' give 10, 20 and 30.
            string[] pasted = Clipboard.GetText()
                .Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                .Where(row => !string.IsNullOrWhiteSpace(row))
                .Select(row => row.Split('\t')[0])
                .ToArray();

            if (pasted.Length == 0)
            {
                return;
            }

            // Cells in non-editable columns are dropped quietly; only if none remain is the reason
            // shown for the first selected cell.
            var cells = selectedCells
                .Where(c => c.Column != null && CanEditColumn(c.Column.Header?.ToString(), showMessage: false))
                .ToList();

            if (cells.Count == 0)
            {
                CanEditColumn(selectedCells[0].Column?.Header?.ToString(), showMessage: true);
                return;
            }

            // Multi-line pastes require Pro even when they land in the free row.
            if (pasted.Length > 1 && !ProGate.Check("Pasting into several rows"))
            {
                return;
            }

            if (!EnsureCellsEditable(cells, "Pasting into rows below the top row"))
            {
                return;
            }

            // A single value goes into every selected editable cell; each assignment raises
            // ColumnChanged, which writes to the model.
            if (pasted.Length == 1)
            {
                var targets = cells.Where(c => c.Item is DataRowView)
                    .Select(c => (Row: ((DataRowView)c.Item).Row, Column: c.Column.Header.ToString())).ToList();

                if (!ConfirmOverwriteOfLinkedValues(targets))
                {
                    return;
                }

                foreach ((DataRow dataRow, string header) in targets)
                {
                    dataRow[header] = pasted[0];
                }

                return;
            }

            // Several lines fill one column downwards, starting at the first editable selected
            // cell's row in the shown table's order.
            DataGridCellInfo first = cells[0];
            DataRow startRow = ((DataRowView)first.Item).Row;
            int startRowIndex = PropertiesTable.Rows.IndexOf(startRow);
            string headerName = first.Column.Header.ToString();

            // Lines beyond the last row are dropped. Example: 5 lines starting at index 7 of a
            // 10-row table fill indexes 7, 8 and 9.
            var paste = Enumerable.Range(startRowIndex, Math.Min(pasted.Length, PropertiesTable.Rows.Count - startRowIndex))
                .Select(i => (Row: PropertiesTable.Rows[i], Column: headerName)).ToList();

            if (!ConfirmOverwriteOfLinkedValues(paste))
            {
                return;
            }

            for (int i = 0; i < paste.Count; i++)
            {
                // Every assignment goes through OnColumnChanged, so each row is written and
                // refreshed separately.
                paste[i].Row[headerName] = pasted[i];
            }
        }

        internal void DeleteValues(IList<DataGridCellInfo> selectedCells)
        {
            if (selectedCells == null || selectedCells.Count == 0)
            {
                return;
            }

            // Clearing writes to the model, so the locked model must still be open.
            if (!EnsureLockedModelAvailable())
            {
                return;
            }

            var cells = selectedCells.Where(c => c.Column != null && CanEditColumn(c.Column.Header?.ToString(), showMessage: false)).ToList();
            if (cells.Count == 0)
            {
                CanEditColumn(selectedCells[0].Column?.Header?.ToString(), showMessage: true);
                return;
            }

            if (!EnsureCellsEditable(cells, "Clearing values in rows below the top row"))
            {
                return;
            }

            // Only cells of data rows in editable columns are cleared; missing properties (the
            // cells showing the placeholder) are left absent, as DeleteProperties does.
            var targets = cells.Where(c => c.Item is DataRowView)
                .Select(c => (Row: ((DataRowView)c.Item).Row, Column: c.Column.Header.ToString()))
                .Where(t => GetColumnCell(t.Row, t.Column) != null).ToList();

            if (!ConfirmOverwriteOfLinkedValues(targets))
            {
                return;
            }

            foreach ((DataRow dataRow, string header) in targets)
            {
                // Clearing writes an empty value through ColumnChanged; the property stays in the
                // model, unlike DeleteProperties.
                dataRow[header] = string.Empty;
            }
        }

        #endregion
    }
}
