/*
 * Checks three pieces of table logic: wildcard search matching, the layout and timing of the read
 * profiler's report, and which table rows a property target applies to.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PropertyManagerAddIn.Tests
{
    public class TableLogicTests
    {
        /// <summary>
        /// An empty search matches even null. A plain term matches anywhere in the value and
        /// ignores case. A pattern with * must match the whole value, so "Bolts" fails "b*t". ?
        /// stands for one character, and ~ makes the next * or ? literal.
        /// </summary>
        [Theory]
        [InlineData("", null, true)]
        [InlineData("OLT", "Bolt M8", true)]
        [InlineData("b*t", "Bolt", true)]
        [InlineData("b*t", "Bolts", false)]
        [InlineData("M?", "M8", true)]
        [InlineData("~*", "a*b", true)]
        [InlineData("a~?*", "a?b", true)]
        public void FilterSearchMatches(string search, string value, bool matches)
        {
            Assert.Equal(matches, new FilterSearch(search).Matches(value));
        }

        [Fact]
        public void ProfilerReportsFactsStepsAndTotal()
        {
            var p = new ReadProfiler();
            p.Fact("model", "top.sldasm");
            for (int i = 0; i < 2; i++)
                using (p.Measure("Get6")) Thread.Sleep(5);

            // The report is expected to list the facts first, then a header row, one row per step,
            // and a wall-clock total.
            var lines = p.Report().Split('\n');

            Assert.Equal("model: top.sldasm", lines[0].TrimEnd());
            Assert.StartsWith("step", lines[1]);
            // The report formats its milliseconds in the current culture.
            var separator = Regex.Escape(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            // A step row holds the name, the milliseconds with one decimal, the call count of 2,
            // and then one more number.
            Assert.Matches(@"^Get6\s+\d+" + separator + @"\d\s+2\s+\d+", lines[2]);
            Assert.StartsWith("TOTAL (wall)", lines[3]);
            // Two measured 5 ms sleeps should add up to at least 10 ms.
            Assert.True(p.Milliseconds("Get6") >= 10);
        }

        [Fact]
        public void PropertyTargetAppliesToItsRows()
        {
            var cfg = new PropertyTarget { FilePath = @"c:\p\a.prt", Scope = PropertyScope.Configuration, Configuration = "Default", Name = "Weight" };
            var cut = new PropertyTarget { FilePath = @"c:\p\a.prt", Scope = PropertyScope.CutList, Configuration = "Default", CutListItem = "Tube<1>", Name = "L" };
            var file = new PropertyTarget { FilePath = @"c:\p\a.prt", Scope = PropertyScope.File, Name = "Material" };
            // The row's path differs from the targets' paths only in case, so paths must match
            // without regard to case.
            var row = new TableRowInfo { FilePath = @"C:\P\A.PRT", Configuration = "Default" };

            Assert.True(cfg.AppliesTo(row) && file.AppliesTo(row));
            Assert.False(cut.AppliesTo(row));
            // CloneForBody gives the row a cut-list item, which a cut-list target needs before it
            // applies.
            Assert.True(cut.AppliesTo(row.CloneForBody("Tube<1>")));
            // Configuration names are compared with case, so "default" does not match "Default".
            Assert.False(cfg.AppliesTo(new TableRowInfo { FilePath = row.FilePath, Configuration = "default" }));
            // A file-scope target ignores the configuration but still requires the same file.
            Assert.False(file.AppliesTo(new TableRowInfo { FilePath = @"c:\p\b.prt" }));
        }
    }
}
