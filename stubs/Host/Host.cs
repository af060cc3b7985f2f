// Plain stand-in of the host runtime that loads the drivers and calls them through IProtocol/ProtocolBase.
// The real host can't be had here: these are just the members that src/ uses, enough to let the drivers run.
// The licence stays in force: Licensing.AllowedPI is always false.
using System;
using System.Collections.Generic;
using System.Globalization;
using T.Kernel.Core;
using T.ProtocolAPI.ChannelCfg;
using T.ProtocolAPI.TariParamsCfg;

namespace T.ProtocolAPI
{
    public enum eReturn
    {
        OK,
        Error,
        ValidationError
    }

    public enum eCmdType
    {
        Read,
        Write
    }

    public enum eDrvError
    {
        NoError = 0,
        OutOfRange,
        ConnectionError,
        NotImplemented
    }

    /// <summary>
    /// The driver methods the host calls.
    /// </summary>
    public interface IProtocol
    {
        eReturn InitDrvInstance(DeviceCfg devCfg, TModule tModule);
        void Dispose();
        eReturn InitNode(DrvNode node);
        eReturn InitBlock(DrvBlock block);
        int SortConfig(DrvItem itemMain, DrvItem itemNext);
        bool IsSameBlock(DrvItem item1, DrvItem item2);
        eReturn ParseAddress(string address, DrvItem item);
        eReturn BuildCommand(SessionMsg msg);
        eReturn ParseReply(SessionMsg msg);
        void SetCurrentNode(DrvNode drvNode);
        void SwitchRedundancy(bool shouldBePrimary, DrvNode drvNode);
    }

    public abstract class ProtocolBase
    {
        public virtual eReturn InitDrvInstance(DeviceCfg devCfg, TModule tModule)
        {
            return eReturn.OK;
        }

        public virtual void Dispose()
        {
        }

        public virtual eReturn InitNode(DrvNode node)
        {
            return eReturn.OK;
        }

        public virtual eReturn InitBlock(DrvBlock block)
        {
            return eReturn.OK;
        }

        public virtual int SortConfig(DrvItem itemMain, DrvItem itemNext)
        {
            return 0;
        }

        public virtual bool IsSameBlock(DrvItem item1, DrvItem item2)
        {
            return true;
        }

        public virtual eReturn ParseAddress(string address, DrvItem item)
        {
            return eReturn.OK;
        }

        public virtual eReturn BuildCommand(SessionMsg msg)
        {
            return eReturn.OK;
        }

        public virtual eReturn ParseReply(SessionMsg msg)
        {
            return eReturn.OK;
        }

        public virtual void SetCurrentNode(DrvNode drvNode)
        {
        }

        public virtual void SwitchRedundancy(bool shouldBePrimary, DrvNode drvNode)
        {
        }

        public void TraceError(string text)
        {
            Console.WriteLine(text);
        }
    }

    public class DrvNode
    {
        public string Name { get; set; }
        public DrvStation PrimaryStation { get; set; }
        public DrvStation SecondaryStation { get; set; }
        public DrvStation CurrentStation { get; set; }
    }

    public class DrvBlock
    {
        public List<DrvItem> ListItems { get; set; } = new List<DrvItem>();
        public DrvItem FirstItem { get; set; }
        public eCmdType CmdType { get; set; }
    }

    public class DrvItem
    {
        public string NodeName { get; set; }
        public string Address { get; set; }
        public string TagName { get; set; }
        public int AddressVar { get; set; }
        public int TagQuality { get; set; }
        public DateTimeOffset TagTimeStamp { get; set; }
        public DrvValue ItemValue { get; } = new DrvValue();
        public object TagRef { get; set; }
    }

    public class DrvValue
    {
        public object ObjValue { get; set; }
    }

    public class SessionMsg
    {
        public DrvBlock Block { get; set; }
        public eDrvError Error { get; set; }
        public int ErrorCode { get; set; }
    }
}

namespace T.ProtocolAPI.ChannelCfg
{
    public class DeviceCfg
    {
        public object[] DrvParams { get; set; }
    }
}

namespace T.ProtocolAPI.TariParamsCfg
{
    /// <summary>
    /// A station of a node; StrValue holds its configuration text.
    /// </summary>
    public class DrvStation
    {
        public string StrValue { get; set; }
    }
}

namespace T.Kernel.Core
{
    public enum eTagQuality
    {
        Invalid = 0,
        ValueGood = 192
    }

    public class TModule
    {
        public TObjServer ObjServer { get; } = new TObjServer();
    }

    public class TObjServer
    {
        public TLicensing Licensing { get; } = new TLicensing();
        public T.Kernel.Core.Diagnostics.TDiagnostics Diagnostics { get; } = new T.Kernel.Core.Diagnostics.TDiagnostics();
    }

    public class TLicensing
    {
        public bool AllowedPI
        {
            get
            {
                return false;
            }
        }
    }
}

namespace T.Kernel.Core.Diagnostics
{
    public enum TraceType
    {
        Operation
    }

    public class TDiagnostics
    {
        public void Trace(TraceType type, string text)
        {
            Console.WriteLine(type + ": " + text);
        }
    }

    public class TException : Exception
    {
        public static void Log(Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }
}

namespace T.Kernel.Core.Channels
{
    public static class TObjectAccess
    {
        public static void SetInvalidAddress(string nodeName, string address)
        {
            Console.WriteLine("Invalid address '" + address + "' in node '" + nodeName + "'");
        }
    }
}

namespace T.Library
{
    public static class TConvert
    {
        public static string ToString(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static DateTimeOffset ToDateTimeOffset(DateTime time, DateTimeKind kind)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(time, kind));
        }
    }
}
