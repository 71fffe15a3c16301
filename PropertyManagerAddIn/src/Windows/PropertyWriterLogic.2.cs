/*
 * Writes, into the custom properties of an open SolidWorks assembly, the quantity of each distinct
 * component model and referenced configuration, and for weldment parts an equation property in
 * their cut-list folders. The command saves the property names to settings, then runs
 * WriteProperties on a background task with a wait cursor. WriteProperties resolves lightweight
 * components, stores the assembly's component list in swAssComps, and walks the tree from the root
 * component to build one BomPosition per model path and configuration. WriteQuantity_Reg then
 * writes each quantity, and for non-toolbox parts WriteCutlistBody uses swAssComps to reach the
 * part model, so these steps must run in this order. PerformOnCountUniqueComps counts distinct
 * components separately for display.
 */
using Xarial.XCad.SolidWorks;
using SolidWorks.Interop.sldworks;
using System;
using System.Linq;
using System.Windows.Input;
using Xarial.XCad;
using Xarial.XCad.Base;
using SolidWorks.Interop.swconst;
using System.ComponentModel.Design;
using System.Runtime.Remoting.Messaging;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Media.Effects;

namespace PropertyManagerAddIn.Windows
{
    public class PropertyWriterLogic : ObservableObject
    {
        //**************************************INITIALIZATION AND CONSTRUCTOR**************************************************
        private readonly SldWorks swApp;
        /// <summary>
        /// Bound to the UI, and each run awaits PerformOnWriteProperties.
        /// </summary>
        public ICommand OnWriteProperties { get; }
        #region
        private string _partQuantity;
        private string _totalBodyQuantity;
        /// <summary>
        /// Replaced by the NumberOfComponent setter, which adds its own label to the count.
        /// </summary>
        private string _numberOfComponent = "Number of components that properties will be written in: ";
        private bool _writeInCutlist = true;
        private const bool MERGE_CONFIGURATIONS = false;
        private const bool INCLUDE_BOM_EXCLUDED = false;
        private const int WELDMENT_CUTLIST_FOLDER = 5;
        private bool _checkRefQuantity = false;
        /// <summary>
        /// One entry per distinct model path and referenced configuration, and quantity is the sum
        /// over all qualifying instances.
        /// </summary>
        public struct BomPosition
        {
            public ModelDoc2 model;
            public string Configuration;
            public int quantity; // Qty of this kind of compoennt in assembly
        }
        /// <summary>
        /// Filled by WriteProperties and searched by GetSpecficComp, and it is null before the
        /// first write.
        /// </summary>
        private object[] swAssComps;
        #endregion

        public PropertyWriterLogic(IXApplication app)
        {
            OnWriteProperties = new Xarial.XToolkit.Wpf.RelayCommand(async () => await PerformOnWriteProperties(), null);

            var swApp = app as ISwApplication;
            this.swApp = swApp.Sw as SldWorks;
            // The names of the quantity properties are restored from the saved settings.
            this.PartQuantity = Properties.Settings.Default.Setting_PartQuantity;
            this.TotalBodyQuantity = Properties.Settings.Default.Setting_TotalBodyQuantity;
        }
        private async Task PerformOnWriteProperties()
        {
            Statistics.writeUsed++;
            SaveSettingsResults();
            // WriteProperties catches its own exceptions, so the cursor reset after the await is
            // always reached.
            Mouse.OverrideCursor = Cursors.Wait;
            await Task.Run(() => WriteProperties());
            Mouse.OverrideCursor = null;
        }
        public void PerformOnCountUniqueComps()
        {
            var swModel = this.swApp.ActiveDoc as AssemblyDoc;
            if (swModel != null)
            {
                // GetComponents(false) returns components at every level, and null becomes an
                // empty array. Components with a loaded model that is not a toolbox part are
                // grouped by path and configuration. For example, three instances of one part in
                // "Default" plus one in "Long" count as 2. Grouping here compares paths
                // case-sensitively, unlike GetIndexForComp.
                int count = ((object[])swModel.GetComponents(false) ?? new object[0]).Cast<Component2>()
                    .Where(comps => comps.GetModelDoc2() is ModelDoc2 model && model.Extension.ToolboxPartType == 0)
                    .GroupBy(item => new { Path = item.GetPathName(), Config = item.ReferencedConfiguration })
                    .Select(group => group.First()).ToArray()
                    .Count();

                if (count > 0)
                {
                    this.NumberOfComponent = count.ToString();
                }
                else
                {
                    this.NumberOfComponent = "0";
                }
            }
        }
        private void SaveSettingsResults()
        {
            PropertyManagerAddIn.Properties.Settings.Default.Setting_PartQuantity = this.PartQuantity;
            PropertyManagerAddIn.Properties.Settings.Default.Setting_TotalBodyQuantity = this.TotalBodyQuantity;

        }
        public string PartQuantity
        {
            get { return _partQuantity; }
            set
            {
                if (_partQuantity != value)
                {
                    _partQuantity = value;
                    this.OnPropertyChanged("PartQuantity");
                    // Concetanate embeds PartQuantity, so the UI is told it changed as well.
                    this.OnPropertyChanged("Concetanate");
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
                    this.OnPropertyChanged("TotalBodyQuantity");
                }
            }
        }
        public string Concetanate
        {
            // With PartQuantity "QTY" this gives: Value of property: $PRP:"QTY" *
            // PRPWLD:"QUANTITY".
            get { return $"Value of property: $PRP:\"" + PartQuantity + "\" * PRPWLD:\"QUANTITY\""; }
        }
        public string NumberOfComponent
        {
            get { return _numberOfComponent; }
            set
            {
                // There is no equality check, so every set raises the event. For example, value
                // "4" becomes "Number of unique components that properties will be written in: 4".
                _numberOfComponent = $"Number of unique components that properties will be written in: " + value;
                this.OnPropertyChanged("NumberOfComponent");
            }
        }
        public bool WRITE_IN_CUTLIST
        {
            get { return _writeInCutlist; }
            set
            {
                if (_writeInCutlist != value)
                {
                    _writeInCutlist = value;
                    this.OnPropertyChanged("WRITE_IN_CUTLIST");
                }
            }
        }

        //**************************************MAIN CODE THAT WRITES COUNT TO CUTLIST/QUANTITY PROPERTY**************************************************
        #region
        private void WriteProperties()
        {
            try
            {
                // When the active document is not a ModelDoc2, the exception is caught below and
                // shown as "Error: No assembly is opened".
                var model = this.swApp.ActiveDoc as ModelDoc2
                    ?? throw new Exception("No assembly is opened");

                if (model.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                {
                    var swAssy = model as AssemblyDoc;
                    // GetBoMPositionCount throws on any child without a ModelDoc2, so components
                    // are resolved before the walk.
                    swAssy.ResolveAllLightWeightComponents(true);

                    var swConfig = model.ConfigurationManager.ActiveConfiguration as Configuration;
                    swAssComps = swAssy.GetComponents(false) as object[];

                    //The core of the code given by SOLIDWORKS is:
                    // - Run GetBoMPositionCount with these arguments and get back a list of BomPositions with Model, Configuration and quantity
                    // - Perform the WriteQuantity_Reg with these arguments where pair the quantities with the right configuration and model
                    BomPosition[] boMPositions = null;
                    // bom stays null when no child qualifies, and then nothing is written but the
                    // success message is still shown.
                    GetBoMPositionCount(swConfig.GetRootComponent3(true), ref boMPositions);
                    if (boMPositions != null)
                    {
                        WriteQuantity_Reg(boMPositions);
                    }
                }
                else
                {
                    throw new Exception("No assembly is opened");
                }

                System.Windows.MessageBox.Show("Properties have been written in successfully", "For your acknowledgment");
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Error: " + e.Message);
            }
        }
        #endregion

        #region
        //This function calculates the quantity of each component in the model + their respective configuration.
        //Making it makes it possible to write the correct quantity and opening of each component.
        internal static void GetBoMPositionCount(Component2 swParentComp, ref BomPosition[] bom)
        { 
            // GetChildren gives one level only, and deeper levels are reached through the
            // recursive call below.
            object[] ourChilds = (object[])swParentComp.GetChildren();

            if (ourChilds != null)
            {
                foreach (Component2 swComp in ourChilds)
                {
                    // Components excluded from the BOM and suppressed components are skipped
                    // together with all their children, because the recursion sits inside this
                    // check.
                    if (swComp.ExcludeFromBOM == false && (swComp.GetSuppression() != (int)swComponentSuppressionState_e.swComponentSuppressed))
                    {
                        ModelDoc2 model = swComp.GetModelDoc2() as ModelDoc2;

                        if (model == null)
                        {
                            throw new Exception(swComp.GetPathName() + " model is not loaded");
                        }

                        // Read from the component's referenced configuration. With Promote the
                        // component itself gets no entry but its children are visited, and with
                        // any other option besides Show it gets an entry and its children are
                        // visited too.
                        int compDisplInBom = ((Configuration)model.GetConfigurationByName(swComp.ReferencedConfiguration)).ChildComponentDisplayInBOM;
                        if (compDisplInBom != (int)swChildComponentDisplayInBomOption_e.swChildComponentPromote)
                        {
                            // Traced: the first instance of a part in "Default" appends an entry
                            // with quantity 1, and a second instance finds that index and raises
                            // it to 2. The array grows by one slot per new pair.
                            int bomIndex = GetIndexForComp(bom, swComp);
                            if (bomIndex == -1)
                            {
                                if (bom == null)
                                {
                                    bom = new BomPosition[1];
                                }
                                else
                                {
                                    Array.Resize(ref bom, bom.Length + 1);
                                }

                                bomIndex = bom.Length - 1;
                                string strRefConfiguration = swComp.ReferencedConfiguration;

                                bom[bomIndex].model = model;
                                bom[bomIndex].Configuration = strRefConfiguration;
                                bom[bomIndex].quantity = GetCompQuantity(swComp);

                            }
                            else
                            {
                                bom[bomIndex].quantity += GetCompQuantity(swComp);
                            }
                        }

                        // A subassembly shown as a single item in the BOM (Show, value 2) is counted
                        // but not entered.
                        if (compDisplInBom != (int)swChildComponentDisplayInBomOption_e.swChildComponentShow)
                        {
                            GetBoMPositionCount(swComp, ref bom);
                        }
                    }
                }
            }
        }

        internal static int GetIndexForComp(BomPosition[] bom, Component2 comp)
        {
            if (bom != null)
            {
                string strRefConfiguration = comp.ReferencedConfiguration;

                for (int i = 0; i < bom.Length; i++)
                {
                    // Path and configuration are both compared ignoring case, so paths that differ
                    // only in case merge into one entry.
                    if ((string.Equals(bom[i].model.GetPathName(), comp.GetPathName(), StringComparison.OrdinalIgnoreCase)) && (string.Equals(bom[i].Configuration, strRefConfiguration, StringComparison.OrdinalIgnoreCase)))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        // I decided to switched place for wether it should be 1 or REF Qty.
        internal static int GetCompQuantity(Component2 comp)
        {
            string uom = GetVarComp(comp.GetModelDoc2() as ModelDoc2, comp.ReferencedConfiguration, "UNIT_OF_MEASURE");
            // Each qualifying instance adds 1, so a bom quantity equals the number of instances
            // found by the walk.
            return string.IsNullOrEmpty(uom) ? 1 : 1;
        }

        internal static string GetVarComp(ModelDoc2 model, string conf, string prpName)
        {
            CustomPropertyManager cmpPropMgr = model.Extension.get_CustomPropertyManager(conf);
            // The empty configuration name selects the file-level custom properties.
            CustomPropertyManager fileProMgr = model.Extension.get_CustomPropertyManager("");
            string val;
            string valout;

            // The resolved value of the configuration-specific property is used, and the
            // file-level value is used only when that is empty.
            cmpPropMgr.Get3(prpName, false, out val, out valout);
            if (string.IsNullOrEmpty(valout))
            {
                fileProMgr.Get3(prpName, false, out val, out valout);
            }
            return valout;
        }
        #endregion

        //Following function takes the quantity that is calculated with the method above for each unique model + configuration in assmebly.
        //Based on this the quantityis added to the setting we provided via the GUI.
        private void WriteQuantity_Reg(BomPosition[] bom)
        {
            if (bom != null)
            {
                foreach (BomPosition bomPosition in bom)
                {
                    //Actal writing is done here
                    string refConfig = bomPosition.Configuration;

                    // Writing through the referenced configuration's manager puts the quantity on
                    // that configuration, not at file level.
                    var cmpPropMgr = bomPosition.model.Extension.get_CustomPropertyManager(refConfig);

                    // Add3 with ReplaceValue creates the property or overwrites it, and Set2 then
                    // writes the same text, for example "4".
                    cmpPropMgr.Add3(this.PartQuantity, (int)swCustomInfoType_e.swCustomInfoText, bomPosition.quantity.ToString(), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                    cmpPropMgr.Set2(this.PartQuantity, $"{bomPosition.quantity}");


                    // valout receives the resolved value just written, which is parsed below.
                    cmpPropMgr.Get2(this.PartQuantity, out string val, out string valout);

                    // Cut-list equations go only into non-toolbox parts, and only when the
                    // WRITE_IN_CUTLIST option is on.
                    if (WRITE_IN_CUTLIST == true)
                    {
                        if (bomPosition.model.GetType() == (int)swDocumentTypes_e.swDocPART)
                        {
                            if (bomPosition.model.Extension.ToolboxPartType == (int)swToolboxPartType_e.swNotAToolboxComponent)
                            {
                                WriteCutlistBody(bomPosition.model, refConfig);
                            }
                        }
                    }

                    //Evaluate that the REF QTY is same as Val
                    long.TryParse(valout, out long written);
                    double Vall = Math.Abs(bomPosition.quantity - written);
                }
            }
        }

        private void WriteCutlistBody(ModelDoc2 swModelCommon, string refConfig)
        {
            // The part model is reached through the first stored component with the same path and
            // configuration, and nothing happens when none matches.
            ModelDoc2 swModelChild = GetSpecficComp(swModelCommon, refConfig);
            if (swModelChild == null)
            {
                return;
            }

            swModelChild.ShowConfiguration2(refConfig);

            // Every feature in the tree is visited through FirstFeature and GetNextFeature until
            // null.
            for (Feature swFeatl = swModelChild.FirstFeature() as Feature; swFeatl != null; swFeatl = swFeatl.GetNextFeature() as Feature)
            {
                if ((swFeatl.GetTypeName2() == "CutListFolder"))
                {
                    BodyFolder swBodyFolder = (BodyFolder)swFeatl.GetSpecificFeature2();
                    int swType = (int)swBodyFolder.Type;

                    // Only cut-list folders whose type equals WELDMENT_CUTLIST_FOLDER and that
                    // hold at least one body get the property.
                    if ((swBodyFolder != null) && (swType == WELDMENT_CUTLIST_FOLDER) && (swBodyFolder.GetBodyCount() > 0))
                    {
                        CustomPropertyManager swCustPropMan = swFeatl.CustomPropertyManager;
                        // With PartQuantity "QTY" the equation is $PRPWLD:"QUANTITY"*$PRP:"QTY".
                        string CalcQuantity = "$PRPWLD:\"QUANTITY\"*$PRP:\"" + this.PartQuantity + "\"";

                        // Deleting first lets this equation take the place of any existing
                        // property with the same name.
                        swCustPropMan.Delete(this.TotalBodyQuantity);
                        swCustPropMan.Add(this.TotalBodyQuantity, "Equation", CalcQuantity);
                    }
                }
            }
        }

        private ModelDoc2 GetSpecficComp(ModelDoc2 swModelIn, string refConfig)
        {
            foreach (Component2 swComp in this.swAssComps)
            {
                // Unlike GetIndexForComp, path and configuration are compared case-sensitively,
                // and the first match wins.
                if (swModelIn.GetPathName() == swComp.GetPathName() && refConfig == swComp.ReferencedConfiguration)
                {
                    return swComp.GetModelDoc2() as ModelDoc2;
                }
            }
            return null;
        }
    }
}
