/*
 * Relays SOLIDWORKS document events for one part or assembly as two plain .NET events. Destroyed
 * fires when the document is closed. Changed fires when a custom property is added, changed or
 * deleted, or, for an assembly, when an item of type 2 is added or removed. Each native handler is
 * kept in a field so Dispose can detach the very delegates that were attached; Dispose then drops
 * the documents and all subscribers.
 */
using System;
using SwApp = SolidWorks.Interop.sldworks;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// Watches a part or assembly document for destruction and custom-property
    /// changes, so a cached document is not reused after it is gone and changes
    /// can be noticed.
    /// </summary>
    internal sealed class LockedModelWatcher : IDisposable
    {
        SwApp.PartDoc m_Part;
        SwApp.AssemblyDoc m_Assembly;

        SwApp.DPartDocEvents_DestroyNotify2EventHandler m_PartDestroy;
        SwApp.DPartDocEvents_AddCustomPropertyNotifyEventHandler m_PartAddPrp;
        SwApp.DPartDocEvents_ChangeCustomPropertyNotifyEventHandler m_PartChangePrp;
        SwApp.DPartDocEvents_DeleteCustomPropertyNotifyEventHandler m_PartDeletePrp;

        SwApp.DAssemblyDocEvents_DestroyNotify2EventHandler m_AssmDestroy;
        SwApp.DAssemblyDocEvents_AddItemNotifyEventHandler m_AssmAddItem;
        SwApp.DAssemblyDocEvents_DeleteItemNotifyEventHandler m_AssmDeleteItem;
        SwApp.DAssemblyDocEvents_AddCustomPropertyNotifyEventHandler m_AssmAddPrp;
        SwApp.DAssemblyDocEvents_ChangeCustomPropertyNotifyEventHandler m_AssmChangePrp;
        SwApp.DAssemblyDocEvents_DeleteCustomPropertyNotifyEventHandler m_AssmDeletePrp;

        public event Action Destroyed;
        public event Action Changed;

        /// <summary>Suppresses <see cref="Changed"/> notifications while set.</summary>
        public bool Suppress { get; set; }

        /// <summary>Attaches the handlers, kept in the fields, to the part's or the assembly's events.</summary>
        public LockedModelWatcher(SwApp.ModelDoc2 model)
        {
            m_Part = model as SwApp.PartDoc;
            m_Assembly = model as SwApp.AssemblyDoc;
            if (m_Part != null)
            {
                m_Part.DestroyNotify2 += m_PartDestroy = PartDestroy;
                m_Part.AddCustomPropertyNotify += m_PartAddPrp = PartAddPrp;
                m_Part.ChangeCustomPropertyNotify += m_PartChangePrp = PartChangePrp;
                m_Part.DeleteCustomPropertyNotify += m_PartDeletePrp = PartDeletePrp;
            }
            if (m_Assembly != null)
            {
                m_Assembly.DestroyNotify2 += m_AssmDestroy = AssmDestroy;
                m_Assembly.AddItemNotify += m_AssmAddItem = AssmAddItem;
                m_Assembly.DeleteItemNotify += m_AssmDeleteItem = AssmDeleteItem;
                m_Assembly.AddCustomPropertyNotify += m_AssmAddPrp = AssmAddPrp;
                m_Assembly.ChangeCustomPropertyNotify += m_AssmChangePrp = AssmChangePrp;
                m_Assembly.DeleteCustomPropertyNotify += m_AssmDeletePrp = AssmDeletePrp;
            }
        }

        /// <summary>
        /// Suppress blocks only Changed, while Destroyed is always raised; the 0 returned is the
        /// event handler's int result.
        /// </summary>
        private int OnChanged()
        {
            if (!Suppress) { Changed?.Invoke(); }
            return 0;
        }

        public void Dispose()
        {
            // Detaching can fail once the document no longer exists, so errors are swallowed and
            // the cleanup below runs either way.
            try
            {
                if (m_Part != null)
                {
                    m_Part.DestroyNotify2 -= m_PartDestroy;
                    m_Part.AddCustomPropertyNotify -= m_PartAddPrp;
                    m_Part.ChangeCustomPropertyNotify -= m_PartChangePrp;
                    m_Part.DeleteCustomPropertyNotify -= m_PartDeletePrp;
                }
                if (m_Assembly != null)
                {
                    m_Assembly.DestroyNotify2 -= m_AssmDestroy;
                    m_Assembly.AddItemNotify -= m_AssmAddItem;
                    m_Assembly.DeleteItemNotify -= m_AssmDeleteItem;
                    m_Assembly.AddCustomPropertyNotify -= m_AssmAddPrp;
                    m_Assembly.ChangeCustomPropertyNotify -= m_AssmChangePrp;
                    m_Assembly.DeleteCustomPropertyNotify -= m_AssmDeletePrp;
                }
            }
            catch
            {
                // The document is already gone — nothing to detach.
            }
            m_Part = null;
            m_Assembly = null;
            // Clearing both events releases subscribers, and with the documents set to null a
            // repeated Dispose detaches nothing.
            Destroyed = null;
            Changed = null;
        }
        private int PartDestroy(int t) { Destroyed?.Invoke(); return 0; }
        /// <summary>
        /// Handler parameters are not used: every property event maps to Changed, whatever the
        /// name, configuration or value.
        /// </summary>
        private int PartAddPrp(string n, string c, string v, int t) { return OnChanged(); }
        private int PartChangePrp(string n, string c, string o, string v, int t) { return OnChanged(); }
        private int PartDeletePrp(string n, string c, string v, int t) { return OnChanged(); }
        private int AssmDestroy(int t) { Destroyed?.Invoke(); return 0; }
        /// <summary>
        /// Item events raise Changed only when type equals 2; any other type is ignored and returns
        /// 0.
        /// </summary>
        private int AssmAddItem(int type, string name) { return type == 2 ? OnChanged() : 0; }
        private int AssmDeleteItem(int type, string name) { return type == 2 ? OnChanged() : 0; }
        private int AssmAddPrp(string n, string c, string v, int t) { return OnChanged(); }
        private int AssmChangePrp(string n, string c, string o, string v, int t) { return OnChanged(); }
        private int AssmDeletePrp(string n, string c, string v, int t) { return OnChanged(); }
    }
}
