using SolidWorks.Interop.sldworks;
using Xarial.XCad.SolidWorks;

namespace PropertyManagerAddIn.Tests
{
    /// <summary>Documents held by the host stand-in, as a user would have them open.</summary>
    internal static class Models
    {
        public const int Text = 30, Number = 3, YesNo = 11, Date = 64, Replace = 2;

        public static PropertiesReaderService Reader(SldWorks sw) => new PropertiesReaderService(new SwApplication(sw));

        public static T Doc<T>(SldWorks sw, T doc, params string[] configurations) where T : ModelDoc2
        {
            foreach (var name in configurations) doc.AddConfiguration(name);
            sw.Open(doc);
            return doc;
        }

        public static void Add(this CustomPropertyManager mgr, string name, string value, int type = Text) =>
            mgr.Add3(name, type, value, Replace);

        /// <summary>
        /// A part with configurations Default (active) and Long, a file property, a configuration
        /// property in each, and three cut-list folders of which only Tube&lt;1&gt; is a weldment
        /// folder with bodies.
        /// </summary>
        public static PartDoc Bracket(SldWorks sw)
        {
            var part = Doc(sw, new PartDoc("/p/bracket.sldprt"), "Default", "Long");
            part.Extension.get_CustomPropertyManager("").Add("Material", "Steel");
            part.Extension.get_CustomPropertyManager("Default").Add("Length", "10", Number);
            part.Extension.get_CustomPropertyManager("Long").Add("Length", "20", Number);
            part.AddCutListFolder("Tube<1>", 5, 2).CustomPropertyManager.Add("LENGTH", "100");
            part.AddCutListFolder("Empty<2>", 5, 0).CustomPropertyManager.Add("LENGTH", "0");
            part.AddCutListFolder("Sheet<3>", 3, 1).CustomPropertyManager.Add("LENGTH", "5");
            return part;
        }

        /// <summary>
        /// An active assembly: p2 twice; p10 once plus a suppressed instance; mid (BOM lists its
        /// children, the default) with p10 once more; sub (BOM shows it as a single item) with two
        /// Toolbox bolts; pro (BOM promotes its children) with three pins; and a BOM-excluded part.
        /// </summary>
        public static AssemblyDoc Top(SldWorks sw)
        {
            PartDoc part(string name) => Doc(sw, new PartDoc("/a/" + name + ".sldprt"), "Default");
            var top = new AssemblyDoc("/a/top.sldasm");
            top.AddConfiguration("Default");
            var p2 = part("p2");
            p2.Extension.get_CustomPropertyManager("Default").Add("Mass", "1");
            var p10 = part("p10");
            var bolt = part("bolt");
            bolt.Extension.ToolboxPartType = 1;
            var sub = Doc(sw, new AssemblyDoc("/a/sub.sldasm"), "Default");
            ((Configuration)sub.GetConfigurationByName("Default")).ChildComponentDisplayInBOM = 2;
            var mid = Doc(sw, new AssemblyDoc("/a/mid.sldasm"), "Default");
            var pro = Doc(sw, new AssemblyDoc("/a/pro.sldasm"), "Default");
            ((Configuration)pro.GetConfigurationByName("Default")).ChildComponentDisplayInBOM = 3;

            Component2 add(ModelDoc2 doc, Component2 parent = null) => top.AddComponent(doc.GetPathName(), "Default", doc, parent);
            add(p2); add(p2);
            add(p10); add(p10).Suppression = 0; add(p10, add(mid));
            var s = add(sub); add(bolt, s); add(bolt, s);
            var p = add(pro); var pin = part("pin"); add(pin, p); add(pin, p); add(pin, p);
            add(part("ex")).ExcludeFromBOM = true;
            sw.Open(top);
            return top;
        }
    }
}
