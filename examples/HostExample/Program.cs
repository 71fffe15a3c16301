/*
 * Example of the CAD host's part. Runs on Windows only: the add-in's windows are WPF and its
 * diagnostics object is published through ole32. It holds a small assembly in the stand-in host,
 * connects the real add-in through ConnectToSW, clicks its commands as typed on the console in
 * place of the host's toolbar (table, writer, info, quit) and disconnects on quit.
 * Start (Windows): dotnet run --project examples/HostExample
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using PropertyManagerAddIn;
using SolidWorks.Interop.sldworks;

namespace HostExample
{
    internal static class Program
    {
        const int Text = 30, Number = 3, Replace = 2;

        [STAThread]
        static void Main()
        {
            var sw = new SldWorks();
            OpenFrameAssembly(sw);

            var addIn = new AddIn();
            addIn.ConnectToSW(sw, 0);
            var commands = addIn.CommandManager.GetCommandGroup<PMCommands_e>();
            var dispatcher = Dispatcher.CurrentDispatcher;

            // The console stands in for the host's toolbar; each click runs on the window thread.
            var clicks = new Dictionary<string, PMCommands_e>
            {
                ["table"] = PMCommands_e.OpenPropertyManagerTable,
                ["writer"] = PMCommands_e.OpenPropertyWriterWindow,
                ["info"] = PMCommands_e.InformationWindow,
            };
            new Thread(() =>
            {
                Console.WriteLine("Commands: table, writer, info, quit");
                string line;
                while ((line = Console.ReadLine()?.Trim().ToLowerInvariant() ?? "quit") != "quit")
                {
                    if (clicks.TryGetValue(line, out var command))
                        dispatcher.BeginInvoke(new Action(() => commands.Click(command)));
                    else
                        Console.WriteLine("Unknown command: " + line);
                }
                dispatcher.BeginInvoke(new Action(() =>
                {
                    addIn.DisconnectFromSW();
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                }));
            }) { IsBackground = true }.Start();

            Dispatcher.Run();
        }

        /// <summary>
        /// A frame assembly: a tube part with a weldment cut list, a plate used twice, and a foot,
        /// with file and configuration properties; opened last, so it is the active document.
        /// </summary>
        static void OpenFrameAssembly(SldWorks sw)
        {
            var tube = Part(sw, @"C:\Example\Tube.sldprt", "Material", "S235", "Length", "1200");
            tube.AddCutListFolder("Tube 40x40x3<1>", 5, 2).CustomPropertyManager.Add3("LENGTH", Text, "600", Replace);
            var plate = Part(sw, @"C:\Example\Plate.sldprt", "Material", "S355", "Thickness", "8");
            var foot = Part(sw, @"C:\Example\Foot.sldprt", "Material", "Rubber", "Mass", "0.2");

            var frame = new AssemblyDoc(@"C:\Example\Frame.sldasm");
            frame.AddConfiguration("Default");
            frame.Extension.get_CustomPropertyManager("").Add3("Description", Text, "Welded frame", Replace);
            foreach (var model in new ModelDoc2[] { tube, plate, plate, foot })
            {
                frame.AddComponent(model.GetPathName(), "Default", model);
            }
            sw.Open(frame);
        }

        /// <summary>A part with a Default configuration, a file property and a number configuration property.</summary>
        static PartDoc Part(SldWorks sw, string path, string fileProperty, string fileValue, string configurationProperty, string configurationValue)
        {
            var part = new PartDoc(path);
            part.AddConfiguration("Default");
            part.Extension.get_CustomPropertyManager("").Add3(fileProperty, Text, fileValue, Replace);
            part.Extension.get_CustomPropertyManager("Default").Add3(configurationProperty, Number, configurationValue, Replace);
            sw.Open(part);
            return part;
        }
    }
}
