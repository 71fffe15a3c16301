/*
 * Exercises the editing side of PropertiesReaderService on a freshly opened bracket part: writing,
 * deleting and retyping custom properties addressed by a PropertyTarget, then reading them back
 * with TryReadValue to see whether the model changed or kept its old value. Each edit method
 * returns null on success and an error message otherwise, so the tests assert on that string. The
 * static TryConvertValueForType is tested directly for the per-type conversion rules.
 */
using System;
using SolidWorks.Interop.sldworks;
using Xunit;
using static PropertyManagerAddIn.PropertiesReaderService;

namespace PropertyManagerAddIn.Tests
{
    public class EditTests
    {
        readonly SldWorks m_Sw = new SldWorks();
        readonly PartDoc m_Part;
        readonly PropertiesReaderService m_Reader;

        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts from an unedited part;
        /// PropertyManagerRefusals relies on this when it marks the part as a Toolbox copy.
        /// </summary>
        public EditTests()
        {
            m_Part = Models.Bracket(m_Sw);
            m_Reader = Models.Reader(m_Sw);
        }

        /// <summary>
        /// Every target points at the bracket's path. Scope defaults to the file, configuration to
        /// Default and cut-list item to none, which is why a bare cut-list target hits the 'not a
        /// weldment body' refusal.
        /// </summary>
        PropertyTarget Target(string name, PropertyScope scope = PropertyScope.File, string configuration = "Default", string cutList = null) =>
            new PropertyTarget { FilePath = "/p/bracket.sldprt", Name = name, Scope = scope, Configuration = configuration, CutListItem = cutList };

        [Fact]
        public void WrittenValueIsReadBack()
        {
            Assert.Null(m_Reader.WriteValue(Target("Finish", PropertyScope.Configuration, "Long"), "Painted"));

            // Finish is written only to Long, so reading it from Default still succeeds but yields
            // null: a missing property is a successful read, not a failure.
            Assert.True(m_Reader.TryReadValue(Target("Finish", PropertyScope.Configuration, "Long"), out var value));
            Assert.Equal(("Painted", PropertyScope.Configuration), (value.Expression, value.Scope));
            Assert.True(m_Reader.TryReadValue(Target("Finish", PropertyScope.Configuration, "Default"), out var other));
            Assert.Null(other);
        }

        [Fact]
        public void RefusedValueLeavesTheOldOne()
        {
            // Length in Default is a number holding 10, so the text 'long' is refused and the old
            // value must survive.
            Assert.Equal("SOLIDWORKS refused the value", m_Reader.WriteValue(Target("Length", PropertyScope.Configuration), "long"));

            Assert.True(m_Reader.TryReadValue(Target("Length", PropertyScope.Configuration), out var value));
            Assert.Equal("10", value.Expression);
        }

        [Fact]
        public void DeletedPropertyReadsAsMissing()
        {
            // LENGTH belongs to the Tube<1> cut-list folder; after deletion TryReadValue still
            // returns true but with a null value.
            Assert.Null(m_Reader.DeleteValue(Target("LENGTH", PropertyScope.CutList, cutList: "Tube<1>")));

            Assert.True(m_Reader.TryReadValue(Target("LENGTH", PropertyScope.CutList, cutList: "Tube<1>"), out var value));
            Assert.Null(value);
        }

        [Fact]
        public void LinkedValueKeepsItsType()
        {
            // The quoted expression makes Weight a linked value of the default text type;
            // CheckPropertyType reports LinkedBlocked with no new value, and SetPropertyType
            // declines even with allowNo set.
            var mgr = m_Part.Extension.get_CustomPropertyManager("");
            mgr.Add("Weight", "\"SW-Mass\"");
            mgr.SetEvaluated("Weight", "12");

            var check = m_Reader.CheckPropertyType(Target("Weight"), Models.Number);
            Assert.Equal((TypeChangeKind.LinkedBlocked, null), (check.Kind, check.NewValue));
            Assert.Equal("linked value \"SW-Mass\" - not changed", m_Reader.SetPropertyType(Target("Weight"), Models.Number, allowNo: true));
            Assert.Equal((int?)Models.Text, m_Reader.GetPropertyType(Target("Weight")));
        }

        [Fact]
        public void SetPropertyTypeConvertsOrRefuses()
        {
            var mgr = m_Part.Extension.get_CustomPropertyManager("");
            mgr.Add("Ratio", "1,5");
            mgr.Add("Coating", "maybe");

            // Ratio holds '1,5'; converting it to a number accepts the decimal comma and stores
            // '1.5'.
            Assert.Null(m_Reader.SetPropertyType(Target("Ratio"), Models.Number, allowNo: false));
            Assert.Equal((int?)Models.Number, m_Reader.GetPropertyType(Target("Ratio")));
            Assert.True(m_Reader.TryReadValue(Target("Ratio"), out var ratio));
            Assert.Equal("1.5", ratio.Expression);

            // 'maybe' is refused as Yes/No while allowNo is false and the type stays text; with
            // allowNo true the same call succeeds and the type changes.
            Assert.Equal("'maybe' is not Yes or No", m_Reader.SetPropertyType(Target("Coating"), Models.YesNo, allowNo: false));
            Assert.Equal((int?)Models.Text, m_Reader.GetPropertyType(Target("Coating")));
            Assert.Null(m_Reader.SetPropertyType(Target("Coating"), Models.YesNo, allowNo: true));
            Assert.Equal((int?)Models.YesNo, m_Reader.GetPropertyType(Target("Coating")));

            // allowNo does not rescue a number conversion, so 'Steel' still fails; a property that
            // does not exist fails before any conversion.
            Assert.Equal("'Steel' is not a number - not changed", m_Reader.SetPropertyType(Target("Material"), Models.Number, allowNo: true));
            Assert.Equal("property does not exist", m_Reader.SetPropertyType(Target("Nothing"), Models.Number, allowNo: true));
        }

        [Theory]
        [InlineData("YES", 11, true, "Yes")]
        [InlineData("no", 11, true, "")]
        [InlineData("2026-12-15", 64, true, "2026-12-15")]
        [InlineData("someday", 64, false, "someday")]
        [InlineData("anything", 30, true, "anything")]
        public void ConvertsValuesForTypes(string raw, int type, bool ok, string value)
        {
            // Result and converted text are checked together: YES becomes Yes, no converts to an
            // empty value, a rejected date keeps the raw input, and text accepts anything; the
            // error is null exactly when conversion succeeds.
            Assert.Equal((ok, value), (TryConvertValueForType(raw, type, out var converted, out var error), converted));
            Assert.Equal(ok, error == null);
        }

        [Fact]
        public void PropertyManagerRefusals()
        {
            // A path without a part extension throws instead of returning a message; Assert.Throws
            // needs the thrown type to be exactly Exception.
            Assert.Throws<Exception>(() => m_Reader.WriteValue(new PropertyTarget { FilePath = "/p/bracket.step", Name = "A" }, "1"));
            // other.sldprt is never opened, Short is not a configuration of the bracket, and
            // Empty<2> has no bodies, so each write returns its own message.
            Assert.Equal("file could not be accessed", m_Reader.WriteValue(new PropertyTarget { FilePath = "/p/other.sldprt", Name = "A" }, "1"));
            Assert.Equal("configuration not found", m_Reader.WriteValue(Target("A", PropertyScope.Configuration, "Short"), "1"));
            Assert.Equal("cut-list item 'Empty<2>' not found (rebuild the model and read again)",
                m_Reader.WriteValue(Target("A", PropertyScope.CutList, cutList: "Empty<2>"), "1"));
            Assert.Equal("this row is not a weldment body", m_Reader.WriteValue(Target("A", PropertyScope.CutList), "1"));

            // With the part marked as a copied Toolbox part (2 in swToolboxPartType_e), writes are
            // refused.
            m_Part.Extension.ToolboxPartType = 2;
            Assert.Equal("Toolbox component", m_Reader.WriteValue(Target("A"), "1"));
        }
    }
}
