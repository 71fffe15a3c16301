/*
 * Checks how PropertiesReaderService.ReadProperties turns open documents into rows. In part mode
 * the active part gives a row per configuration and, on request, per weldment cut-list folder; in
 * assembly mode rows are one per file and configuration with BOM quantities, shaped by
 * OptionsForReading flags. Row values are keyed by property name, with a -CS suffix for
 * configuration properties and -CL for cut-list ones, and the result also lists property names and
 * flags such as HasQuantity and CutListEditable. Each test gets its own host, so opened documents
 * do not carry over.
 */
using System.Linq;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace PropertyManagerAddIn.Tests
{
    public class ReaderTests
    {
        readonly SldWorks m_Sw = new SldWorks();

        [Fact]
        public void ReadsTheActiveConfigurationOfAPart()
        {
            Models.Bracket(m_Sw);

            // Only the active configuration Default gives a row, with Id 1 and no quantity, and
            // HasQuantity is false in part mode.
            var res = Models.Reader(m_Sw).ReadProperties(new OptionsForReading { IsThisPartMode = true });

            var row = Assert.Single(res.Rows);
            Assert.Equal(("/p/bracket.sldprt", "Default", 1, (int?)null), (row.FilePath, row.Configuration, row.Id, row.Quantity));
            Assert.Equal("Steel", row.Values["Material"].Expression);
            // The configuration property Length is keyed Length-CS in the row but listed without
            // the suffix in ConfigurationProperties.
            Assert.Equal("10", row.Values["Length-CS"].Evaluated);
            Assert.Equal(new[] { "Material" }, res.FileProperties);
            Assert.Equal(new[] { "Length" }, res.ConfigurationProperties);
            Assert.False(res.HasQuantity);
        }

        [Fact]
        public void AllConfigurationsGiveARowEach()
        {
            Models.Bracket(m_Sw);

            var res = Models.Reader(m_Sw).ReadProperties(new OptionsForReading { IsThisPartMode = true, IncludeAllConfigs = true });

            // Rows follow configuration order, Default then Long, each carrying its own Length.
            Assert.Equal(new[] { ("Default", "10"), ("Long", "20") }, res.Rows.Select(r => (r.Configuration, r.Values["Length-CS"].Expression)));
        }

        [Fact]
        public void CutListRowsComeFromWeldmentFoldersWithBodies()
        {
            Models.Bracket(m_Sw);

            var res = Models.Reader(m_Sw).ReadProperties(new OptionsForReading { IsThisPartMode = true, IncludeCutList = true });

            // Only Tube<1> gives a row, because Empty<2> has no bodies and Sheet<3> is not a
            // weldment folder; the cut-list row also carries the file property Material.
            var row = Assert.Single(res.Rows);
            Assert.Equal("Tube<1>", row.CutListItem);
            Assert.Equal("100", row.Values["LENGTH-CL"].Expression);
            Assert.Equal("Steel", row.Values["Material"].Expression);
            Assert.True(res.HasCutList && res.CutListEditable);

            // With all configurations, each configuration gets its cut-list row and
            // CutListEditable turns false, so cut-list editing is only offered for a single
            // configuration.
            var all = Models.Reader(m_Sw).ReadProperties(new OptionsForReading { IsThisPartMode = true, IncludeCutList = true, IncludeAllConfigs = true });
            Assert.Equal(new[] { "Default", "Long" }, all.Rows.Select(r => r.Configuration));
            Assert.False(all.CutListEditable);
        }

        [Fact]
        public void EvaluatedValuesAreLinkedAndWholeNumbersLoseTheirDecimals()
        {
            var mgr = Models.Bracket(m_Sw).Extension.get_CustomPropertyManager("");
            mgr.Add("Weight", "\"SW-Mass@bracket.sldprt\"");
            mgr.SetEvaluated("Weight", "12.5");
            mgr.Add("Width", "10.0");

            var row = Models.Reader(m_Sw).ReadProperties(new OptionsForReading { IsThisPartMode = true }).Rows[0];

            // The quoted expression marks Weight as linked, and its evaluated 12.5 comes back with
            // a decimal comma; Width, given no evaluated value, reads as 10 without the trailing
            // .0.
            Assert.Equal(("12,5", true), (row.Values["Weight"].Evaluated, row.Values["Weight"].Linked));
            Assert.Equal(("10", false), (row.Values["Width"].Evaluated, row.Values["Width"].Linked));
        }

        [Fact]
        public void ReadsOneRowPerFileAndConfigurationWithBomQuantities()
        {
            Models.Top(m_Sw);

            // Default options count BOM instances: p2 twice; p10 has three instances but the
            // suppressed one is skipped, leaving one at the top and one inside mid; pin counts 3
            // through the promoting pro. Toolbox bolts, the excluded part and the assemblies give
            // no row.
            var res = Models.Reader(m_Sw).ReadProperties(new OptionsForReading());

            // Natural file order (p2 before p10); ids follow it.
            Assert.Equal(new[] { ("p2", 2, 1), ("p10", 2, 2), ("pin", 3, 3) },
                res.Rows.Select(r => (System.IO.Path.GetFileNameWithoutExtension(r.FilePath), r.Quantity.Value, r.Id)));
            Assert.Equal("1", res.Rows[0].Values["Mass-CS"].Expression);
            Assert.True(res.HasQuantity);
        }

        [Fact]
        public void OptionsAddAssembliesToolboxAndBomExcludedRows()
        {
            Models.Top(m_Sw);

            var res = Models.Reader(m_Sw).ReadProperties(new OptionsForReading { IncludeAssemblies = true, IncludeToolBox = true, IncludeBomExcluded = true });

            var quantities = res.Rows.ToDictionary(r => System.IO.Path.GetFileNameWithoutExtension(r.FilePath), r => r.Quantity);
            // A single-item subassembly counts but not its bolts; a promoting one does not count itself.
            Assert.Equal(new int?[] { 1, 1, 0, 0, 1 }, new[] { "mid", "sub", "bolt", "pro", "ex" }.Select(n => quantities[n]));
            // 8 rows are p2, p10 and pin plus mid, sub, bolt, pro and ex.
            Assert.Equal(8, res.Rows.Count);
        }

        [Fact]
        public void PartsBelowAnExcludedSubassemblyAndUnloadedComponentsGiveNoRow()
        {
            var top = new AssemblyDoc("/b/top.sldasm");
            top.AddConfiguration("Default");
            var sub = Models.Doc(m_Sw, new AssemblyDoc("/b/sub.sldasm"), "Default");
            var inner = Models.Doc(m_Sw, new PartDoc("/b/inner.sldprt"), "Default");
            var s = top.AddComponent(sub.GetPathName(), "Default", sub);
            s.ExcludeFromBOM = true;
            top.AddComponent(inner.GetPathName(), "Default", inner, s);
            top.AddComponent("/b/unloaded.sldprt", "Default", null);
            m_Sw.Open(top);

            // By default the part under the BOM-excluded subassembly gives no row, and the
            // unloaded component, which has no document, gives none either.
            Assert.Empty(Models.Reader(m_Sw).ReadProperties(new OptionsForReading()).Rows);
            var res = Models.Reader(m_Sw).ReadProperties(new OptionsForReading { IncludeBomExcluded = true });
            // Including BOM-excluded components brings inner in with quantity 1, while sub itself
            // stays out because assemblies are not included and the unloaded one still gives
            // nothing.
            Assert.Equal(new[] { ("/b/inner.sldprt", (int?)1) }, res.Rows.Select(r => (r.FilePath, r.Quantity)));
        }

        [Fact]
        public void OnlyMainReadsTheAssemblyItself()
        {
            Models.Top(m_Sw).AddConfiguration("Light");

            // IncludeOnlyMain reads only the top assembly, one row per configuration including the
            // added Light, even without IncludeAllConfigs, and with no quantities.
            var res = Models.Reader(m_Sw).ReadProperties(new OptionsForReading { IncludeOnlyMain = true });

            Assert.Equal(new[] { ("/a/top.sldasm", "Default", (int?)null), ("/a/top.sldasm", "Light", null) },
                res.Rows.Select(r => (r.FilePath, r.Configuration, r.Quantity)));
            Assert.False(res.HasQuantity);
        }
    }
}
