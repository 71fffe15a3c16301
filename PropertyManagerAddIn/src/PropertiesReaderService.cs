/*
 * Reads custom properties from the active CAD document into a ReadResult table, and afterwards
 * edits single properties. ReadProperties takes one of two paths. For an assembly table it walks
 * every unique file+configuration and attaches a bill-of-materials quantity from a recursive count
 * of the active configuration's component tree. Otherwise it reads the active model's
 * configurations directly. Both paths call ReadRows, which fills file, configuration and weldment
 * cut-list values through ReadManager and ReadCell and gathers column names into sets shared
 * across the whole read. The edit methods all go through GetPropertyManager, which opens the
 * target file by extension and picks its file, configuration or cut-list manager; SetPropertyType
 * relies on CheckPropertyType to decide whether and how a value survives a type change.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xarial.XCad;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.SolidWorks;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// Holds the xCAD application and its underlying SldWorks object for the life of the service;
    /// Dispose closes that application, so the service should be disposed only when the session is
    /// meant to end.
    /// </summary>
    public class PropertiesReaderService : IDisposable
    {
        /// <summary>
        /// Used for message boxes and for closing the application in Dispose.
        /// </summary>
        private readonly IXApplication m_App;
        /// <summary>
        /// Direct SOLIDWORKS API object used for every document, component and property call.
        /// </summary>
        private readonly SldWorks sw_App;

        /// <summary>Body folder type of a weldment cut-list folder</summary>
        private const int CutListFolderType = 5;

        /// <summary>
        /// Child component display settings of a configuration in the bill of materials: 2 (named
        /// Show in the host's constants) lists the subassembly as a single item
        /// </summary>
        private const int BomDisplayNoChildren = 2;
        /// <summary>
        /// 1 lists the children (the host's default). Also the fallback when a child's document or
        /// referenced configuration cannot be found, so the child is counted and its children are
        /// walked.
        /// </summary>
        private const int BomDisplayDefault = 1;
        /// <summary>
        /// The component itself is not counted, but CountChildren still walks its children.
        /// </summary>
        private const int BomDisplayNotCounted = 3;

        /// <summary>When true (the default) the document is switched to the row's configuration only when it is not already the active one.
        /// When false the document is switched every time.</summary>
        public bool SwitchConfigurationOnlyWhenNeeded { get; set; } = true;

        public PropertiesReaderService(IXApplication app)
        {
            m_App = app;

            // Only an ISwApplication works here; any other IXApplication makes the cast yield null
            // and the next line fails.
            var swApp = m_App as ISwApplication;
            sw_App = swApp.Sw as SldWorks;
        }

        /// <summary>Profile of the last <see cref="ReadProperties"/> call — a structured list of timed steps</summary>
        public ReadProfiler LastProfile { get; private set; }

        /// <summary>When true, re-reads use the cached values — must match the option the table was populated with</summary>
        public bool UseCachedValues { get; set; }

        /// <summary>Reads the properties of the model in SolidWorks into a result</summary>
        public ReadResult ReadProperties(OptionsForReading options)
        {
            // True for every non-assembly document, and for assemblies only when they are asked
            // for.
            bool IncludeAssembly(ModelDoc2 doc) => options.IncludeAssemblies || doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY;

            // True for ordinary parts, and for Toolbox parts only when the option includes them.
            bool IncludeToolbox(ModelDoc2 doc) => options.IncludeToolBox || doc.Extension.ToolboxPartType == (int)swToolboxPartType_e.swNotAToolboxPart;

            // A fresh profiler per call, exposed through LastProfile so the timings of the latest
            // read can be inspected afterwards.
            var p = new ReadProfiler();
            LastProfile = p;
            ReadResult res = new ReadResult();
            // Column-name sets shared by every ReadRows call of this read; names differing only in
            // case become separate columns.
            HashSet<string> fileNames = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> configNames = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> cutListNames = new HashSet<string>(StringComparer.Ordinal);

            var model = (ModelDoc2)sw_App.ActiveDoc;
            // Table mode covers all parts of an assembly; "this part" or "only main" read the
            // active model itself.
            bool isTable = !options.IsThisPartMode && !options.IncludeOnlyMain;

            // Diagnostic facts recorded before reading: model name, calling thread kind and the
            // effective options.
            p.Fact("model", Path.GetFileName(model.GetPathName()));
            p.Fact("thread", Thread.CurrentThread.GetApartmentState() + (Thread.CurrentThread.IsThreadPoolThread ? " (thread pool)" : " (main)"));
            p.Fact("options", "cutlist=" + options.IncludeCutList + " assemblies=" + options.IncludeAssemblies + " toolbox=" + options.IncludeToolBox + " bomExcluded=" + options.IncludeBomExcluded + " cached=" + UseCachedValues + " switchOnlyWhenNeeded=" + SwitchConfigurationOnlyWhenNeeded);

            if (isTable)
            {
                // Table mode treats the active document as an assembly.
                var asm = (AssemblyDoc)model;
                Component2[] instances;
                // GetComponents(false) returns components at every level, not just the top level;
                // a null result becomes an empty array.
                using (p.Measure("GetComponents"))
                    instances = ((object[])asm.GetComponents(false) ?? new object[0]).Cast<Component2>().ToArray();
                p.Fact("component instances", instances.Length);

                // group + filter first, once, so the quantity count and the reads share the same list
                var components = new List<(Component2 comp, ModelDoc2 doc)>();
                using (p.Measure("Group + filter components"))
                {
                    var seenInstances = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var comp in instances)
                    {
                        // One row per file and configuration: a part used ten times in the same
                        // configuration gives one key and one row, while its quantity comes from
                        // the separate BOM count.
                        var instanceKey = comp.GetPathName() + "|" + comp.ReferencedConfiguration;
                        if (seenInstances.Contains(instanceKey)) continue;
                        var doc = comp.GetModelDoc2() as ModelDoc2;
                        // Components whose model is not loaded are skipped before being marked as
                        // seen, so a later instance of the same file+configuration can still
                        // supply the row.
                        if (doc == null) continue;
                        seenInstances.Add(instanceKey);
                        // The key is removed again so that a later, non-excluded instance of the
                        // same file+configuration can still be read.
                        if (!options.IncludeBomExcluded && IsBomExcluded(comp)) { seenInstances.Remove(instanceKey); continue; }
                        // Assemblies and Toolbox parts filtered here stay marked as seen, so
                        // further instances of them are skipped at once.
                        if (!IncludeAssembly(doc) || !IncludeToolbox(doc)) continue;
                        components.Add((comp, doc));
                    }
                }
                p.Fact("unique file+configuration", components.Count);

                Dictionary<string, int> quantities;
                using (p.Measure("BOM quantities"))
                    quantities = CountBomQuantities(model, options.IncludeBomExcluded);
                res.HasQuantity = true;

                foreach (var item in components)
                {
                    var comp = item.comp;
                    var doc = item.doc;
                    string filePath;
                    string config;
                    using (p.Measure("Component path/config"))
                    {
                        // The path comes from the component's model document; QuantityKey
                        // upper-cases it so it matches the key built from the component path in
                        // CountChildren.
                        filePath = doc.GetPathName();
                        config = comp.ReferencedConfiguration;
                    }
                    // A file+configuration missing from the count gets quantity 0 (the default of
                    // int), not null — for example a part below a subassembly whose BOM shows no
                    // children.
                    quantities.TryGetValue(QuantityKey(filePath, config), out var quantity);
                    ReadRows(doc, options, filePath, config, quantity, res.Rows, fileNames, configNames, cutListNames, p);
                }
            }
            else
            {
                // Reads every configuration name when all configurations or only the main model
                // are requested, otherwise just the active one; quantity is null because no BOM
                // applies.
                string[] configs = options.IncludeAllConfigs || options.IncludeOnlyMain ? (string[])model.GetConfigurationNames() : new string[] { sw_App.GetActiveConfigurationName(model.GetPathName()) };
                string filePath = model.GetPathName();
                foreach (string config in configs)
                    ReadRows(model, options, filePath, config, null, res.Rows, fileNames, configNames, cutListNames, p);
            }

            // columns are ordered alphabetically by name
            using (p.Measure("Sort rows"))
            {
                // Column names are deduplicated by the HashSets and sorted ordinally, so uppercase
                // names precede lowercase ones.
                res.FileProperties.AddRange(fileNames.OrderBy(n => n, StringComparer.Ordinal));
                res.ConfigurationProperties.AddRange(configNames.OrderBy(n => n, StringComparer.Ordinal));
                res.CutListProperties.AddRange(cutListNames.OrderBy(n => n, StringComparer.Ordinal));
                res.HasCutList = options.IncludeCutList;

                // cut-list values may be edited when cut lists are read over all the parts,
                // or for "This part" when only one configuration is read
                res.CutListEditable = options.IncludeCutList && (isTable || (options.IsThisPartMode && !options.IncludeAllConfigs));

                // rows are ordered by file path, then configuration, so cut-list rows stay grouped under their component
                List<TableRowInfo> rows = res.Rows.OrderBy(r => r.FilePath, NaturalStringComparer.Instance).ThenBy(r => r.Configuration, NaturalStringComparer.Instance).ToList();
                // OrderBy is stable, so cut-list rows of the same file+configuration keep their
                // feature-tree order; the list is refilled in place rather than replaced.
                res.Rows.Clear();
                res.Rows.AddRange(rows);
                // Ids are 1-based and assigned only after sorting, so they follow display order.
                for (int i = 0; i < res.Rows.Count; i++)
                    res.Rows[i].Id = i + 1;
            }

            p.Fact("rows", res.Rows.Count);
            p.Fact("columns", fileNames.Count + configNames.Count + cutListNames.Count);
            return res;
        }

        /// <summary>Adds one row, its cut-list rows and its columns to the result</summary>
        private void ReadRows(ModelDoc2 model, OptionsForReading options, string path, string config, int? quantity, List<TableRowInfo> rows, HashSet<string> fileNames, HashSet<string> configNames, HashSet<string> cutListNames, ReadProfiler profile)
        {
            // Base row holding file and configuration values; cut-list rows are cloned from it
            // after those values are filled.
            var fileRow = new TableRowInfo { FilePath = path, Configuration = config, Quantity = quantity };

            string activeConfig;
            using (profile.Measure("Active configuration"))
                activeConfig = ActiveConfigurationName(model);
            // The configuration is shown only for cut-list reads, so that its configuration and
            // cut-list values can be read live rather than from the cache.
            if (options.IncludeCutList)
            {
                using (profile.Measure("ShowConfiguration2"))
                {
                    // activeConfig is updated only when ShowConfiguration2 succeeds; on failure
                    // the previous active name stays, so configIsActive becomes false and values
                    // come from the cache.
                    if ((!SwitchConfigurationOnlyWhenNeeded || !string.Equals(activeConfig, config, StringComparison.Ordinal)) && model.ShowConfiguration2(config))
                        activeConfig = config;
                }
            }

            CustomPropertyManager filePropsMgr;
            CustomPropertyManager cfgPropsMgr;
            using (profile.Measure("Get property managers"))
            {
                // The empty configuration name selects the document-level (file) property manager.
                filePropsMgr = model.Extension.get_CustomPropertyManager(string.Empty);
                cfgPropsMgr = model.Extension.get_CustomPropertyManager(config);
            }
            bool configIsActive = string.Equals(activeConfig, config, StringComparison.Ordinal);

            // File properties do not depend on the active configuration, so only the user's cache
            // option applies.
            ReadManager(filePropsMgr, PropertyScope.File, UseCachedValues, fileRow, fileNames, profile, "File properties");
            // a configuration that is not active is read from the cache
            ReadManager(cfgPropsMgr, PropertyScope.Configuration, UseCachedValues || !configIsActive, fileRow, configNames, profile, "Configuration properties");

            // Without cut lists each file+configuration gives exactly one row.
            if (!options.IncludeCutList)
            {
                rows.Add(fileRow);
                return;
            }
            List<Feature> cutListFolders;
            using (profile.Measure("Find cut-list folders"))
                cutListFolders = GetCutListFolders(model).ToList();

            foreach (var cutListFolder in cutListFolders)
            {
                TableRowInfo cutListRow;
                CustomPropertyManager cutListPropsMgr;
                using (profile.Measure("Cut-list item name/manager"))
                {
                    // Each cut-list row starts as a copy of the file row, so a part with three
                    // weldment bodies gives three rows, each carrying the same file and
                    // configuration values plus its own cut-list values.
                    cutListRow = fileRow.CloneForBody(cutListFolder.Name);
                    cutListPropsMgr = cutListFolder.CustomPropertyManager;
                }
                ReadManager(cutListPropsMgr, PropertyScope.CutList, UseCachedValues || !configIsActive, cutListRow, cutListNames, profile, "Cut-list properties");
                rows.Add(cutListRow);
            }

            // The base row is added by itself only when there are no cut-list folders; otherwise
            // it appears only through its clones.
            if (cutListFolders.Count == 0)
                rows.Add(fileRow);
        }

        /// <summary>Reads all properties of a manager into a row and collects their names</summary>
        private void ReadManager(CustomPropertyManager mgr, PropertyScope scope, bool useCached, TableRowInfo row, HashSet<string> names, ReadProfiler profile, string step)
        {
            // A missing manager, or GetNames returning null when there are no properties, leaves
            // the row and name set untouched.
            if (mgr == null) return;
            string[] propNames;
            using (profile.Measure(step + ": GetNames"))
                propNames = mgr.GetNames() as string[];
            if (propNames == null) return;
            using (profile.Measure(step + ": Get6"))
                foreach (string name in propNames)
                {
                    CellValue cell = ReadCell(mgr, name, useCached, scope);
                    // Names reported by GetNames but not present when read are left out of both
                    // the row and the columns.
                    if (cell == null) continue;
                    names.Add(name);
                    // The scope suffix keeps a name used at file, configuration and cut-list level
                    // in separate cells and columns.
                    row.Values[name + PropertyTarget.Suffix(scope)] = cell;
                }
        }

        /// <summary>Reads one property; null when it does not exist</summary>
        private CellValue ReadCell(CustomPropertyManager mgr, string name, bool useCached, PropertyScope scope)
        {
            string raw, resolved;
            bool wasResolved, linkToProperty;
            // useCached selects between the stored value and a freshly evaluated one; only
            // NotPresent is treated as absent, every other result returns a cell.
            if (mgr.Get6(name, useCached, out raw, out resolved, out wasResolved, out linkToProperty) == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
                return null;
            // The link check compares raw text with the resolved value before its number
            // formatting, so reformatting alone never marks a cell as linked.
            return new CellValue(raw, ConvertDecimalToInteger(resolved), IsLinked(raw, resolved), scope);
        }

        /// <summary>Whether the raw text differs from the resolved value (a value link)</summary>
        private static bool IsLinked(string raw, string resolved)
        {
            // Trims and turns commas into dots, so raw "1,5 " and resolved "1.5" count as equal
            // and not linked, while any expression whose resolved value differs from its own text
            // is linked.
            string Normalize(string s) => (s ?? string.Empty).Trim().Replace(',', '.');
            return !string.Equals(Normalize(raw), Normalize(resolved), StringComparison.Ordinal);
        }

        /// <summary>
        /// Null when the model has no configuration manager or no active configuration; callers
        /// then treat no configuration as active.
        /// </summary>
        private static string ActiveConfigurationName(ModelDoc2 model) => model.ConfigurationManager?.ActiveConfiguration?.Name;

        /// <summary>Weldment cut-list folders (those with bodies) in the feature tree order</summary>
        private static IEnumerable<Feature> GetCutListFolders(ModelDoc2 model)
        {
            // Walks only the top-level feature list, following GetNextFeature from the first
            // feature.
            Feature feature = model.FirstFeature() as Feature;
            while (feature != null)
            {
                if (feature.GetTypeName2() == "CutListFolder")
                {
                    var folder = feature.GetSpecificFeature2() as BodyFolder;
                    // Cut-list folders without bodies are skipped, so empty cut-list items never
                    // become rows or edit targets.
                    if (folder != null && folder.Type == CutListFolderType && folder.GetBodyCount() > 0)
                        yield return feature;
                }
                feature = feature.GetNextFeature() as Feature;
            }
        }

        /// <summary>Whether a component or any of its parents is excluded from the bill of materials</summary>
        private static bool IsBomExcluded(Component2 comp)
        {
            // Walks up through GetParent until it returns null, so a part inside an excluded
            // subassembly counts as excluded too.
            for (Component2 current = comp; current != null; current = current.GetParent())
            {
                if (current.ExcludeFromBOM)
                    return true;
            }
            return false;
        }

        /// <summary>Key of a file + configuration instance in the BOM quantity map</summary>
        private static string QuantityKey(string path, string config) => (path ?? string.Empty).ToUpperInvariant() + "|" + config;

        /// <summary>BOM quantity of every file+configuration instance, keyed by <see cref="QuantityKey"/></summary>
        /// <remarks>
        /// A component counts only when its configuration displays it in the bill of materials;
        /// suppressed components are skipped, and so are excluded ones unless they are to be included.
        /// </remarks>
        private static Dictionary<string, int> CountBomQuantities(ModelDoc2 assembly, bool includeBomExcluded)
        {
            var quantities = new Dictionary<string, int>();
            // Counts the tree of the assembly's active configuration only; no root gives an empty
            // map, so every component ends up with quantity 0.
            Component2 root = assembly.ConfigurationManager?.ActiveConfiguration?.GetRootComponent3(true);
            if (root != null)
                CountChildren(root, includeBomExcluded, quantities);
            return quantities;
        }

        /// <summary>Counts the direct non-suppressed children of a component tree, recursively</summary>
        private static void CountChildren(Component2 parent, bool includeBomExcluded, Dictionary<string, int> quantities)
        {
            var children = parent.GetChildren() as object[];
            if (children == null) return;
            foreach (Component2 child in children)
            {
                // A suppressed child is skipped together with its whole subtree.
                if (child.GetSuppression() == (int)swComponentSuppressionState_e.swComponentSuppressed) continue;
                // An excluded child, unless excluded ones are included, is skipped with its
                // subtree as well.
                if (child.ExcludeFromBOM && !includeBomExcluded) continue;

                int display = BomDisplayDefault;
                var childDoc = child.GetModelDoc2() as ModelDoc2;
                if (childDoc != null)
                {
                    var cfg = childDoc.GetConfigurationByName(child.ReferencedConfiguration) as Configuration;
                    if (cfg != null) display = cfg.ChildComponentDisplayInBOM;
                }

                // Each unsuppressed instance adds 1, so two instances of the same part in the same
                // configuration give 2.
                if (display != BomDisplayNotCounted)
                {
                    string key = QuantityKey(child.GetPathName(), child.ReferencedConfiguration);
                    quantities.TryGetValue(key, out int count);
                    quantities[key] = count + 1;
                }
                // With NoChildren the component itself still counts but nothing below it does: a
                // subassembly holding four bolts adds 1 for itself and 0 for the bolts.
                if (display != BomDisplayNoChildren)
                    CountChildren(child, includeBomExcluded, quantities);
            }
        }

        /// <summary>Compares strings the way Windows Explorer orders file names, with numbers in numeric order</summary>
        private sealed class NaturalStringComparer : IComparer<string>
        {
            public static readonly NaturalStringComparer Instance = new NaturalStringComparer();

            [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern int StrCmpLogicalW(string x, string y);

            /// <summary>
            /// StrCmpLogicalW compares digit runs as numbers, putting "part2" before "part10"; null
            /// sorts as an empty string.
            /// </summary>
            public int Compare(string x, string y) => StrCmpLogicalW(x ?? string.Empty, y ?? string.Empty);
        }

        /// <summary>How a property's type changes</summary>
        public enum TypeChangeKind
        {
            /// <summary>
            /// The value converts to the new type; NewValue holds the converted text.
            /// </summary>
            Converts,
            /// <summary>
            /// Target is Yes/No and the value is neither yes nor no, so it would become empty (No)
            /// if allowed.
            /// </summary>
            BecomesNo,
            /// <summary>
            /// The value cannot be converted and the property is left unchanged.
            /// </summary>
            NotConvertible,
            /// <summary>
            /// The value is linked and does not convert as written.
            /// </summary>
            LinkedBlocked,
            /// <summary>
            /// The property or its manager could not be reached; Reason holds why.
            /// </summary>
            Missing
        }

        /// <summary>What a type change does to a property's value</summary>
        public sealed class TypeChangeCheck
        {
            /// <summary>
            /// Result category deciding whether SetPropertyType proceeds.
            /// </summary>
            public TypeChangeKind Kind;
            /// <summary>
            /// Raw text of the property, empty when it has none.
            /// </summary>
            public string Value;
            /// <summary>
            /// Text written with the new type; only set for Converts and BecomesNo.
            /// </summary>
            public string NewValue;
            /// <summary>
            /// Message shown when the change is refused or needs confirmation.
            /// </summary>
            public string Reason;
        }

        /// <summary>The custom property manager of a target</summary>
        private CustomPropertyManager GetPropertyManager(PropertyTarget target, out string error)
        {
            // Overload for callers that do not need to know whether values come from the cache.
            return GetPropertyManager(target, out error, out _);
        }

        /// <summary>The custom property manager of a target; useCached reports whether values are read from the cache</summary>
        private CustomPropertyManager GetPropertyManager(PropertyTarget target, out string error, out bool useCached)
        {
            error = null;
            useCached = false;

            // An unsupported extension throws from getFileType; the exception is not caught here
            // and reaches the public caller.
            int docType = getFileType(target.FilePath);
            var doc = sw_App.OpenDoc(target.FilePath, docType) as ModelDoc2;
            if (doc == null)
            {
                error = "file could not be accessed";
                return null;
            }
            // Toolbox parts are refused for every scope, even when the table showed their values.
            if (doc.Extension.ToolboxPartType != (int)swToolboxPartType_e.swNotAToolboxPart)
            {
                error = "Toolbox component";
                return null;
            }

            switch (target.Scope)
            {
                case PropertyScope.Configuration:
                    var cfg = doc.GetConfigurationByName(target.Configuration) as Configuration;
                    if (cfg == null)
                    {
                        error = "configuration not found";
                        return null;
                    }
                    // Values of a configuration that is not active are read from the cache,
                    // matching what ReadRows showed for it.
                    useCached = !string.Equals(ActiveConfigurationName(doc), target.Configuration, StringComparison.Ordinal);
                    return cfg.CustomPropertyManager;
                case PropertyScope.CutList:
                    if (string.IsNullOrEmpty(target.CutListItem))
                    {
                        error = "this row is not a weldment body";
                        return null;
                    }
                    // Matched by exact feature name among folders with bodies, so a renamed or
                    // emptied folder is reported as not found.
                    var folder = GetCutListFolders(doc).FirstOrDefault(f => f.Name == target.CutListItem);
                    if (folder == null)
                    {
                        error = "cut-list item '" + target.CutListItem + "' not found (rebuild the model and read again)";
                        return null;
                    }
                    return folder.CustomPropertyManager;
                default:
                    // Any scope other than configuration or cut list uses the file-level manager.
                    return doc.Extension.get_CustomPropertyManager(string.Empty);
            }
        }

        /// <summary>Writes a value, creating the property when it does not exist</summary>
        public string WriteValue(PropertyTarget target, string value)
        {
            var mgr = GetPropertyManager(target, out var error);
            if (mgr == null) return error;
            // Always written as text and replacing an existing value; a null value is stored as an
            // empty string.
            int result = mgr.Add3(target.Name, (int)swCustomInfoType_e.swCustomInfoText, value ?? string.Empty, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            // Null means success, as with DeleteValue and SetPropertyType.
            return result == 0 ? null : "SOLIDWORKS refused the value";
        }

        /// <summary>Deletes a property; null on success, otherwise the error</summary>
        public string DeleteValue(PropertyTarget target)
        {
            var mgr = GetPropertyManager(target, out var error);
            if (mgr == null) return error;
            int result = mgr.Delete2(target.Name);
            // Results 0 and 1 both count as success; any other result is reported with the linked
            // message.
            return result == 0 || result == 1 ? null : "the property is linked and can't be deleted";
        }

        /// <summary>Reads the raw value of a property, null when it does not exist; false when its property manager cannot be reached</summary>
        public bool TryReadValue(PropertyTarget target, out CellValue value)
        {
            // Returns true with a null value when the property does not exist, and false only when
            // no manager is found; the error text is dropped.
            value = null;
            bool useCached;
            var mgr = GetPropertyManager(target, out _, out useCached);
            if (mgr == null) return false;
            value = ReadCell(mgr, target.Name, useCached, target.Scope);
            return true;
        }

        /// <summary>Type of a property as swCustomInfoType_e values: text 30, number 3, double 5, Yes/No 11, date 64; null when it does not exist</summary>
        public int? GetPropertyType(PropertyTarget target)
        {
            var mgr = GetPropertyManager(target, out var error);
            if (mgr == null) return null;
            string raw, resolved;
            bool wasResolved, linkToProperty;
            // The cached read only checks existence, so the result is null both for an unreachable
            // manager and for a missing property.
            if (mgr.Get6(target.Name, true, out raw, out resolved, out wasResolved, out linkToProperty) == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
                return null;
            return mgr.GetType2(target.Name);
        }

        /// <summary>What changing a property's type would do to its value</summary>
        public TypeChangeCheck CheckPropertyType(PropertyTarget target, int newType)
        {
            var mgr = GetPropertyManager(target, out var error, out var useCached);
            if (mgr == null) return new TypeChangeCheck { Kind = TypeChangeKind.Missing, Reason = error };
            string raw, resolved;
            bool wasResolved, linkToProperty;
            if (mgr.Get6(target.Name, useCached, out raw, out resolved, out wasResolved, out linkToProperty) == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
                return new TypeChangeCheck { Kind = TypeChangeKind.Missing, Reason = "property does not exist" };

            // a linked value that does not convert as written is not changed
            string value = raw ?? string.Empty;
            // Conversion is tried before the link check, so a linked value that still converts as
            // written is allowed to change type.
            if (TryConvertValueForType(value, newType, out var newValue, out var message))
                return new TypeChangeCheck { Kind = TypeChangeKind.Converts, Value = value, NewValue = newValue };
            if (IsLinked(value, resolved))
                return new TypeChangeCheck { Kind = TypeChangeKind.LinkedBlocked, Value = value, Reason = "linked value " + value };
            // Only Yes/No has a fallback: an unconvertible value such as "maybe" becomes empty,
            // meaning No, if the caller accepts it.
            if (newType == (int)swCustomInfoType_e.swCustomInfoYesOrNo)
                return new TypeChangeCheck { Kind = TypeChangeKind.BecomesNo, Value = value, NewValue = string.Empty, Reason = message };
            return new TypeChangeCheck { Kind = TypeChangeKind.NotConvertible, Value = value, Reason = message };
        }

        /// <summary>Changes a property's type; the old property is deleted and the value recreated — a custom property cannot change type in place</summary>
        public string SetPropertyType(PropertyTarget target, int newType, bool allowNo)
        {
            // Rerunning the check here keeps the decision tied to the current value rather than a
            // value checked earlier.
            var check = CheckPropertyType(target, newType);
            if (check.Kind == TypeChangeKind.Missing) return check.Reason;
            if (check.Kind == TypeChangeKind.LinkedBlocked) return check.Reason + " - not changed";
            if (check.Kind == TypeChangeKind.NotConvertible) return check.Reason + " - not changed";
            // Without allowNo a would-be No only returns its message and nothing is written.
            if (check.Kind == TypeChangeKind.BecomesNo && !allowNo) return check.Reason;

            // The manager is fetched again because CheckPropertyType does not return it.
            var mgr = GetPropertyManager(target, out var error);
            if (mgr == null) return error;
            // DeleteAndAdd replaces the property with the new type in one call, writing NewValue;
            // for dates and text that is the original raw text.
            int result = mgr.Add3(target.Name, newType, check.NewValue, (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
            return result == 0 ? null : "SOLIDWORKS refused the change";
        }

        /// <summary>Converts a raw value so that it fits a type; false with message when it does not</summary>
        public static bool TryConvertValueForType(string raw, int type, out string value, out string error)
        {
            // The value starts as the untouched raw text, so types that accept it as is return it
            // unchanged; raw must not be null.
            value = raw;
            error = null;
            string text = raw.Trim();
            switch (type)
            {
                case (int)swCustomInfoType_e.swCustomInfoNumber:
                case (int)swCustomInfoType_e.swCustomInfoDouble:
                    // SolidWorks custom properties are locale-independent real numbers
                    string number = text.Replace(',', '.');
                    if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var _))
                    {
                        value = number;
                        return true;
                    }
                    error = "'" + raw + "' is not a number";
                    return false;
                case (int)swCustomInfoType_e.swCustomInfoYesOrNo:
                    // Any casing of yes becomes "Yes" and any casing of no becomes an empty
                    // string.
                    if (text.Equals("yes", StringComparison.OrdinalIgnoreCase)) { value = "Yes"; return true; }
                    if (text.Equals("no", StringComparison.OrdinalIgnoreCase)) { value = string.Empty; return true; }
                    error = "'" + raw + "' is not Yes or No";
                    return false;
                case (int)swCustomInfoType_e.swCustomInfoDate:
                    // A date is accepted in the current culture or the invariant one and stored as
                    // the original raw text, not reformatted.
                    if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var _)
                        || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var _))
                        return true;
                    error = "'" + raw + "' is not a date";
                    return false;
                default:
                    // Text and other types accept any value unchanged.
                    return true;
            }
        }

        #region "SolidWorks"
        /// <summary>
        /// Converts decimal to Integer
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string ConvertDecimalToInteger(string input)
        {
            // Null, empty or whitespace-only input is returned as it is.
            if (string.IsNullOrWhiteSpace(input))
                return input;

            string s = input.Trim().Replace(',', '.');

            // Thousands separators and exponents are not allowed, so "1,234.5" becomes "1.234.5"
            // and fails, returning the input unchanged.
            if (double.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double d))
            {
                // Whole numbers lose their decimals: "12,000" and "12.0" both become "12".
                if (d == Math.Truncate(d))
                    return ((long)d).ToString(CultureInfo.InvariantCulture);
                else
                    return s.Replace('.', ',');
            }
            return input;
        }

        /// <summary>
        /// Empty value that will be filled in with a data from SolidWorks properties
        /// </summary>
        public static class Constants
        {
            public const string emptyValue = "&$-<Does not exist>-$&";
        }

        /// <summary>
        /// Gets a file/document type based on the file name extension
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private int getFileType(string fileName)
        {
            // Everything after the last dot, lowercased; a name with no dot uses the whole name as
            // extension.
            string fileExt = fileName.Substring((fileName.LastIndexOf('.') + 1)).ToLower();
            switch (fileExt)
            {
                case (@"sldprt"):
                    return (int)swDocumentTypes_e.swDocPART;
                case (@"sldasm"):
                    return (int)swDocumentTypes_e.swDocASSEMBLY;
                case (@"slddrw"):
                    return (int)swDocumentTypes_e.swDocDRAWING;
                default:
                    // Any other extension throws, and GetPropertyManager lets the exception reach
                    // its caller.
                    throw new Exception("Unsupported file type: " + fileExt);
            }

        }

        /// <summary>
        /// Checks if a column name indicates it is a Cut List column
        /// </summary>
        /// <param name="columnName">Name of the column to check</param>
        /// <returns>True if this is a Cut List column</returns>
        public static bool IsCutListColumn(string columnName)
        {
            // Ordinal, case-sensitive suffix test; null is never a cut-list column.
            return columnName != null && columnName.EndsWith("-CL", StringComparison.Ordinal);
        }

        /// <summary>Gets the already open SolidWorks document with the given path</summary>
        public ModelDoc2 GetOpenModel(string pathName)
        {
            // Finds only documents already open and never opens a file; empty or null paths give
            // null.
            if (string.IsNullOrEmpty(pathName)) return null;
            return sw_App.GetOpenDocumentByName(pathName) as ModelDoc2;
        }

        /// <summary>Gets the active SolidWorks document</summary>
        public ModelDoc2 GetActiveModel()
        {
            return sw_App.ActiveDoc as ModelDoc2;
        }

        public void InformationTable(string messageText)
        {
            // Informational message box with a single OK button.
            m_App.ShowMessageBox(
                   messageText,
                   MessageBoxIcon_e.Info,
                   MessageBoxButtons_e.Ok);
        }

        public void Dispose()
        {
            // Closes the whole application passed to the constructor, not just this service.
            m_App.Close();
        }
        #endregion
    }
}
