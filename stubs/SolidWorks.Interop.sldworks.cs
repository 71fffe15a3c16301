/*
 * Stand-in for the CAD host's API (SolidWorks.Interop.sldworks), which no registry serves and
 * which is not rebuilt here. It is a plain in-memory host: it holds the parts and assemblies a
 * test or a run builds (path, title, type, configurations with their own property managers and
 * BOM child display option, a file-level property manager, cut-list folders, a Toolbox type and,
 * for assemblies, a component tree), keeps the open documents and the active one, opens by path
 * only what it holds, and raises the document events the add-in subscribes to. Only the members
 * the add-in calls, plus the few that build the documents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();

    public delegate int DPartDocEvents_DestroyNotify2EventHandler(int destroyType);
    public delegate int DPartDocEvents_AddCustomPropertyNotifyEventHandler(string propName, string configuration, string value, int valueType);
    public delegate int DPartDocEvents_ChangeCustomPropertyNotifyEventHandler(string propName, string configuration, string oldValue, string newValue, int valueType);
    public delegate int DPartDocEvents_DeleteCustomPropertyNotifyEventHandler(string propName, string configuration, string value, int valueType);

    public delegate int DAssemblyDocEvents_DestroyNotify2EventHandler(int destroyType);
    public delegate int DAssemblyDocEvents_AddItemNotifyEventHandler(int entityType, string itemName);
    public delegate int DAssemblyDocEvents_DeleteItemNotifyEventHandler(int entityType, string itemName);
    public delegate int DAssemblyDocEvents_AddCustomPropertyNotifyEventHandler(string propName, string configuration, string value, int valueType);
    public delegate int DAssemblyDocEvents_ChangeCustomPropertyNotifyEventHandler(string propName, string configuration, string oldValue, string newValue, int valueType);
    public delegate int DAssemblyDocEvents_DeleteCustomPropertyNotifyEventHandler(string propName, string configuration, string value, int valueType);

    /// <summary>The host application: open documents, the active one and its frame.</summary>
    public class SldWorks
    {
        readonly List<ModelDoc2> m_Docs = new List<ModelDoc2>();
        readonly Frame m_Frame = new Frame();

        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;

        public object ActiveDoc { get; private set; }

        public bool CommandInProgress { get; set; }

        /// <summary>Opens a document in the host and makes it the active one.</summary>
        public void Open(ModelDoc2 doc)
        {
            if (!m_Docs.Contains(doc)) { m_Docs.Add(doc); }
            ActivateDoc(doc);
        }

        public void ActivateDoc(ModelDoc2 doc)
        {
            ActiveDoc = doc;
            ActiveModelDocChangeNotify?.Invoke();
        }

        /// <summary>Closes a held document by path or title; the last opened one becomes active.</summary>
        public void CloseDoc(string name)
        {
            var doc = Find(name);
            if (doc == null) { return; }
            m_Docs.Remove(doc);
            doc.RaiseDestroyed();
            if (ActiveDoc == doc) { ActivateDoc(m_Docs.LastOrDefault()); }
        }

        /// <summary>Closes every document.</summary>
        public bool ExitApp()
        {
            foreach (var doc in m_Docs.ToList()) { CloseDoc(doc.GetPathName()); }
            return true;
        }

        /// <summary>Only documents the host holds can be opened; the type must match.</summary>
        public object OpenDoc(string fileName, int type)
        {
            var doc = Find(fileName);
            return doc != null && doc.GetType() == type ? doc : null;
        }

        public object GetOpenDocumentByName(string documentName) => Find(documentName);

        public string GetActiveConfigurationName(string filePathName) =>
            Find(filePathName)?.ConfigurationManager.ActiveConfiguration?.Name;

        public object Frame() => m_Frame;

        public void GetBuildNumbers2(out string baseVersion, out string currentVersion, out string hotFixes)
        {
            baseVersion = "stand-in";
            currentVersion = typeof(SldWorks).Assembly.GetName().Version.ToString();
            hotFixes = string.Empty;
        }

        /// <summary>The stand-in host shows messages on the console; the only button is OK (1).</summary>
        public int SendMsgToUser2(string message, int icon, int buttons)
        {
            Console.WriteLine(message);
            return 1;
        }

        ModelDoc2 Find(string name) => string.IsNullOrEmpty(name) ? null : m_Docs.FirstOrDefault(d =>
            string.Equals(d.GetPathName(), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(d.GetTitle(), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The host's main window; the stand-in has no native window, so its handle is 0.</summary>
    public class Frame
    {
        public long GetHWndx64() => 0;
    }

    public interface IModelDoc2
    {
        string GetPathName();
        string GetTitle();
        int GetType();
    }

    /// <summary>A part or assembly document.</summary>
    public abstract class ModelDoc2 : IModelDoc2
    {
        readonly string m_Path;
        readonly string m_Title;
        readonly int m_Type;
        readonly List<Configuration> m_Configurations = new List<Configuration>();
        readonly List<Feature> m_Features = new List<Feature>();

        protected ModelDoc2(string path, int type, string title)
        {
            m_Path = path ?? string.Empty;
            m_Type = type;
            m_Title = title ?? Path.GetFileName(m_Path);
            Extension = new ModelDocExtension(this);
        }

        public ModelDocExtension Extension { get; }
        public ConfigurationManager ConfigurationManager { get; } = new ConfigurationManager();
        public FeatureManager FeatureManager { get; } = new FeatureManager();
        public object ActiveView { get; } = new ModelView();

        public string GetPathName() => m_Path;
        public string GetTitle() => m_Title;
        public new int GetType() => m_Type;

        public object GetConfigurationNames() => m_Configurations.Select(c => c.Name).ToArray();

        public object GetConfigurationByName(string name) =>
            m_Configurations.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool ShowConfiguration2(string configurationName)
        {
            var cfg = GetConfigurationByName(configurationName) as Configuration;
            if (cfg == null) { return false; }
            ConfigurationManager.ActiveConfiguration = cfg;
            return true;
        }

        public object FirstFeature() => m_Features.FirstOrDefault();

        /// <summary>Adds a configuration; the first one added is the active one.</summary>
        public Configuration AddConfiguration(string name)
        {
            var cfg = new Configuration(this, name);
            m_Configurations.Add(cfg);
            if (ConfigurationManager.ActiveConfiguration == null) { ConfigurationManager.ActiveConfiguration = cfg; }
            return cfg;
        }

        /// <summary>Adds a feature at the end of the tree.</summary>
        public Feature AddFeature(string name, string typeName, object specificFeature = null)
        {
            var feature = new Feature(this, name, typeName, specificFeature);
            m_Features.LastOrDefault()?.SetNext(feature);
            m_Features.Add(feature);
            RaiseItemAdded(1, name);
            return feature;
        }

        /// <summary>Adds a cut-list folder holding a body folder of the given type and body count.</summary>
        public Feature AddCutListFolder(string name, int bodyFolderType, int bodyCount) =>
            AddFeature(name, "CutListFolder", new BodyFolder(bodyFolderType, bodyCount));

        internal abstract void RaiseDestroyed();
        internal virtual void RaiseItemAdded(int type, string name) { }
        internal abstract void RaisePropertyAdded(string name, string configuration, string value, int type);
        internal abstract void RaisePropertyChanged(string name, string configuration, string oldValue, string newValue, int type);
        internal abstract void RaisePropertyDeleted(string name, string configuration, string value, int type);
    }

    public class PartDoc : ModelDoc2
    {
        public PartDoc(string path, string title = null) : base(path, (int)swDocumentTypes_e.swDocPART, title) { }

        public event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DPartDocEvents_AddCustomPropertyNotifyEventHandler AddCustomPropertyNotify;
        public event DPartDocEvents_ChangeCustomPropertyNotifyEventHandler ChangeCustomPropertyNotify;
        public event DPartDocEvents_DeleteCustomPropertyNotifyEventHandler DeleteCustomPropertyNotify;

        internal override void RaiseDestroyed() => DestroyNotify2?.Invoke(0);
        internal override void RaisePropertyAdded(string name, string configuration, string value, int type) =>
            AddCustomPropertyNotify?.Invoke(name, configuration, value, type);
        internal override void RaisePropertyChanged(string name, string configuration, string oldValue, string newValue, int type) =>
            ChangeCustomPropertyNotify?.Invoke(name, configuration, oldValue, newValue, type);
        internal override void RaisePropertyDeleted(string name, string configuration, string value, int type) =>
            DeleteCustomPropertyNotify?.Invoke(name, configuration, value, type);
    }

    public class AssemblyDoc : ModelDoc2
    {
        /// <summary>Item type raised for a component; features raise 1.</summary>
        const int ComponentItemType = 2;

        public AssemblyDoc(string path, string title = null) : base(path, (int)swDocumentTypes_e.swDocASSEMBLY, title)
        {
            Root = new Component2(path, null, this);
        }

        internal Component2 Root { get; }

        public event DAssemblyDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DAssemblyDocEvents_AddItemNotifyEventHandler AddItemNotify;
        public event DAssemblyDocEvents_DeleteItemNotifyEventHandler DeleteItemNotify;
        public event DAssemblyDocEvents_AddCustomPropertyNotifyEventHandler AddCustomPropertyNotify;
        public event DAssemblyDocEvents_ChangeCustomPropertyNotifyEventHandler ChangeCustomPropertyNotify;
        public event DAssemblyDocEvents_DeleteCustomPropertyNotifyEventHandler DeleteCustomPropertyNotify;

        /// <summary>Places a component of a model (null when it is not loaded) under a parent, or at the top level.</summary>
        public Component2 AddComponent(string path, string referencedConfiguration, ModelDoc2 model, Component2 parent = null)
        {
            var comp = new Component2(path, referencedConfiguration, model);
            comp.AttachTo(parent ?? Root, parent);
            RaiseItemAdded(ComponentItemType, Path.GetFileNameWithoutExtension(path));
            return comp;
        }

        public void RemoveComponent(Component2 comp)
        {
            comp.Detach();
            DeleteItemNotify?.Invoke(ComponentItemType, Path.GetFileNameWithoutExtension(comp.GetPathName()));
        }

        /// <summary>The top-level components, or every level below the root.</summary>
        public object GetComponents(bool toplevelOnly)
        {
            IEnumerable<Component2> all(Component2 parent) => parent.Children.SelectMany(c => new[] { c }.Concat(all(c)));
            return (toplevelOnly ? Root.Children : all(Root)).Cast<object>().ToArray();
        }

        /// <summary>Turns every lightweight component into a resolved one.</summary>
        public int ResolveAllLightWeightComponents(bool warnUser)
        {
            foreach (Component2 comp in (object[])GetComponents(false))
            {
                if (comp.GetSuppression() == (int)swComponentSuppressionState_e.swComponentLightweight)
                    comp.Suppression = (int)swComponentSuppressionState_e.swComponentFullyResolved;
            }
            return 0;
        }

        internal override void RaiseDestroyed() => DestroyNotify2?.Invoke(0);
        internal override void RaiseItemAdded(int type, string name) => AddItemNotify?.Invoke(type, name);
        internal override void RaisePropertyAdded(string name, string configuration, string value, int type) =>
            AddCustomPropertyNotify?.Invoke(name, configuration, value, type);
        internal override void RaisePropertyChanged(string name, string configuration, string oldValue, string newValue, int type) =>
            ChangeCustomPropertyNotify?.Invoke(name, configuration, oldValue, newValue, type);
        internal override void RaisePropertyDeleted(string name, string configuration, string value, int type) =>
            DeleteCustomPropertyNotify?.Invoke(name, configuration, value, type);
    }

    /// <summary>One placed instance of a model in an assembly.</summary>
    public class Component2
    {
        readonly string m_Path;
        readonly ModelDoc2 m_Model;
        Component2 m_Parent;
        Component2 m_Holder;

        internal Component2(string path, string referencedConfiguration, ModelDoc2 model)
        {
            m_Path = path;
            ReferencedConfiguration = referencedConfiguration;
            m_Model = model;
        }

        internal List<Component2> Children { get; } = new List<Component2>();

        public string ReferencedConfiguration { get; set; }
        public bool ExcludeFromBOM { get; set; }
        /// <summary>Suppression state: suppressed 0, lightweight 1, resolved 2.</summary>
        public int Suppression { get; set; } = (int)swComponentSuppressionState_e.swComponentFullyResolved;

        public string GetPathName() => m_Path;
        public object GetModelDoc2() => m_Model;
        public int GetSuppression() => Suppression;
        /// <summary>Null for a top-level component.</summary>
        public Component2 GetParent() => m_Parent;
        public object GetChildren() => Children.Cast<object>().ToArray();

        internal void AttachTo(Component2 holder, Component2 parent)
        {
            m_Holder = holder;
            m_Parent = parent;
            holder.Children.Add(this);
        }

        internal void Detach() => m_Holder?.Children.Remove(this);
    }

    public class ConfigurationManager
    {
        public Configuration ActiveConfiguration { get; internal set; }
    }

    public class Configuration
    {
        readonly ModelDoc2 m_Owner;

        internal Configuration(ModelDoc2 owner, string name)
        {
            m_Owner = owner;
            Name = name;
            CustomPropertyManager = new CustomPropertyManager(owner, name);
        }

        public string Name { get; }
        public CustomPropertyManager CustomPropertyManager { get; }
        /// <summary>
        /// How the children of an assembly show in its BOM. As in the host, 1 (named Hide) lists
        /// them and is the default, 2 (named Show) shows the assembly as a single item, 3 promotes.
        /// </summary>
        public int ChildComponentDisplayInBOM { get; set; } = (int)swChildComponentInBOMOption_e.swChildComponentsHide;

        public Component2 GetRootComponent3(bool resolve) => (m_Owner as AssemblyDoc)?.Root;
    }

    public class ModelDocExtension
    {
        readonly ModelDoc2 m_Owner;
        readonly CustomPropertyManager m_FileManager;

        internal ModelDocExtension(ModelDoc2 owner)
        {
            m_Owner = owner;
            m_FileManager = new CustomPropertyManager(owner, string.Empty);
        }

        /// <summary>Not a Toolbox part 0, standard 1, copied 2.</summary>
        public int ToolboxPartType { get; set; }

        /// <summary>The file-level manager for an empty name, otherwise the configuration's; null for an unknown configuration.</summary>
        public CustomPropertyManager get_CustomPropertyManager(string configName) =>
            string.IsNullOrEmpty(configName) ? m_FileManager : (m_Owner.GetConfigurationByName(configName) as Configuration)?.CustomPropertyManager;
    }

    public class FeatureManager
    {
        public bool EnableFeatureTree { get; set; } = true;
    }

    public class ModelView
    {
        public bool EnableGraphicsUpdate { get; set; } = true;
    }

    public class Feature
    {
        readonly string m_TypeName;
        readonly object m_Specific;
        Feature m_Next;

        internal Feature(ModelDoc2 owner, string name, string typeName, object specific)
        {
            Name = name;
            m_TypeName = typeName;
            m_Specific = specific;
            CustomPropertyManager = new CustomPropertyManager(owner, name);
        }

        public string Name { get; }
        public CustomPropertyManager CustomPropertyManager { get; }

        public string GetTypeName2() => m_TypeName;
        public object GetSpecificFeature2() => m_Specific;
        public object GetNextFeature() => m_Next;

        internal void SetNext(Feature next) => m_Next = next;
    }

    public class BodyFolder
    {
        readonly int m_BodyCount;

        internal BodyFolder(int type, int bodyCount)
        {
            Type = type;
            m_BodyCount = bodyCount;
        }

        /// <summary>A weldment cut-list folder is type 5.</summary>
        public int Type { get; }
        public int GetBodyCount() => m_BodyCount;
    }

    /// <summary>Custom properties of a file, a configuration or a cut-list folder.</summary>
    public class CustomPropertyManager
    {
        sealed class Property
        {
            public string Name;
            public int Type;
            public string Value;
            public string Evaluated;
        }

        readonly ModelDoc2 m_Owner;
        readonly string m_Configuration;
        readonly List<Property> m_Properties = new List<Property>();

        internal CustomPropertyManager(ModelDoc2 owner, string configuration)
        {
            m_Owner = owner;
            m_Configuration = configuration;
        }

        Property Find(string name) => m_Properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Names in the order added; null when there are none.</summary>
        public object GetNames() => m_Properties.Count == 0 ? null : m_Properties.Select(p => p.Name).ToArray();

        /// <summary>Not present 2, otherwise 0; the resolved value is the evaluated one where given.</summary>
        public int Get6(string fieldName, bool useCached, out string valOut, out string resolvedValOut, out bool wasResolved, out bool linkToProperty)
        {
            var p = Find(fieldName);
            valOut = p?.Value ?? string.Empty;
            resolvedValOut = p?.Evaluated ?? valOut;
            wasResolved = p != null;
            linkToProperty = false;
            return p == null ? (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent : 0;
        }

        public int GetType2(string fieldName) => Find(fieldName)?.Type ?? 0;

        public int Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting)
        {
            if (string.IsNullOrEmpty(fieldName)) { return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_GenericFail; }
            fieldValue = fieldValue ?? string.Empty;
            var p = Find(fieldName);
            if (p != null && overwriteExisting == (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew)
            {
                return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_GenericFail;
            }

            // Replacing a value keeps the existing type, so the value must fit that type.
            int type = p != null && overwriteExisting == (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue ? p.Type : fieldType;
            if (!Fits(fieldValue, type))
            {
                return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstSpecifiedType;
            }

            if (p == null)
            {
                m_Properties.Add(new Property { Name = fieldName, Type = type, Value = fieldValue });
                m_Owner.RaisePropertyAdded(fieldName, m_Configuration, fieldValue, type);
            }
            else
            {
                string old = p.Value;
                p.Type = type;
                p.Value = fieldValue;
                p.Evaluated = null;
                m_Owner.RaisePropertyChanged(p.Name, m_Configuration, old, fieldValue, type);
            }
            return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
        }

        /// <summary>Sets the value the host evaluates an expression or link to.</summary>
        public void SetEvaluated(string fieldName, string evaluated) => Find(fieldName).Evaluated = evaluated;

        /// <summary>Deleted 0, not present 1.</summary>
        public int Delete2(string fieldName)
        {
            var p = Find(fieldName);
            if (p == null) { return 1; }
            m_Properties.Remove(p);
            m_Owner.RaisePropertyDeleted(p.Name, m_Configuration, p.Value, p.Type);
            return 0;
        }

        static bool Fits(string value, int type)
        {
            string text = value.Trim();
            switch ((swCustomInfoType_e)type)
            {
                case swCustomInfoType_e.swCustomInfoNumber:
                case swCustomInfoType_e.swCustomInfoDouble:
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                case swCustomInfoType_e.swCustomInfoYesOrNo:
                    return text.Length == 0 || text.Equals("Yes", StringComparison.OrdinalIgnoreCase) || text.Equals("No", StringComparison.OrdinalIgnoreCase);
                case swCustomInfoType_e.swCustomInfoDate:
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
                default:
                    return true;
            }
        }
    }
}
