/*
 * Implements the PI driver in a simpler form that keeps one session per node in the static
 * ServerDictionary, alongside that node's AF path prefix. InitNode connects from the node's
 * current station only when no session is stored yet. BuildCommand then sends each message
 * straight to the stored PISystem or PIServer, resolving every address anew and failing the whole
 * block on the first address that does not resolve. SwitchRedundancy changes the station and
 * removes the stored session, so a later InitNode reconnects. Because the dictionary is static,
 * every driver instance in the process shares it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using T.Kernel.Core;
using T.Kernel.Core.Diagnostics;
using T.Library;
using T.ProtocolAPI;
using T.ProtocolAPI.ChannelCfg;
using T.ProtocolAPI.TariParamsCfg;


using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;

namespace T.ProtocolDriver
{
    //static class to easily handle server connections. One static class per driver, not for multiple instances
    public static class ServerDictionary
    {
        /// <summary>
        /// Both maps use the same node-name keys, compared with case, and entries are always added
        /// and removed together.
        /// </summary>
        private static Dictionary<string, object> PIServerDictionary;
        private static Dictionary<string, string> NodeAddressDictionary;

        /// <summary>
        /// Creates each map only once, so calling it from every InitNode keeps entries of nodes
        /// already set up; TryGetValue, Add and Remove need it to have run.
        /// </summary>
        public static void Initialize()
        {
            if (PIServerDictionary == null)
            {
                PIServerDictionary = new Dictionary<string, object>();
            }
            if (NodeAddressDictionary == null)
            {
                NodeAddressDictionary = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Returns true only when the node is in both maps; callers in this file test server for
        /// null rather than the return value.
        /// </summary>
        public static bool TryGetValue(string node, out object server, out string nodeAddress)
        {
            server = null;
            nodeAddress = "";
            if (!PIServerDictionary.TryGetValue(node, out server))
            {
                return false;
            }
            return NodeAddressDictionary.TryGetValue(node, out nodeAddress);
        }

        /// <summary>
        /// Dictionary.Add throws for a node already present, so InitNode adds only after
        /// TryGetValue found no server.
        /// </summary>
        public static void Add(string node, object server, string nodeAddress)
        {
            PIServerDictionary.Add(node, server);
            NodeAddressDictionary.Add(node, nodeAddress);
        }

        /// <summary>
        /// Removing a node that is absent changes neither map.
        /// </summary>
        public static void Remove(string node)
        {
            PIServerDictionary.Remove(node);
            NodeAddressDictionary.Remove(node);
        }

    }



    /// <summary>
    /// Sessions live in ServerDictionary rather than in the instance, and Dispose leaves them
    /// stored and open.
    /// </summary>
    public class PI_V0 : ProtocolBase, IProtocol
    {
        /// <summary>
        /// Guards SwitchRedundancy; set there and cleared by SetCurrentNode or on an early return.
        /// </summary>
        bool isSwitching = false;

        internal TModule tModule;

        public PI_V0()
        {
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Checks only the PI license; driver parameters are not read.
        /// </summary>
        public override eReturn InitDrvInstance(DeviceCfg devCfg, TModule tModule)
        {
            this.tModule = tModule;
            Thread.Sleep(1);
            if (!this.tModule.ObjServer.Licensing.AllowedPI)
            {
                return eReturn.Error;
            }
            return eReturn.OK;
        }

        /// <summary>
        /// Parses the current station's configuration for the server type, and reuses a stored
        /// session for the node when one exists. Otherwise it connects and stores the session with
        /// its AF path prefix. A failed connect or any exception returns Error and stores nothing.
        /// </summary>
        public override eReturn InitNode(DrvNode node)
        {
            try
            {
                ServerDictionary.Initialize();
                string config = node.CurrentStation.StrValue;
                string serverIP;
                string serverName;
                string afDatabase;
                int port;
                int serverType;

                PI_Util.ParseConfiguration(config, out serverIP, out port, out serverType, out serverName, out afDatabase);

                object server = null;
                string nodeAddress = null;

                // The return value is ignored; a null server means there is no usable entry.
                ServerDictionary.TryGetValue(node.Name, out server, out nodeAddress);

                if (server == null)
                {
                    if (serverType == 0)
                    {
                        server = PI_Util.ConnectWithPISystem(config);
                    }
                    else
                    {
                        server = PI_Util.ConnectWithPIServer(config);
                    }

                    if (server == null)
                    {
                        return eReturn.Error;
                    }

                    string serverNameAndDatabase = PI_Util.GetServerNameAndDatabase(config, server);
                    ServerDictionary.Add(node.Name, server, serverNameAndDatabase);

                }




            }
            catch (Exception e)
            {
                TException.Log(e);
                return eReturn.Error;
            }

            return eReturn.OK;
        }

        /// <summary>
        /// Nothing to prepare, because addresses are resolved on every message.
        /// </summary>
        public override eReturn InitBlock(DrvBlock block)
        {
            return eReturn.OK;
        }

        public override int SortConfig(DrvItem itemMain, DrvItem itemNext)
        {
            return string.Compare(itemMain.Address, itemNext.Address, true);
        }

        /// <summary>
        /// Every item of a node goes into one block.
        /// </summary>
        public override bool IsSameBlock(DrvItem item1, DrvItem item2)
        {
            return true;
        }

        /// <summary>
        /// An empty address falls back to the tag name, so a tag can be configured without an
        /// explicit address.
        /// </summary>
        public override eReturn ParseAddress(string address, DrvItem item)
        {
            // PI Address is the tag name
            if (address.Length <= 0)
            {
                item.Address = item.TagName;
            }

            return eReturn.OK;
        }

        /// <summary>
        /// Reconnects the AF system if needed, then reads or writes the attributes found at
        /// nodeAddress plus item address. A read stops at the first address with no attribute,
        /// traces it and fails the block; otherwise all values come from one bulk GetValue. Writes
        /// set each attribute without a timestamp, and other command types return NotImplemented.
        /// </summary>
        private eReturn SendCommandToPISystem(object server, string nodeAddress, SessionMsg msg)
        {
            try
            {
                PISystem system = server as PISystem;
                if (!system.ConnectionInfo.IsConnected)
                {
                    system.Connect();
                }

                // Checked again after Connect, so a reconnect that does not succeed reports
                // ConnectionError.
                if (!system.ConnectionInfo.IsConnected)
                {
                    msg.Error = eDrvError.ConnectionError;
                    return eReturn.Error;
                }

                if (msg.Block.CmdType == eCmdType.Read)
                {
                    AFAttributeList list = new AFAttributeList();
                    foreach (DrvItem item in msg.Block.ListItems)
                    {
                        AFAttribute attrib = AFObject.FindObject(nodeAddress + item.Address) as AFAttribute;
                        if (attrib == null)
                        {
                            msg.Error = eDrvError.OutOfRange;
                            string txt = "Read failed: " + nodeAddress;

                            if (item != null && item.Address != null)
                            {
                                txt += "  Address:" + item.Address;
                            }

                            tModule.ObjServer.Diagnostics.Trace(TraceType.Operation, txt);
                            return eReturn.Error;
                        }
                        list.Add(attrib);
                    }

                    AFValues values = list.GetValue();
                    int index = 0;
                    // Every item was added to the list in order, so result position index belongs
                    // to the item at the same position.
                    foreach (DrvItem item in msg.Block.ListItems)
                    {
                        AFValue value = values[index];
                        index++;
                        item.ItemValue.ObjValue = PI_Util.ConvertFromArray(value.Value);
                        item.TagQuality = value.IsGood ? (int)eTagQuality.ValueGood : (int)eTagQuality.Invalid;
                        item.TagTimeStamp = TConvert.ToDateTimeOffset(value.Timestamp.UtcTime, DateTimeKind.Utc);
                    }

                    return eReturn.OK;
                }
                else if (msg.Block.CmdType == eCmdType.Write)
                {
                    foreach (DrvItem item in msg.Block.ListItems)
                    {
                        AFAttribute attrib = AFObject.FindObject(nodeAddress + item.Address) as AFAttribute;
                        attrib.SetValue(new AFValue(item.ItemValue.ObjValue));
                    }
                    return eReturn.OK;
                }


                msg.Error = eDrvError.NotImplemented;
                return eReturn.Error;

            }
            catch (TException e)
            {
                // Only TException is handled here; other exceptions reach BuildCommand's catch,
                // which also logs them and sets OutOfRange.
                TException.Log(e);
                msg.Error = eDrvError.OutOfRange;
            }

            return eReturn.Error;
        }

        /// <summary>
        /// Fetches the node's stored session and dispatches by its type: AF systems go to
        /// SendCommandToPISystem, and data servers are handled inline. A missing session, or one of
        /// any other type, is a ConnectionError.
        /// </summary>
        public override eReturn BuildCommand(SessionMsg msg)
        {
            try
            {
                object server = null;
                string nodeAddress = "";

                ServerDictionary.TryGetValue(msg.Block.FirstItem.NodeName, out server, out nodeAddress);

                if (server == null)
                {
                    msg.Error = eDrvError.ConnectionError;
                    return eReturn.Error;
                }

                if (server is PISystem)
                {
                    return SendCommandToPISystem(server, nodeAddress, msg);
                }
                else if (!(server is PIServer))
                {
                    msg.Error = eDrvError.ConnectionError;
                    return eReturn.Error;
                }

                PIServer piServer = server as PIServer;
                if (msg.Block.CmdType == eCmdType.Read)
                {
                    PIPointList list = new PIPointList();
                    foreach (DrvItem item in msg.Block.ListItems)
                    {
                        // Points are looked up again for every message, with no cache.
                        PIPoint point = PIPoint.FindPIPoint(piServer, item.Address);
                        if (point == null)
                        {
                            msg.Error = eDrvError.OutOfRange;
                            tModule.ObjServer.Diagnostics.Trace(TraceType.Operation, "PI invalid address: " + item.Address);
                            return eReturn.Error;
                        }
                        list.Add(point);
                    }

                    AFListResults<PIPoint, AFValue> values = list.CurrentValue();

                    IList<AFValue> results = values.Results;
                    // Any error in the bulk read fails the whole block, and ErrorCode holds the
                    // number of errors.
                    if (values.HasErrors)
                    {
                        msg.Error = eDrvError.OutOfRange;
                        msg.ErrorCode = values.Errors.Count;
                        return eReturn.Error;
                    }

                    // Every item was added in order, so result position index matches the item at
                    // that position.
                    int index = 0;
                    foreach (DrvItem item in msg.Block.ListItems)
                    {
                        AFValue value = results[index];
                        index++;
                        item.ItemValue.ObjValue = PI_Util.ConvertFromArray(value.Value);
                        item.TagQuality = value.IsGood ? (int)eTagQuality.ValueGood : (int)eTagQuality.Invalid;
                        item.TagTimeStamp = TConvert.ToDateTimeOffset(value.Timestamp.UtcTime, DateTimeKind.Utc);
                    }



                    return eReturn.OK;
                }
                else if (msg.Block.CmdType == eCmdType.Write)
                {
                    // Each point is written with Insert and no explicit timestamp; a point that is
                    // not found throws, and the outer catch turns that into OutOfRange.
                    foreach (DrvItem item in msg.Block.ListItems)
                    {
                        PIPoint point = PIPoint.FindPIPoint(piServer, item.Address);
                        point.UpdateValue(new AFValue(item.ItemValue.ObjValue), AFUpdateOption.Insert);
                    }
                    return eReturn.OK;
                }
                else
                {
                    msg.Error = eDrvError.NotImplemented;
                    return eReturn.Error;
                }
            }
            catch (Exception e)
            {
                TException.Log(e);
                msg.Error = eDrvError.OutOfRange;
            }
            return eReturn.Error;
        }

        /// <summary>
        /// All work happens in BuildCommand, so nothing is left to parse.
        /// </summary>
        public override eReturn ParseReply(SessionMsg msg)
        {
            return eReturn.OK;
        }

        /// <summary>
        /// Ends the switch started in SwitchRedundancy; no connection is touched here.
        /// </summary>
        public override void SetCurrentNode(DrvNode drvNode)
        {
            this.isSwitching = false;
        }

        /// <summary>
        /// Moves CurrentStation to the requested station, comparing station objects by reference.
        /// E.g. current secondary with shouldBePrimary true moves to primary, while current primary
        /// with shouldBePrimary true returns with nothing changed. Exceptions are logged and not
        /// passed on.
        /// </summary>
        public override void SwitchRedundancy(bool shouldBePrimary, DrvNode drvNode)
        {
            try
            {
                // Guards against re-entry while a switch is running. SetCurrentNode clears the
                // flag when the switch is done.
                if (isSwitching)
                {
                    return;
                }

                if (drvNode.PrimaryStation.StrValue.Equals(drvNode.SecondaryStation.StrValue))
                {
                    //there is no switching. Same station
                    return;
                }

                isSwitching = true;

                if (drvNode.CurrentStation == drvNode.PrimaryStation)
                {
                    if (shouldBePrimary) //no switching is needed
                    {
                        // Cleared here because SetCurrentNode is not reached on this path.
                        isSwitching = false;
                        return;
                    }

                    drvNode.CurrentStation = drvNode.SecondaryStation;
                }
                else if (drvNode.CurrentStation == drvNode.SecondaryStation)
                {
                    if (!shouldBePrimary) //no switching is needed
                    {
                        isSwitching = false;
                        return;
                    }
                    drvNode.CurrentStation = drvNode.PrimaryStation;
                }
                else
                {
                    // A current station that is neither of the two is replaced by the requested
                    // one.
                    drvNode.CurrentStation = shouldBePrimary ? drvNode.PrimaryStation : drvNode.SecondaryStation;
                }

                // The cached connection is dropped only once the station has changed, so the next
                // InitNode builds a connection from the new station.
                ServerDictionary.Remove(drvNode.Name);
                SetCurrentNode(drvNode);
            }
            catch (Exception e)
            {
                TException.Log(e);
            }
        }
    }
}
