/*
 * Stand-in for the xCAD add-in framework (the Xarial.XCad namespaces the add-in imports), which is
 * replaced here by the few members the add-in calls: the application (message box through the
 * host, close the host, the host object), the add-in base with its host-facing connect and
 * disconnect, and a command manager that adds one command group per enum, keeps it so that the
 * host side can click its commands, and hands each click's enum value to its CommandClick handlers.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.SolidWorks.UI;
using Xarial.XCad.UI;

namespace Xarial.XCad.Base.Enums
{
    public enum MessageBoxIcon_e
    {
        Info = 0
    }

    public enum MessageBoxButtons_e
    {
        Ok = 0
    }

    public enum MessageBoxResult_e
    {
        Ok = 1
    }
}

namespace Xarial.XCad
{
    public interface IXApplication
    {
        MessageBoxResult_e ShowMessageBox(string msg, MessageBoxIcon_e icon = MessageBoxIcon_e.Info, MessageBoxButtons_e buttons = MessageBoxButtons_e.Ok);
        void Close();
    }
}

namespace Xarial.XCad.UI
{
    public delegate void CommandEnumClickDelegate<TCmdEnum>(TCmdEnum spec) where TCmdEnum : Enum;

    /// <summary>The commands of one enum; the host raises a click with the command's value.</summary>
    public class EnumCommandGroup<TCmdEnum> where TCmdEnum : Enum
    {
        public event CommandEnumClickDelegate<TCmdEnum> CommandClick;

        public void Click(TCmdEnum spec) => CommandClick?.Invoke(spec);
    }
}

namespace Xarial.XCad.SolidWorks.UI
{
    public class SwCommandManager
    {
        readonly Dictionary<Type, object> m_Groups = new Dictionary<Type, object>();

        public EnumCommandGroup<TCmdEnum> AddCommandGroup<TCmdEnum>() where TCmdEnum : Enum
        {
            var group = new EnumCommandGroup<TCmdEnum>();
            m_Groups[typeof(TCmdEnum)] = group;
            return group;
        }

        /// <summary>Host side: the group added for an enum, whose commands the host clicks.</summary>
        public EnumCommandGroup<TCmdEnum> GetCommandGroup<TCmdEnum>() where TCmdEnum : Enum =>
            (EnumCommandGroup<TCmdEnum>)m_Groups[typeof(TCmdEnum)];
    }
}

namespace Xarial.XCad.SolidWorks
{
    public interface ISwApplication : IXApplication
    {
        SldWorks Sw { get; }
    }

    public class SwApplication : ISwApplication
    {
        public SwApplication(SldWorks sw) { Sw = sw; }

        public SldWorks Sw { get; }

        public MessageBoxResult_e ShowMessageBox(string msg, MessageBoxIcon_e icon = MessageBoxIcon_e.Info, MessageBoxButtons_e buttons = MessageBoxButtons_e.Ok) =>
            (MessageBoxResult_e)Sw.SendMsgToUser2(msg, (int)icon, (int)buttons);

        public void Close() => Sw.ExitApp();
    }

    /// <summary>Base of an add-in: the host calls ConnectToSW when it loads it and DisconnectFromSW when it unloads it.</summary>
    public abstract class SwAddInEx
    {
        public ISwApplication Application { get; private set; }
        public SwCommandManager CommandManager { get; private set; }

        public abstract void OnConnect();

        public virtual void OnDisconnect() { }

        public bool ConnectToSW(object ThisSW, int cookie)
        {
            Application = new SwApplication((SldWorks)ThisSW);
            CommandManager = new SwCommandManager();
            OnConnect();
            return true;
        }

        public bool DisconnectFromSW()
        {
            OnDisconnect();
            return true;
        }
    }
}
