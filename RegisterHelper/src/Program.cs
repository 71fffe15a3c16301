/*
 * Registers or removes the add-in in the Windows registry, depending on the first argument.
 * Registration writes the host's machine-wide add-in entry, a per-user startup entry and a
 * per-user COM class entry. Unregistration deletes the same three key trees.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;

namespace RegisterHelper
{
    internal class Program
    {
        /// <summary>
        /// The same CLSID names all three key trees, so registration and removal stay matched.
        /// </summary>
        private const string AddInGuid = "{163EAB7B-D574-4B85-BD6F-19A8E10E634F}";
        private const string AddInDll = "PropertyManagerAddIn.dll";

        private static int Main(string[] args)
        {
            // Only an exact first argument of "--unregister" selects removal; any other argument,
            // or none, registers.
            bool unregister =
                args.Length > 0 && args[0] == "--unregister";

            try
            {
                if (unregister)
                {
                    // Passing false means a missing key is not an error, so removal also succeeds
                    // when nothing was registered.
                    Registry.LocalMachine.DeleteSubKeyTree(
                        @"SOFTWARE\SolidWorks\AddIns\" + AddInGuid, false);

                    Registry.CurrentUser.DeleteSubKeyTree(
                        @"SOFTWARE\SolidWorks\AddInsStartup\" + AddInGuid, false);

                    Registry.CurrentUser.DeleteSubKeyTree(
                        @"Software\Classes\CLSID\" + AddInGuid, false);
                }
                else
                {
                    using (RegistryKey key =
                        Registry.LocalMachine.CreateSubKey(
                            @"SOFTWARE\SolidWorks\AddIns\" + AddInGuid))
                    {
                        key.SetValue("", 1, RegistryValueKind.DWord);
                        key.SetValue("Description", "PropertyManagerAddIn tool", RegistryValueKind.String);
                        key.SetValue("Title", "PropertyManagerAddIn", RegistryValueKind.String);
                    }

                    using (RegistryKey key =
                        Registry.CurrentUser.CreateSubKey(
                            @"SOFTWARE\SolidWorks\AddInsStartup\" + AddInGuid))
                    {
                        key.SetValue("", 1, RegistryValueKind.DWord);
                    }

                    // The DLL must sit beside this executable; if it is missing or unreadable,
                    // GetAssemblyName throws and the keys already written stay in place.
                    string assemblyPath =
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AddInDll);

                    string codeBase =
                        new Uri(assemblyPath).AbsoluteUri;

                    string assemblyFullName =
                        AssemblyName.GetAssemblyName(assemblyPath).FullName;

                    using (RegistryKey key =
                        Registry.CurrentUser.CreateSubKey(
                            @"Software\Classes\CLSID\" + AddInGuid))
                    {
                        key.SetValue("", "PropertyManagerAddIn.AddIn", RegistryValueKind.String);
                    }

                    using (RegistryKey key =
                        Registry.CurrentUser.CreateSubKey(
                            @"Software\Classes\CLSID\" + AddInGuid + @"\InprocServer32"))
                    {
                        // mscoree.dll is the .NET runtime shim; it loads the Class from the
                        // Assembly found through CodeBase.
                        key.SetValue("", "mscoree.dll", RegistryValueKind.String);
                        key.SetValue("ThreadingModel", "Both", RegistryValueKind.String);
                        key.SetValue("Class", "PropertyManagerAddIn.AddIn", RegistryValueKind.String);
                        key.SetValue("Assembly", assemblyFullName, RegistryValueKind.String);
                        key.SetValue("RuntimeVersion", "v4.0.30319", RegistryValueKind.String);
                        key.SetValue("CodeBase", codeBase, RegistryValueKind.String);
                    }
                }

                return 0;
            }
            catch
            {
                // Any exception yields 1 with no message, including denied write access to
                // LocalMachine when the process is not elevated.
                return 1;
            }
        }
    }
}
