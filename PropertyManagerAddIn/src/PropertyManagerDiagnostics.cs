/*
 * Publishes a COM-automatable object in the Running Object Table under a name that carries the
 * current process id, so an outside test or diagnostics client can find this session's add-in and
 * drive it. Most calls are forwarded to AddIn inside Invoke on the main dispatcher, so they run
 * synchronously on the thread that owns the windows. Register must succeed first, and the cookie
 * it returns is later handed to Revoke.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Threading;
using Newtonsoft.Json;
using PropertyManagerAddIn.Windows;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// Diagnostics and acceptance-testing seam exposed through the Running Object
    /// Table.  Members that touch AddIn UI state marshal onto the WPF dispatcher
    /// that owns it; called directly from the host/test thread the window
    /// internals would throw or corrupt WPF threading invariants.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class PropertyManagerDiagnostics
    {
        readonly AddIn m_AddIn;
        readonly Dispatcher m_Main;

        internal PropertyManagerDiagnostics(AddIn addIn, Dispatcher main) { m_AddIn = addIn; m_Main = main; }

        /// <summary>
        /// Running this on the main dispatcher also decides where the non-background read goes: it
        /// is queued on Dispatcher.CurrentDispatcher, which is then this same thread.
        /// </summary>
        public string StartReadBenchmark(string flags) => m_Main.Invoke(() => m_AddIn.StartReadBenchmark(flags));
        /// <summary>
        /// Not marshalled: it only reads a volatile string, so it can be polled while the main
        /// thread is still busy with the read.
        /// </summary>
        public string GetReadBenchmarkReport() => m_AddIn.GetReadBenchmarkReport();

        public void ShowPropertyTable() => m_Main.Invoke((Action)m_AddIn.ShowPropertyTable);
        public string GetTableReadReport() => m_Main.Invoke(m_AddIn.GetTableReadReport);

        public string Version() => typeof(AddIn).Assembly.GetName().Version.ToString();

        public void ShowWriter() => m_Main.Invoke((Action)m_AddIn.ShowWriterForTest);
        public string GetWriterState() => m_Main.Invoke(m_AddIn.GetWriterState);
        public void SetWriterRowDelay(int ms) => PropertyWriterLogic.TestRowDelayMs = ms;

        public string UiaSelfCheck() =>
            m_Main.Invoke(() => m_AddIn.TableWindow?.UiaSelfCheck() ?? "no table window");

        internal int Register()
        {
            IRunningObjectTable rot;
            // A nonzero HRESULT yields cookie 0, which Revoke treats as nothing to undo.
            if (GetRunningObjectTable(0, out rot) != 0) { return 0; }
            IMoniker moniker;
            // The process id in the item name lets clients tell several running sessions apart.
            if (CreateItemMoniker("!", "PropertyManagerDiagnostics_PID_" + Process.GetCurrentProcess().Id, out moniker) != 0) { return 0; }
            return rot.Register(1 /* ROTFLAGS_REGISTRATIONKEEPSALIVE */, this, moniker);
        }

        internal static void Revoke(int cookie)
        {
            IRunningObjectTable rot;
            if (cookie != 0 && GetRunningObjectTable(0, out rot) == 0) { rot.Revoke(cookie); }
        }

        [DllImport("ole32.dll")]
        static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable rot);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        static extern int CreateItemMoniker([MarshalAs(UnmanagedType.LPWStr)] string delim,
            [MarshalAs(UnmanagedType.LPWStr)] string item, out IMoniker moniker);
    }
}
