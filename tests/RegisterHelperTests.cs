/*
 * Runs RegisterHelper.exe through mono from the test output folder and checks the registry keys it
 * writes and removes. One test registers and then unregisters, reading the add-in key under
 * LocalMachine and the startup and CLSID keys under CurrentUser. The other runs a lone copy of the
 * exe from a temp folder with no add-in DLL beside it. Both tests leave the registry clean by
 * running the helper with --unregister.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PropertyManagerAddIn.Tests
{
    /// <summary>Runs the built RegisterHelper.exe under Mono against Mono's registry.</summary>
    public class RegisterHelperTests
    {
        const string Guid = "{163EAB7B-D574-4B85-BD6F-19A8E10E634F}";
        const string AddInKey = @"SOFTWARE\SolidWorks\AddIns\" + Guid;
        const string StartupKey = @"SOFTWARE\SolidWorks\AddInsStartup\" + Guid;
        const string ClassKey = @"Software\Classes\CLSID\" + Guid;

        static int Run(string exe, string args = "")
        {
            // The exe path is quoted so that a base directory containing spaces stays one argument
            // to mono.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false }))
            {
                // ExitCode throws until the process has exited, so the wait has to come first.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegisterHelper.exe");

        [Fact]
        public void RegistersAndUnregisters()
        {
            Assert.Equal(0, Run(Exe));

            using (var key = Registry.LocalMachine.OpenSubKey(AddInKey))
                Assert.Equal((1, "PropertyManagerAddIn"), ((int)key.GetValue(""), (string)key.GetValue("Title")));
            using (var key = Registry.CurrentUser.OpenSubKey(StartupKey))
                Assert.Equal(1, (int)key.GetValue(""));
            using (var key = Registry.CurrentUser.OpenSubKey(ClassKey + @"\InprocServer32"))
            {
                Assert.Equal(("mscoree.dll", "PropertyManagerAddIn.AddIn"), ((string)key.GetValue(""), (string)key.GetValue("Class")));
                // CodeBase must be the file URI of the add-in DLL that sits next to the test
                // assembly.
                Assert.Equal(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PropertyManagerAddIn.dll")).AbsoluteUri, key.GetValue("CodeBase"));
                Assert.StartsWith("PropertyManagerAddIn, Version=", (string)key.GetValue("Assembly"));
            }

            Assert.Equal(0, Run(Exe, "--unregister"));

            Assert.Null(Registry.LocalMachine.OpenSubKey(AddInKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(StartupKey));
            // Checking only the CLSID key also covers its InprocServer32 subkey, which cannot
            // exist without it.
            Assert.Null(Registry.CurrentUser.OpenSubKey(ClassKey));
        }

        [Fact]
        public void MissingAddInDllFails()
        {
            string dir = Path.Combine(Path.GetTempPath(), "RegisterHelperAlone");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "RegisterHelper.exe");
            // Overwriting lets reruns reuse the same temp folder.
            File.Copy(Exe, exe, true);
            try
            {
                // Without the add-in DLL beside it, the helper must exit with 1 and write no class
                // registration.
                Assert.Equal(1, Run(exe));
                Assert.Null(Registry.CurrentUser.OpenSubKey(ClassKey));
            }
            finally
            {
                // Runs in finally so that anything partly registered is removed even when an
                // assertion fails.
                Run(exe, "--unregister");
            }
        }
    }
}
