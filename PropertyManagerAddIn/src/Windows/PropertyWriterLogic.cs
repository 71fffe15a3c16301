/*
 * Counts the instances of each model and configuration pair under the active assembly's root,
 * following each child's BOM display option, and writes each count as a text custom property of
 * that configuration. PerformOnCountUniqueComps runs the walk synchronously to refresh a summary
 * line. PerformOnWriteProperties resolves lightweight components and switches off the feature
 * tree, graphics updates and command state. It then walks the assembly again with periodic
 * dispatcher yields and writes one row at a time through WriteRow and, for weldment parts,
 * WriteCutList. IsBusy gates both entry points and the bound controls, and RequestCancel sets a
 * flag that is polled between components and rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Xarial.XCad.SolidWorks;
using Xarial.XToolkit.Wpf;
using SwFeatureMgr = SolidWorks.Interop.sldworks.FeatureManager;
using SwModelView  = SolidWorks.Interop.sldworks.ModelView;

namespace PropertyManagerAddIn.Windows
{
    /// <summary>
    /// Every setter here calls OnPropertyChanged with its property name as a literal string, so
    /// renaming a property also means changing that string and the XAML binding.
    /// </summary>
    public class PropertyWriterLogic : ObservableObject
    {
        //Writes quantity custom properties in the assembly components

        /// <summary>
        /// The COM bridge the SOLIDWORKS API is reached through
        /// </summary>
        private readonly SolidWorks.Interop.sldworks.SldWorks swApp;

        private string _partQuantity;
        private string _totalBodyQuantity;
        private bool _includeBomExcluded;

        public System.Windows.Input.ICommand OnWriteProperties { get; }

        public System.Windows.Input.ICommand OnCancel { get; }

        /// <summary>
        /// The window that owns the writer, so that result messages appear attached to
        /// it instead of floating over the SOLIDWORKS session
        /// </summary>
        internal System.Windows.Window OwnerWindow { get; set; }

        /// <summary>
        /// True while a long-running write is in progress. The panels bind to it so that the
        /// assembly components cannot be driven while the custom properties are being written.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// The setter also raises IsNotBusy because that property has no backing field of its own
        /// and is computed from _isBusy; the window binds to both.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            private set { if (_isBusy != value) { _isBusy = value; OnPropertyChanged("IsBusy"); OnPropertyChanged("IsNotBusy"); } }
        }
        public bool IsNotBusy { get { return !_isBusy; } }

        /// <summary>
        /// Last message shown to the user, kept so that tests can read the outcome.
        /// </summary>
        internal string LastMessage { get; private set; } = "";

        /// <summary>
        /// Progress of the current write.
        /// </summary>
        private double _progressValue;
        public double ProgressValue
        {
            get { return _progressValue; }
            private set { _progressValue = value; OnPropertyChanged("ProgressValue"); }
        }

        private double _progressMax = 1;
        public double ProgressMax
        {
            get { return _progressMax; }
            private set { _progressMax = value; OnPropertyChanged("ProgressMax"); }
        }

        private bool _progressIndeterminate;
        public bool ProgressIndeterminate
        {
            get { return _progressIndeterminate; }
            private set { _progressIndeterminate = value; OnPropertyChanged("ProgressIndeterminate"); }
        }

        private string _progressText = "";
        public string ProgressText
        {
            get { return _progressText; }
            private set { _progressText = value; OnPropertyChanged("ProgressText"); }
        }

        private bool m_CancelRequested;
        /// <summary>
        /// Does nothing when no write runs, so a stray Cancel click cannot leave the flag set. The
        /// flag is read only between components and rows, so the row being written always finishes
        /// first.
        /// </summary>
        internal void RequestCancel()
        {
            if (!IsBusy)
                return;
            m_CancelRequested = true;
            ProgressText = "Cancelling…";
        }

        /// <summary>
        /// Name of the configuration custom property that receives each row's count; a change also
        /// raises Concetanate, whose text is built from it.
        /// </summary>
        public string PartQuantity
        {
            get { return _partQuantity; }
            set
            {
                if (_partQuantity != value)
                {
                    _partQuantity = value;
                    OnPropertyChanged("PartQuantity");
                    OnPropertyChanged("Concetanate");
                }
            }
        }

        public string TotalBodyQuantity
        {
            get { return _totalBodyQuantity; }
            set
            {
                if (_totalBodyQuantity != value)
                {
                    _totalBodyQuantity = value;
                    OnPropertyChanged("TotalBodyQuantity");
                }
            }
        }

        /// <summary>
        /// Preview text for the window only: for PartQuantity QTY it reads Value of property:
        /// $PRPWLD:"QUANTITY" * $PRP:"QTY". The formula actually stored is built separately in
        /// WriteCutList.
        /// </summary>
        public string Concetanate
        {
            get { return "Value of property: $PRPWLD:\"QUANTITY\" * $PRP:\"" + PartQuantity + "\""; }
        }

        private string _numberOfComponent = "";
        public string NumberOfComponent
        {
            get { return _numberOfComponent; }
            private set { _numberOfComponent = value; OnPropertyChanged("NumberOfComponent"); }
        }

        private bool _writeInCutlist = true;
        /// <summary>
        /// Starts as true on every new instance rather than coming from settings; when false, the
        /// cut-list name may be blank and WriteRow skips cut lists.
        /// </summary>
        public bool WRITE_IN_CUTLIST
        {
            get { return _writeInCutlist; }
            set
            {
                if (_writeInCutlist != value)
                {
                    _writeInCutlist = value;
                    OnPropertyChanged("WRITE_IN_CUTLIST");
                }
            }
        }

        /// <summary>
        /// Each change is saved and immediately triggers a recount, so the summary line follows the
        /// checkbox; while a write runs the recount returns at once.
        /// </summary>
        public bool IncludeBomExcluded
        {
            get { return _includeBomExcluded; }
            set
            {
                if (_includeBomExcluded == value)
                    return;
                _includeBomExcluded = value;
                OnPropertyChanged("IncludeBomExcluded");
                // Put it back after a restart; the count uses it straight away
                UserSettingsStore.Current.WriterIncludeBomExcluded = value;
                UserSettingsStore.Save();
                PerformOnCountUniqueComps();
            }
        }

        /// <summary>
        /// app must be an ISwApplication, otherwise xSwApp is null and reading Sw throws.
        /// OnWriteProperties starts the async write, and OnCancel only sets the cancel flag.
        /// </summary>
        public PropertyWriterLogic(Xarial.XCad.IXApplication app)
        {
            OnWriteProperties = new RelayCommand(async () => await PerformOnWriteProperties());
            OnCancel = new RelayCommand(() => RequestCancel());
            var xSwApp = app as Xarial.XCad.SolidWorks.ISwApplication;
            swApp = xSwApp.Sw as SolidWorks.Interop.sldworks.SldWorks;

            //Load initial values from settings
            PartQuantity = PropertyManagerAddIn.Properties.Settings.Default.Setting_PartQuantity;
            TotalBodyQuantity = PropertyManagerAddIn.Properties.Settings.Default.Setting_TotalBodyQuantity;

            // The backing field is set directly so that construction neither saves the setting
            // back nor walks the assembly, which the property setter would do.
            _includeBomExcluded = UserSettingsStore.Current.WriterIncludeBomExcluded;
        }

        /// <summary>
        /// A component whose model is not loaded counts as not Toolbox, so its row is kept and
        /// later fails in WriteRow with "model is not loaded".
        /// </summary>
        private static bool IsStandardToolbox(SolidWorks.Interop.sldworks.Component2 comp)
        {
            var doc = comp.GetModelDoc2() as SolidWorks.Interop.sldworks.ModelDoc2;
            return doc != null && doc.Extension.ToolboxPartType == (int)SolidWorks.Interop.swconst.swToolboxPartType_e.swToolboxStandardPart;
        }

        /// <summary>
        /// Whether a component appears as its own row in the assembly BOM, or as if its
        /// sub-components were its children.
        /// </summary>
        private static int ChildDisplayInBom(SolidWorks.Interop.sldworks.Component2 comp, string config)
        {
            // The option is read from the named configuration of an assembly model. Parts,
            // unloaded models and unknown configuration names all return 1 (named Hide in the
            // host's constants), the host's default, which lists the children.
            var doc = comp.GetModelDoc2() as SolidWorks.Interop.sldworks.ModelDoc2;
            if (doc != null && doc.GetType() == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY)
            {
                var conf = doc.GetConfigurationByName(config) as SolidWorks.Interop.sldworks.Configuration;
                if (conf != null)
                    return conf.ChildComponentDisplayInBOM;
            }
            return (int)SolidWorks.Interop.swconst.swChildComponentInBOMOption_e.swChildComponentsHide;
        }

        /// <summary>
        /// One row of the assembly BOM: a component, the configuration of the referenced model in it,
        /// and how many instances there are of that model/configuration pair in the assembly
        /// </summary>
        private sealed class BomRow
        {
            public string Path;
            public string Configuration;
            /// <summary>
            /// The first instance met for this pair; WriteRow reaches the model through it on
            /// behalf of all instances with the same path and configuration.
            /// </summary>
            public SolidWorks.Interop.sldworks.Component2 Component;
            /// <summary>
            /// Starts at 1 and grows each time the walk meets the same pair again.
            /// </summary>
            public int Quantity;
            public bool IsToolbox;
        }

        /// <summary>
        /// Walks the assembly the way the BOM does and collapses identical model/configuration pairs
        /// into single rows carrying the instance count. Rows stay in GetChildren() order.
        /// </summary>
        private async Task<List<BomRow>> CollectBomAsync(SolidWorks.Interop.sldworks.Component2 root, bool includeExcluded, bool yieldToUi)
        {
            // rows keeps first-seen order for the write loop, while index finds an existing row by
            // key. Keys are path|configuration compared without case, so C:\A\Plate.SLDPRT|Default
            // and c:\a\plate.sldprt|default fall into one row.
            var rows = new List<BomRow>();
            var index = new Dictionary<string, BomRow>(StringComparer.OrdinalIgnoreCase);
            // Whether a component appears as its own row is fixed by its configuration;
            // ask SOLIDWORKS once per model/configuration pair
            var childDisplay = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Incremented only when yieldToUi is true, to drive the progress text.
            int visited = 0;

            // The traversal is synchronous over a COM object; yielding while walking keeps
            // the message loop serviced.
            async Task visit(SolidWorks.Interop.sldworks.Component2 parent)
            {
                // Recurses per component instance, so a sub-assembly placed twice with four copies
                // of a bolt inside adds 8 to the bolt's row.
                var children = parent.GetChildren() as object[];
                if (children == null)
                    return;

                foreach (var child in children.Cast<SolidWorks.Interop.sldworks.Component2>())
                {
                    // With yieldToUi false nothing in visit awaits an incomplete task, so the
                    // whole walk finishes synchronously; PerformOnCountUniqueComps relies on this.
                    if (yieldToUi)
                    {
                        visited++;
                        // The text changes every 25 components, for example at 25, 50 and 75,
                        // rather than on each one.
                        if (visited % 25 == 0)
                            ProgressText = string.Format("Counting components… {0}", visited);
                        await YieldIfDue();
                        // During the walk, cancellation is an exception that
                        // PerformOnWriteProperties catches, so a partial row list is never
                        // written.
                        ThrowIfCancelled();
                    }

                    // Suppressed children are skipped together with their whole sub-tree: they get
                    // no row and are not walked.
                    if (child.GetSuppression() == (int)SolidWorks.Interop.swconst.swComponentSuppressionState_e.swComponentSuppressed)
                        continue;
                    // Components excluded from the BOM are not counted unless asked for
                    if (child.ExcludeFromBOM && !includeExcluded)
                        continue;

                    // The exclusion check comes before the display lookup and the recursion, so
                    // the children of an excluded component are not walked either.
                    var path = child.GetPathName();
                    string config = child.ReferencedConfiguration;
                    // How the component shows in the assembly BOM: as its own row, or as if its
                    // sub-components were its children
                    string displayKey = path + "|" + config;
                    int display;
                    // Cached per pair, because every instance of the same model and configuration
                    // gives the same answer and each lookup calls into the model through COM.
                    if (!childDisplay.TryGetValue(displayKey, out display))
                    {
                        display = ChildDisplayInBom(child, config);
                        childDisplay[displayKey] = display;
                    }
                    // Promote gives no row but still walks the children, so they count as if they
                    // sat one level up. Show (2, a single item in the host's BOM) gives a row but
                    // skips the sub-tree. Any other value gives both a row and a walk of the children.
                    bool shows = display != (int)SolidWorks.Interop.swconst.swChildComponentInBOMOption_e.swChildComponentsPromote;

                    if (shows)
                    {
                        string key = path + "|" + config;
                        BomRow row;
                        if (index.TryGetValue(key, out row))
                            row.Quantity++;
                        else
                        {
                            // IsToolbox is decided once per row, from its first instance.
                            row = new BomRow
                            {
                                Path = path,
                                Configuration = config,
                                Component = child,
                                Quantity = 1,
                                IsToolbox = IsStandardToolbox(child)
                            };
                            index[key] = row;
                            rows.Add(row);
                        }
                    }

                    // A child shown as a single BOM item skips its whole sub-tree; any other child
                    // still has its own children to account for
                    if (display != (int)SolidWorks.Interop.swconst.swChildComponentInBOMOption_e.swChildComponentsShow)
                        await visit(child);
                }
            }

            // The root itself never becomes a row; only components below it are counted.
            await visit(root);

            return rows;
        }

        /// <summary>
        /// The active document as an assembly root with its own configuration active
        /// </summary>
        private SolidWorks.Interop.sldworks.Component2 ActiveAssemblyRoot(out SolidWorks.Interop.sldworks.ModelDoc2 model)
        {
            // Returns null when nothing is open, when the active document is not an assembly, or
            // when it has no active configuration; model may still be set in those cases.
            model = swApp.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            if (model == null
                || model.GetType() != (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY)
            {
                return null;
            }
            var config = model.ConfigurationManager.ActiveConfiguration;
            return config == null ? null : config.GetRootComponent3(true);
        }

        public void PerformOnCountUniqueComps()
        {
            // Also called from the IncludeBomExcluded setter, the window's visibility handler and
            // the end of a write. It returns while a write runs, so two walks of the assembly
            // never overlap.
            if (IsBusy)
                return;
            try
            {
                SolidWorks.Interop.sldworks.ModelDoc2 modelDoc2;
                var root = ActiveAssemblyRoot(out modelDoc2);
                if (root == null)
                {
                    NumberOfComponent = "Open an assembly to write quantities.";
                    return;
                }

                // Blocking on the task does not wait on the UI thread, because with yieldToUi
                // false the task has already completed when CollectBomAsync returns.
                var all = CollectBomAsync(root, IncludeBomExcluded, false).GetAwaiter().GetResult();
                var forProperties = all.Where(r => !r.IsToolbox).ToList();
                // Example: three non-Toolbox rows with quantities 2, 1 and 4 plus one Toolbox row
                // give "3 unique (7 instances); 1 Toolbox part(s) skipped". Toolbox rows are
                // counted as rows, and their instances are not counted.
                int skippedToolbox = all.Count - forProperties.Count;

                NumberOfComponent = string.Format(
                    "Components that properties will be written in: {0} unique ({1} instances)",
                    forProperties.Count,
                    forProperties.Sum(r => r.Quantity)) +
                    (skippedToolbox > 0
                        ? string.Format("; {0} Toolbox part(s) skipped (read-only library)", skippedToolbox)
                        : "");
            }
            catch (Exception ex)
            {
                // Any failure during the walk only changes the summary text; this method never
                // writes properties.
                NumberOfComponent = "Could not count the components: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the two values into the settings
        /// </summary>
        private void SaveSettingsResults()
        {
            PropertyManagerAddIn.Properties.Settings.Default.Setting_PartQuantity = PartQuantity;
            PropertyManagerAddIn.Properties.Settings.Default.Setting_TotalBodyQuantity = TotalBodyQuantity;
        }

        private async Task PerformOnWriteProperties()
        {
            // The checks run in this order and each returns before anything changes: busy,
            // ProGate.Check, blank quantity name, blank cut-list name when WRITE_IN_CUTLIST is
            // set, and no active assembly.
            if (IsBusy)
                return;
            if (!PropertyManagerAddIn.Licensing.ProGate.Check("Writing quantities", OwnerWindow))
                return;

            if (string.IsNullOrWhiteSpace(PartQuantity))
            {
                ShowMessage("Enter the name of the quantity property.", MessageBoxImage.Warning);
                return;
            }
            // The cut-list property is only needed when writing in the weldment cut lists
            if (WRITE_IN_CUTLIST && string.IsNullOrWhiteSpace(TotalBodyQuantity))
            {
                ShowMessage("Enter the name of the cut-list property, or clear \"Write in weldment custom properties\".", MessageBoxImage.Warning);
                return;
            }

            SolidWorks.Interop.sldworks.ModelDoc2 model;
            // This root is used only as a check; it is read again after the resolve below.
            if (ActiveAssemblyRoot(out model) == null)
            {
                ShowMessage("Open an assembly to write quantities.", MessageBoxImage.Information);
                return;
            }

            // Counted only once every check has passed, before any property is written.
            Statistics.writeUsed += 1;
            SaveSettingsResults();

            IsBusy = true;
            // Clearing the flag drops any cancel left over from an earlier run. Restarting
            // m_SinceYield makes the first yield come 50 ms after the start.
            m_CancelRequested = false;
            m_SinceYield.Restart();
            var total = Stopwatch.StartNew();
            var phase = Stopwatch.StartNew();
            var failures = new List<string>();
            // These counters outlive the try block and feed the final message; rowsTotal stays 0
            // if the write stops during counting.
            int written = 0;
            int rowsTotal = 0;
            int cutListFiles = 0;
            int toolboxSkipped = 0;
            bool cancelled = false;
            string error = null;

            // Feature tree, graphics and command state are switched off during the write
            // and restored afterwards
            SwFeatureMgr featMgr = model.FeatureManager;
            SwModelView view = model.ActiveView as SwModelView;
            // These defaults are what the finally block restores if an exception comes before the
            // real values are read. For example, if the resolve throws, the feature tree is set to
            // enabled and CommandInProgress to false.
            bool treeWasEnabled = true;
            bool graphicsWereEnabled = true;
            bool commandWasInProgress = false;

            try
            {
                // Resolve lightweight components before counting
                SetProgress("Resolving lightweight components…", true);
                // Let the UI show the new text before the synchronous call takes over the dispatcher
                await Dispatcher.Yield(DispatcherPriority.Background);
                ((SolidWorks.Interop.sldworks.AssemblyDoc)model).ResolveAllLightWeightComponents(true);
                // The current states are read only after the resolve and then switched off; the
                // finally block puts these read values back.
                commandWasInProgress = swApp.CommandInProgress;
                swApp.CommandInProgress = true;
                treeWasEnabled = featMgr.EnableFeatureTree;
                featMgr.EnableFeatureTree = false;
                if (view != null)
                {
                    graphicsWereEnabled = view.EnableGraphicsUpdate;
                    view.EnableGraphicsUpdate = false;
                }
                phase.Restart();

                // Re-read the root: the resolve above can rebuild the tree
                SetProgress("Counting components…", true);
                SolidWorks.Interop.sldworks.ModelDoc2 doc2;
                // A missing root becomes an Exception whose message is shown to the user as the
                // reason the write stopped.
                var root = ActiveAssemblyRoot(out doc2) ?? throw new Exception("The assembly is no longer active.");
                var bom = await CollectBomAsync(root, IncludeBomExcluded, true);
                // Toolbox rows are counted for the message and then dropped before writing.
                toolboxSkipped = bom.Count(r => r.IsToolbox);
                bom = bom.Where(r => !r.IsToolbox).ToList();
                rowsTotal = bom.Count;
                phase.Restart();

                ProgressIndeterminate = false;
                // At least 1, so an assembly with no writable rows still has a valid range; the
                // loop then does not run and the bar is set full.
                ProgressMax = Math.Max(1, bom.Count);
                var cutListDone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < bom.Count; i++)
                {
                    await YieldIfDue();
                    // Cancellation is checked only between rows. Breaking out instead of throwing
                    // keeps written and failures for the message, and the remaining rows keep
                    // their old values.
                    if (m_CancelRequested) { cancelled = true; break; }

                    var row = bom[i];
                    // Shows the rows already finished: with 10 rows, writing the 4th sets 3 of 10.
                    ProgressValue = i;
                    ProgressText = string.Format(
                        "Writing {0} / {1}: {2} [{3}]",
                        i + 1, bom.Count, Path.GetFileName(row.Path), row.Configuration);
                    if (TestRowDelayMs > 0)
                        await Task.Delay(TestRowDelayMs);

                    // A failing row is recorded and the loop goes on; only an exception stops the
                    // whole write.
                    string failure = WriteRow(row, cutListDone, ref cutListFiles);
                    if (failure == null)
                        written++;
                    else
                        failures.Add(Path.GetFileName(row.Path) + " [" + row.Configuration + "]: " + failure);
                }
                ProgressValue = ProgressMax;
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                // Runs on every outcome, including cancellation and errors. The restore is wrapped
                // so that a failure there cannot skip the lines that clear IsBusy and reset the
                // progress.
                try
                {
                    if (view != null)
                        view.EnableGraphicsUpdate = graphicsWereEnabled;
                    featMgr.EnableFeatureTree = treeWasEnabled;
                    swApp.CommandInProgress = commandWasInProgress;
                }
                catch
                {
                    // The documents may already be gone (closed out from under the add-in)
                }
                IsBusy = false;
                ProgressText = "";
                ProgressValue = 0;
                ProgressIndeterminate = false;
            }

            // Messages are shown only after the finally block, so IsBusy is already false while
            // the box is open.
            string elapsed = string.Format("{0:0.0} s", total.Elapsed.TotalSeconds);
            // An error takes precedence over cancellation, and each branch reports the counters as
            // they stood when the work stopped.
            if (error != null)
            {
                ShowMessage(string.Format(
                    "Writing stopped: {0}\n\n{1} components were written before that.",
                    error, written), MessageBoxImage.Error);
            }
            else if (cancelled)
            {
                ShowMessage(string.Format(
                    "Cancelled after {0}. {1} of {2} components were written; the rest keep their old value.",
                    elapsed, written, rowsTotal), MessageBoxImage.Information);
            }
            else
            {
                string message = string.Format(
                    "Quantity \"{0}\" written in {1} of {2} components ({3}).",
                    PartQuantity, written, rowsTotal, elapsed);
                if (WRITE_IN_CUTLIST)
                    message += string.Format("\nCut-list formula \"{0}\" written in {1} weldment part(s).", TotalBodyQuantity, cutListFiles);
                if (toolboxSkipped > 0)
                    message += string.Format("\n{0} Toolbox part(s) skipped (read-only library).", toolboxSkipped);
                // At most 15 failures are listed; with 20 failures the text ends with "… and 5
                // more".
                if (failures.Count > 0)
                {
                    message += string.Format("\n\n{0} component(s) could not be written:\n", failures.Count)
                               + string.Join("\n", failures.Take(15));
                    if (failures.Count > 15)
                        message += string.Format("\n… and {0} more", failures.Count - 15);
                }
                ShowMessage(message, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }

            // Refreshes the summary line; the call is not skipped because IsBusy was cleared in
            // the finally block.
            PerformOnCountUniqueComps();
        }

        /// <summary>
        /// Delay per row, for the tests, so that the window stays open long enough to operate
        /// </summary>
        internal static int TestRowDelayMs { get; set; } = 0;

        /// <summary>
        /// Starting a phase resets the bar to 0, and passing true shows a moving bar with no range.
        /// </summary>
        private void SetProgress(string text, bool indeterminate)
        {
            ProgressText = text;
            ProgressIndeterminate = indeterminate;
            ProgressValue = 0;
        }

        /// <summary>
        /// Returns null on success, or a short reason that the caller adds to the failure list. The
        /// count is written as text and replaces any existing value.
        /// </summary>
        private string WriteRow(BomRow row, HashSet<string> cutListDone, ref int cutListFiles)
        {
            var model = row.Component.GetModelDoc2() as SolidWorks.Interop.sldworks.ModelDoc2;
            if (model == null)
                return "model is not loaded";

            // Properties go to the row's referenced configuration, so two configurations of one
            // file each get their own count.
            var cpm = model.Extension.get_CustomPropertyManager(row.Configuration);
            if (cpm == null)
                return "configuration not found";

            int result = cpm.Add3(PartQuantity, (int)SolidWorks.Interop.swconst.swCustomInfoType_e.swCustomInfoText, row.Quantity.ToString(),
                (int)SolidWorks.Interop.swconst.swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);

            // When the quantity cannot be written, the cut list is not tried for this row either.
            if (result != (int)SolidWorks.Interop.swconst.swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged)
                return AddResultText(result);

            // The conditions are tested in order: only parts, only the first row that reaches this
            // point for a given path, only files that are not Toolbox parts, and then the write
            // itself. The path is recorded even if a later condition fails, so the file is not
            // tried again for another configuration.
            if (WRITE_IN_CUTLIST)
            {
                // A part that appears in several rows is one file on disk; don't write its
                // cut list twice
                if (model.GetType() == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART
                    && cutListDone.Add(row.Path)
                    && model.Extension.ToolboxPartType == (int)SolidWorks.Interop.swconst.swToolboxPartType_e.swNotAToolboxPart
                    && WriteCutList(model))
                {
                    // Counts files, not folders: a part with three cut-list folders adds 1.
                    cutListFiles++;
                }
            }

            return null;
        }

        /// <summary>
        /// Body folder type of a weldment cut-list folder
        /// </summary>
        private const int WeldmentCutListFolder = 5;

        /// <summary>
        /// Writes the cut-list formula into the cut-list folder of a weldment part, so that the
        /// exported BOM carries the total quantity per body.
        /// </summary>
        private bool WriteCutList(SolidWorks.Interop.sldworks.ModelDoc2 part)
        {
            // For PartQuantity QTY the stored text is $PRPWLD:"QUANTITY"*$PRP:"QTY", which
            // combines the cut list's QUANTITY with the part's own quantity property.
            string formula = "$PRPWLD:\"QUANTITY\"*$PRP:\"" + PartQuantity + "\"";
            bool wrote = false;
            // Follows the chain from FirstFeature through GetNextFeature and writes into every
            // cut-list folder whose body folder type matches WeldmentCutListFolder.
            var feat = part.FirstFeature() as SolidWorks.Interop.sldworks.Feature;
            while (feat != null)
            {
                if (feat.GetTypeName2() == "CutListFolder")
                {
                    var folder = feat.GetSpecificFeature2() as SolidWorks.Interop.sldworks.BodyFolder;
                    if (folder != null && folder.Type == WeldmentCutListFolder)
                    {
                        var cpm = feat.CustomPropertyManager;
                        if (cpm != null)
                        {
                            // wrote is set before the add as soon as a folder has a property
                            // manager, so the return value reports that a weldment cut list was
                            // found.
                            wrote = true;
                            // If the replacing add is not reported as added or changed, the
                            // property is deleted and added once more; the result of that second
                            // add is not checked.
                            if (cpm.Add3(TotalBodyQuantity,
                                    (int)SolidWorks.Interop.swconst.swCustomInfoType_e.swCustomInfoText,
                                    formula,
                                    (int)SolidWorks.Interop.swconst.swCustomPropertyAddOption_e.swCustomPropertyReplaceValue)
                                != (int)SolidWorks.Interop.swconst.swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged)
                            {
                                cpm.Delete2(TotalBodyQuantity);
                                cpm.Add3(TotalBodyQuantity,
                                    (int)SolidWorks.Interop.swconst.swCustomInfoType_e.swCustomInfoText,
                                    formula,
                                    (int)SolidWorks.Interop.swconst.swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                            }
                        }
                    }
                }
                feat = feat.GetNextFeature() as SolidWorks.Interop.sldworks.Feature;
            }
            return wrote;
        }

        /// <summary>
        /// Turns an Add3 result into the reason shown in the failure list; every code other than
        /// the two type mismatches gets the generic text.
        /// </summary>
        private static string AddResultText(int result)
        {
            switch ((SolidWorks.Interop.swconst.swCustomInfoAddResult_e)result)
            {
                case SolidWorks.Interop.swconst.swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstExistingType:
                    return "the property exists with another type";
                case SolidWorks.Interop.swconst.swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstSpecifiedType:
                    return "the value does not match the property type";
                default:
                    return "SOLIDWORKS refused the value";
            }
        }

        private void ShowMessage(string text, MessageBoxImage image)
        {
            // Stored before the box opens, so the text is available even while the modal box is
            // waiting.
            LastMessage = text;
            // The window is used as owner only while it is visible; otherwise the box opens
            // without an owner.
            if (OwnerWindow != null && OwnerWindow.IsVisible)
                MessageBox.Show(OwnerWindow, text, "Properties writer", MessageBoxButton.OK, image);
            else
                MessageBox.Show(text, "Properties writer", MessageBoxButton.OK, image);
        }

        /// <summary>
        /// Restarted at the start of each write and after each yield; before the first write it is
        /// not running and reports 0 ms.
        /// </summary>
        private readonly Stopwatch m_SinceYield = new Stopwatch();

        // Hands the message loop a chance about twenty times a second.
        private async Task YieldIfDue()
        {
            // Below 50 ms the method returns without yielding, so calls between yields cost only a
            // clock read.
            if (m_SinceYield.ElapsedMilliseconds < 50)
                return;
            // Background priority lets input and rendering run first, and that is when a Cancel
            // click or a window close sets m_CancelRequested.
            await Dispatcher.Yield(DispatcherPriority.Background);
            m_SinceYield.Restart();
        }

        private void ThrowIfCancelled()
        {
            // Used during the walk; the write loop reads the flag itself and breaks instead of
            // throwing.
            if (m_CancelRequested)
                throw new OperationCanceledException();
        }
    }


}
