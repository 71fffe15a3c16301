/*
 * Hosts the add-in inside SOLIDWORKS through xCAD and owns its three windows: the property table,
 * the property writer and the information dialog. Command clicks show, restore and activate a
 * window, and active-document changes are passed on to the table window. A second group of public
 * members serves the diagnostics object, which calls them on the main dispatcher. These members
 * start a timed read, open windows without focus, and report window and progress state as text or
 * JSON.
 */
using Newtonsoft.Json;
using PropertyManagerAddIn.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Xarial.XCad;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.SolidWorks.UI;

namespace PropertyManagerAddIn
{
    [System.Runtime.InteropServices.ComVisible(true), System.Runtime.InteropServices.Guid("163EAB7B-D574-4B85-BD6F-19A8E10E634F")]
    public class AddIn : SwAddInEx
    {
        // Registration cookie of the diagnostics object in the Running Object Table.
        int m_DiagnosticsCookie;

        PropertiesTableWindow m_TableControl;
        PropertyWriterWindow m_PropertiesWrite;
        InformationWindow m_InformationWindow;
        private SolidWorks.Interop.sldworks.SldWorks m_SwApp;

        /// <summary>
        /// Called by the host through the add-in base when the add-in is loaded: adds the command
        /// group, creates the three windows owned by the host's frame, follows the active document,
        /// publishes the diagnostics object and starts the usage upload.
        /// </summary>
        public override void OnConnect()
        {
            m_SwApp = Application.Sw;
            CommandManager.AddCommandGroup<PMCommands_e>().CommandClick += OnCommandClick;

            m_TableControl = new PropertiesTableWindow(Application);
            m_PropertiesWrite = new PropertyWriterWindow(Application);
            m_InformationWindow = new InformationWindow();
            SetOwnerToSolidWorks(m_TableControl);
            SetOwnerToSolidWorks(m_PropertiesWrite);
            SetOwnerToSolidWorks(m_InformationWindow);

            m_SwApp.ActiveModelDocChangeNotify += OnActiveModelDocChange;
            m_DiagnosticsCookie = new PropertyManagerDiagnostics(this, System.Windows.Threading.Dispatcher.CurrentDispatcher).Register();

            // The start date is kept from the first start on.
            if (Properties.Settings.Default.StartDate == default(DateTime))
            {
                Properties.Settings.Default.StartDate = DateTime.Now;
                Properties.Settings.Default.Save();
            }

            Analytics.AnalyticsUpload(Application);
        }

        /// <summary>Undoes the connect when the host unloads the add-in; the settings keep the writer's property names.</summary>
        public override void OnDisconnect()
        {
            m_SwApp.ActiveModelDocChangeNotify -= OnActiveModelDocChange;
            PropertyManagerDiagnostics.Revoke(m_DiagnosticsCookie);
            Properties.Settings.Default.Save();
        }

        /// <summary>Acceptance-test access to the table window.</summary>
        internal PropertiesTableWindow TableWindow => m_TableControl;

        /// <summary>
        /// Last benchmark result. It reads "running" while a read is queued or in progress, then
        /// holds the profiler report, or "error: " followed by the exception. It is volatile
        /// because background mode writes it from a pool thread while callers read it from another
        /// thread.
        /// </summary>
        volatile string m_BenchmarkReport = string.Empty;

        /// <summary>
        /// Starts the read pipeline on the active document and returns at once;
        /// the profiler breakdown is fetched with <see cref="GetReadBenchmarkReport"/>.
        /// </summary>
        public string StartReadBenchmark(string flags)
        {
            // Flags are split on commas and spaces and compared ignoring case, so "Cached,
            // background" gives {cached, background}. Null or empty flags leave every option at
            // its default: fresh values, configurations switched only when needed, and no cut
            // lists, assemblies, toolbox, BOM-excluded items or extra configurations.
            var set = new HashSet<string>(
                (flags ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);

            var modelDoc = (Application.Sw as SolidWorks.Interop.sldworks.SldWorks)
                ?.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            if (modelDoc == null)
            {
                return "no active model";
            }

            var reader = new PropertiesReaderService(Application)
            {
                UseCachedValues = set.Contains("cached"),
                SwitchConfigurationOnlyWhenNeeded = !set.Contains("alwaysswitch"),
            };

            var options = new OptionsForReading
            {
                IncludeCutList = set.Contains("cutlist"),
                IncludeAssemblies = set.Contains("assemblies"),
                IncludeToolBox = set.Contains("toolbox"),
                IncludeBomExcluded = set.Contains("bomexcluded"),
                IncludeAllConfigs = set.Contains("allconfigs"),
                IsThisPartMode = modelDoc.GetType() == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART
            };

            // Set before the work is queued, so a poll never mistakes the previous run's report
            // for this one.
            m_BenchmarkReport = "running";

            Action work = () =>
            {
                try
                {
                    reader.ReadProperties(options);
                    m_BenchmarkReport = reader.LastProfile.Report();
                }
                catch (Exception ex)
                {
                    m_BenchmarkReport = "error: " + ex;
                }
            };

            // "background" runs the read on the thread pool; otherwise it is queued on the calling
            // thread's dispatcher. In both cases this method returns "started" before the read
            // begins.
            if (set.Contains("background"))
            {
                Task.Run(work);
            }
            else
            {
                // Marshal the complete regular read to SW's main dispatcher.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(work);
            }

            return "started";
        }

        public string GetReadBenchmarkReport()
        {
            return m_BenchmarkReport;
        }

        /// <summary>Opens the regular read table for acceptance testing/diagnostics.</summary>
        public void ShowPropertyTable()
        {
            this.OnCommandClick(PMCommands_e.OpenPropertyManagerTable);
        }

        /// <summary>The last completed table read report.</summary>
        public string GetTableReadReport()
        {
            return m_TableControl?.LastReadReport ?? string.Empty;
        }

        /// <summary>
        /// Opens the property writer window without activating it, for acceptance testing.
        /// </summary>
        public void ShowWriterForTest()
        {
            // ShowActivated false lets a test open the writer without taking focus away from
            // SOLIDWORKS.
            m_PropertiesWrite.ShowActivated = false;
            if (!m_PropertiesWrite.IsVisible) { m_PropertiesWrite.Show(); }
        }

        /// <summary>
        /// Reports the writer window's visibility, progress state and owner
        /// window handles as JSON.
        /// </summary>
        public string GetWriterState()
        {
            var window = m_PropertiesWrite;
            var vm = window.Logic;
            var helper = new WindowInteropHelper(window);

            long swOwner = 0;
            // swFrame stays 0 when the frame cannot be obtained; a test compares it with owner to
            // check that the writer is owned by the main window.
            try
            {
                var frame = (Application.Sw as SolidWorks.Interop.sldworks.SldWorks)
                    ?.Frame() as SolidWorks.Interop.sldworks.Frame;
                if (frame != null) { swOwner = frame.GetHWndx64(); }
            }
            catch { }

            // hwnd and owner read as 0 when the window has no Win32 handle yet or no owner was
            // set.
            return JsonConvert.SerializeObject(new
            {
                visible = window.IsVisible,
                busy = vm.IsBusy,
                progressValue = vm.ProgressValue,
                progressMax = vm.ProgressMax,
                progressIndeterminate = vm.ProgressIndeterminate,
                progressText = vm.ProgressText,
                count = vm.NumberOfComponent,
                includeBomExcluded = vm.IncludeBomExcluded,
                lastMessage = vm.LastMessage,
                hwnd = helper.Handle.ToInt64(),
                owner = helper.Owner.ToInt64(),
                swFrame = swOwner,
            });
        }

        private void OnCommandClick(PMCommands_e spec)
        {
            switch (spec)
            {
                // Show only if hidden, restore if minimized, then Activate, so the table comes to
                // the front even when it was already open.
                case PMCommands_e.OpenPropertyManagerTable:
                    if (!m_TableControl.IsVisible)
                        m_TableControl.Show();

                    if (m_TableControl.WindowState == WindowState.Minimized)
                        m_TableControl.WindowState = WindowState.Normal;

                    m_TableControl.Activate();
                    break;

                case PMCommands_e.OpenPropertyWriterWindow:
                    if (!m_PropertiesWrite.IsVisible)
                        m_PropertiesWrite.Show();

                    if (m_PropertiesWrite.WindowState == WindowState.Minimized)
                        m_PropertiesWrite.WindowState = WindowState.Normal;

                    m_PropertiesWrite.Activate();
                    break;

                case PMCommands_e.InformationWindow:
                    // ShowDialog is modal and blocks this handler until the information window is
                    // closed.
                    this.m_InformationWindow.ShowDialog();
                    break;
            }
        }

        /// <summary>
        /// Returns 0 as the int result the host's document-change handler expects; the table window
        /// may still be null here.
        /// </summary>
        private int OnActiveModelDocChange()
        {
            this.m_TableControl?.OnActiveModelChanged();
            return 0;
        }

        /// <summary>
        /// Makes the SOLIDWORKS main frame the Win32 owner of a WPF window, so the window stays
        /// above the frame and minimizes with it. If the frame or its handle cannot be read, the
        /// error is swallowed and the window keeps no owner.
        /// </summary>
        private void SetOwnerToSolidWorks(Window window)
        {
            try
            {
                var frame = (Application.Sw as SolidWorks.Interop.sldworks.SldWorks)
                    ?.Frame() as SolidWorks.Interop.sldworks.Frame;

                if (frame != null)
                {
                    var swHandle = frame.GetHWndx64();
                    var helper = new WindowInteropHelper(window);
                    helper.Owner = new IntPtr(swHandle);
                }
            }
            catch
            {
            }
        }

        private void ShowInformationWindow()
        {
            // The visibility check avoids calling ShowDialog on a window that is already shown,
            // which WPF rejects with an exception.
            if (!m_InformationWindow.IsVisible)
            {
                m_InformationWindow.ShowDialog();
            }
        }
    }
}
