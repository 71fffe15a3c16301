using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad.Base;


using System.Windows.Forms;
using System.Windows.Controls;
using Xarial.XCad.Features;


namespace PropertyManagerAddIn
{ 
    /// <summary>
    /// Holds no members.
    /// </summary>
    internal partial class TableFilterLogic { 
        

     }
}
