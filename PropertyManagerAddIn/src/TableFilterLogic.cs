/*
 * Declares an empty class whose only constructor does nothing.
 */
using Xarial.XCad.SolidWorks;
using Xarial.XCad.SolidWorks.UI.PropertyPage;
using Xarial.XCad.SolidWorks.Enums;
using Xarial.XCad.Documents;

namespace PropertyManagerAddIn
{
    partial class TableFilterLogic
    {
        public TableFilterLogic()
        {

        }
    }
}
