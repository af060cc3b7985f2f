/*
 * Reads and writes PI data for a driver in which each node maps, by lower-cased node name, to one
 * ConnectionInfo. That ConnectionInfo holds a session to either a PI data server (PIServer) or an
 * AF system (PISystem). InitNode creates the session and tries to connect it, and InitBlock
 * reconnects and fills the connection's cache of resolved points and attributes. BuildCommand does
 * the actual read or write for each message, and ParseReply only repeats whether that read skipped
 * addresses. A redundancy switch replaces a node's ConnectionInfo with one built from the other
 * station, and the next BuildCommand connects it on demand.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using T.Kernel.Core;
using T.Kernel.Core.Channels;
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
    public class PI : ProtocolBase, IProtocol
    {
        /// <summary>
        /// Keyed by node name in lower case; InitBlock, BuildCommand and SetCurrentNode lower the
        /// name the same way, so lookups ignore case.
        /// </summary>
        Dictionary<string, ConnectionInfo> Servers = new Dictionary<string, ConnectionInfo>();

        TModule module;
        /// <summary>
        /// Set by SwitchRedundancy while a station change is running and cleared in
        /// SetCurrentNode's finally block, so a request arriving before then is ignored.
        /// </summary>
        bool isSwitching = false;
        /// <summary>
        /// Cleared at the start of each BuildCommand and set when a read skipped unresolved
        /// addresses; ParseReply reads it afterward, so it reflects only the most recent
        /// BuildCommand.
        /// </summary>
        bool hasSomeReadErrors = false;
        /// <summary>
        /// When true, writes to an AF system go to the PI point behind the attribute instead of to
        /// the attribute itself.
        /// </summary>
        bool writeAlwaysToPiPoints = false;


        public PI()
        {
        }

        /// <summary>
        /// Fails when the PI license is missing. A first driver parameter that is empty or equals
        /// "default" in any letter case leaves writeAlwaysToPiPoints off; e.g. "DEFAULT" keeps it
        /// off, while any other text turns it on.
        /// </summary>
        public override eReturn InitDrvInstance(DeviceCfg devCfg, TModule tModule)
        {
            this.module = tModule;
            Thread.Sleep(1);
            if (!module.ObjServer.Licensing.AllowedPI)
            {
                this.TraceError("Error: Driver PI license not found");
                return eReturn.Error;
            }

            string value = "";
            if (devCfg.DrvParams != null && devCfg.DrvParams.Length != 0)
            {
                value = TConvert.ToString(devCfg.DrvParams[0]);
            }
            if (!string.IsNullOrEmpty(value) && string.Compare(value, "default", true) != 0)
            {
                writeAlwaysToPiPoints = true;
            }

            return eReturn.OK;
        }

        /// <summary>
        /// Closes every node's session and empties the map.
        /// </summary>
        public override void Dispose()
        {
            foreach (ConnectionInfo c in Servers.Values)
            {
                c.Disconnect();
            }

            Servers.Clear();
        }

        /// <summary>
        /// Builds the session from the primary station's configuration string. The node is
        /// registered whatever Connect returns, because InitBlock and BuildCommand try the
        /// connection again later.
        /// </summary>
        public override eReturn InitNode(DrvNode node)
        {
            ConnectionInfo info = new ConnectionInfo(node.PrimaryStation.StrValue);
            info.Connect();

            Servers.Add(node.Name.ToLower(), info);
            return eReturn.OK;
        }

        /// <summary>
        /// Rejects a block with no items, then connects if needed and resolves every address once
        /// through FindObject, so the cache is filled before the first read. Addresses that do not
        /// resolve are not an error here; BuildCommand marks them later.
        /// </summary>
        public override eReturn InitBlock(DrvBlock block)
        {
            if (block.ListItems.Count == 0)
            {
                this.TraceError("Error: Empty block in node '" + block.FirstItem.NodeName + "'");
                return eReturn.Error;
            }

            ConnectionInfo info = Servers[block.FirstItem.NodeName.ToLower()];

            info.Connect();
            if (!info.IsConnected())
            {
                this.TraceError("Error: Could not connect with server '" + block.FirstItem.NodeName + "'");
                return eReturn.Error;
            }

            for (int i = 0; i < block.ListItems.Count; i++)
            {
                info.FindObject(block.ListItems[i].Address);
            }

            return eReturn.OK;
        }

        /// <summary>
        /// Orders items by address, ignoring case.
        /// </summary>
        public override int SortConfig(DrvItem itemMain, DrvItem itemNext)
        {
            return string.Compare(itemMain.Address, itemNext.Address, true);
        }

        /// <summary>
        /// Every item of a node lands in one block, so one BuildCommand fetches all of a node's
        /// addresses in a single bulk call.
        /// </summary>
        public override bool IsSameBlock(DrvItem item1, DrvItem item2)
        {
            return true;
        }

        public override eReturn ParseAddress(string address, DrvItem item)
        {
            // PI Address is the tag name
            return eReturn.OK;
        }


        /// <summary>
        /// A write pushes each item in turn and stops at the first failure. A read resolves every
        /// address, fetches all resolved values in one bulk call, and copies value, quality and UTC
        /// timestamp back to the items. When some read addresses did not resolve, the rest are
        /// still filled and ValidationError is returned.
        /// </summary>
        public override eReturn BuildCommand(SessionMsg msg)
        {
            // Reset first so that a null or write message leaves no flag from an earlier read for
            // ParseReply to report.
            this.hasSomeReadErrors = false;

            if (msg == null)
            {
                return eReturn.Error;
            }

            ConnectionInfo info = Servers[msg.Block.FirstItem.NodeName.ToLower()];

            msg.Error = 0;

            // Reconnects on demand; this is how a ConnectionInfo newly swapped in by
            // SetCurrentNode gets its session.
            if (!info.IsConnected())
            {
                if (info.Connect() != eReturn.OK)
                {
                    this.TraceError("Connection error with server '" + msg.Block.FirstItem.NodeName);
                    return eReturn.Error;
                }
            }

            if (msg.Block.CmdType == eCmdType.Write)
            {
                foreach (DrvItem item in msg.Block.ListItems)
                {
                    // The first item whose write fails marks its address invalid and aborts the
                    // block, while items before it stay written.
                    if (info.UpdateValueWithTimestamp(item, this.writeAlwaysToPiPoints) != eReturn.OK)
                    {
                        TObjectAccess.SetInvalidAddress(item.NodeName, item.Address);

                        this.TraceError("Invalid write address: '" + item.Address + "' in node '" + msg.Block.FirstItem.NodeName + "'");
                        msg.Error = eDrvError.OutOfRange;
                        msg.ErrorCode = -12;
                        return eReturn.Error;
                    }
                }
                return eReturn.OK;
            }

            // Both lists are created, but only the one matching the server kind is filled and
            // queried.
            PIPointList piList = new PIPointList();
            AFAttributeList list = new AFAttributeList();
            int error = 0;

            for (int i = 0; i < msg.Block.ListItems.Count; i++)
            {
                object osData = info.FindObject(msg.Block.ListItems[i].Address);
                // An address counts as resolved only when FindObject returns the kind that fits
                // the server: a PIPoint on a data server, an AFAttribute on an AF system. Anything
                // else, null included, is marked invalid.
                if (info.IsPIServer() ? !(osData is PIPoint) : !(osData is AFAttribute))
                {
                    TObjectAccess.SetInvalidAddress(msg.Block.ListItems[i].NodeName, msg.Block.ListItems[i].Address);
                    // AddressVar serves as a per-item flag, -1 for skipped and 1 for included, so
                    // the second loop knows which items have an entry in the bulk result.
                    msg.Block.ListItems[i].AddressVar = -1;
                    error++;
                    continue;
                }

                msg.Block.ListItems[i].AddressVar = 1;
                if (info.IsPIServer())
                {
                    piList.Add(osData as PIPoint);
                }
                else
                {
                    list.Add(osData as AFAttribute);
                }
            }


            AFListResults<PIPoint, AFValue> values = null;
            AFValues attributeValues = null;

            if (info.IsPIServer())
            {
                values = piList.CurrentValue();
            }
            else
            {
                attributeValues = list.GetValue();
            }

            // On a data server, any per-point error in the bulk read fails the whole message, and
            // ErrorCode holds the number of errors.
            if (info.IsPIServer() && values.HasErrors)
            {
                msg.Error = eDrvError.OutOfRange;
                msg.ErrorCode = values.Errors.Count;
                return eReturn.Error;
            }

            // index moves only over resolved items, so result positions line up with the order of
            // adding. E.g. with items A, B and C where B did not resolve, A takes result 0, B is
            // skipped and C takes result 1.
            int index = 0;

            for (int i = 0; i < msg.Block.ListItems.Count; i++)
            {
                DrvItem item = msg.Block.ListItems[i];
                if (item.AddressVar < 0)
                {
                    // An unresolved item gets quality 0 and keeps its previous value.
                    item.TagQuality = 0;
                    continue;
                }

                AFValue value;
                if (info.IsPIServer())
                {
                    value = values[index];
                }
                else
                {
                    value = attributeValues[index];
                }

                index++;

                // A value that is not good is still stored with its timestamp; only the quality
                // marks it Invalid.
                item.ItemValue.ObjValue = PI_Util.ConvertFromArray(value.Value);
                item.TagQuality = value.IsGood ? (int)eTagQuality.ValueGood : (int)eTagQuality.Invalid;
                item.TagTimeStamp = TConvert.ToDateTimeOffset(value.Timestamp.UtcTime, DateTimeKind.Utc);
            }

            // Any skipped item makes the read return ValidationError, even though the resolved
            // items were filled.
            if (error > 0)
            {
                hasSomeReadErrors = true;
            }

            if (hasSomeReadErrors)
            {
                return eReturn.ValidationError;
            }

            return eReturn.OK;

        }

        /// <summary>
        /// All work is done in BuildCommand, so this only repeats that read's outcome; writes
        /// always report OK here.
        /// </summary>
        public override eReturn ParseReply(SessionMsg msg)
        {
            if (msg.Block.CmdType != eCmdType.Write)
            {
                if (hasSomeReadErrors)
                {
                    return eReturn.ValidationError;
                }
            }
            return eReturn.OK;
        }

        /// <summary>
        /// The new ConnectionInfo starts unconnected with an empty cache, so objects resolved on
        /// the old station are not reused. isSwitching is cleared in finally even when the lookup
        /// throws, so a failed switch does not block later ones.
        /// </summary>
        public override void SetCurrentNode(DrvNode drvNode)
        {
            try
            {
                // Disconnects the old session. Connect is lazy, so the next BuildCommand
                // reconnects using the configuration of the node's current station.
                Servers[drvNode.Name.ToLower()].Disconnect();
                Servers[drvNode.Name.ToLower()] = new ConnectionInfo(drvNode.CurrentStation.StrValue);
            }
            catch (Exception e)
            {
                TException.Log(e);
            }
            finally
            {
                this.isSwitching = false;
            }
        }

        /// <summary>
        /// Picks the station to use and hands off to SetCurrentNode, which clears isSwitching.
        /// Calls made while a switch is pending, or for nodes whose two stations have equal
        /// configuration strings, do nothing. E.g. current primary with shouldBePrimary false moves
        /// to secondary, while current secondary with shouldBePrimary false returns at once.
        /// </summary>
        public override void SwitchRedundancy(bool shouldBePrimary, DrvNode drvNode)
        {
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
                    // Cleared here because SetCurrentNode, which would otherwise reset it, is not
                    // reached on this path.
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
                // When CurrentStation matches neither station object by reference, it is set
                // straight to the requested one.
                drvNode.CurrentStation = shouldBePrimary ? drvNode.PrimaryStation : drvNode.SecondaryStation;
            }

            this.SetCurrentNode(drvNode);
        }


        private class AuxClass
        {
            public AuxClass()
            {
            }
        }

        /// <summary>
        /// Wraps one session to either an AF system or a PI data server, chosen by the server type
        /// parsed from the configuration string, together with a cache from address to resolved
        /// object. The cache is cleared on every new connection and on disconnect, because resolved
        /// objects belong to that session.
        /// </summary>
        private class ConnectionInfo
        {
            /// <summary>
            /// Only successful PIPoint or AFAttribute lookups are stored; misses are looked up
            /// again on every call.
            /// </summary>
            public Dictionary<string, object> ObjectList = new Dictionary<string, object>();
            private object _server;
            /// <summary>
            /// Stays -1 until the configuration is parsed; 0 selects a PISystem connection and any
            /// other value a PIServer one.
            /// </summary>
            private int serverType = -1;
            /// <summary>
            /// Prefix placed in front of an address to form the AF path searched by FindObject;
            /// recomputed on each successful Connect.
            /// </summary>
            private string serverNameAndDatabase;
            private string configuration;
            private string serverIP;
            private string serverName;
            private string afDatabase;
            private int port;

            public int CountErrors;

            /// <summary>
            /// Only parses the configuration; no connection is made until Connect.
            /// </summary>
            public ConnectionInfo(string configuration)
            {
                this.configuration = configuration;

                PI_Util.ParseConfiguration(configuration, out serverIP, out port, out serverType, out serverName, out afDatabase);
            }

            /// <summary>
            /// Judged from the live session object, so it returns false before the first successful
            /// Connect.
            /// </summary>
            public bool IsPIServer()
            {
                return _server is PIServer;
            }

            private PIServer piServer
            {
                get
                {
                    return _server as PIServer;
                }
            }

            private PISystem piSystem
            {
                get
                {
                    return _server as PISystem;
                }
            }

            /// <summary>
            /// Does nothing when already connected. Otherwise it opens a new session of the kind
            /// given by serverType, and on success clears the cache and recomputes the path prefix.
            /// Only TException is caught; other exceptions reach the caller.
            /// </summary>
            public eReturn Connect()
            {
                try
                {
                    if (IsConnected())
                    {
                        return eReturn.OK;
                    }
                    _server = null;

                    if (serverType == 0)
                    {
                        _server = PI_Util.ConnectWithPISystem(configuration);
                    }
                    else
                    {
                        _server = PI_Util.ConnectWithPIServer(configuration);
                    }

                    if (_server == null)
                    {
                        return eReturn.Error;
                    }
                    ObjectList.Clear();
                    serverNameAndDatabase = PI_Util.GetServerNameAndDatabase(configuration, _server);

                    return eReturn.OK;
                }
                catch (TException e)
                {
                    TException.Log(e);
                    return eReturn.Error;
                }
            }

            /// <summary>
            /// Empties the cache even when there is no session to close.
            /// </summary>
            public void Disconnect()
            {
                try
                {
                    ObjectList.Clear();

                    if (_server == null)
                    {
                        return;
                    }

                    if (!IsConnected())
                    {
                        return;
                    }

                    if (serverType == 0)
                    {
                        (_server as PISystem).Disconnect();
                    }
                    else
                    {
                        (_server as PIServer).Disconnect();
                    }
                }
                catch (TException e)
                {
                    TException.Log(e);
                }
            }

            /// <summary>
            /// Reads the SDK connection state of the session; any exception counts as not
            /// connected.
            /// </summary>
            public bool IsConnected()
            {
                try
                {
                    if (_server == null)
                    {
                        return false;
                    }

                    if (serverType == 0)
                    {
                        return (_server as PISystem).ConnectionInfo.IsConnected;
                    }
                    else
                    {
                        return (_server as PIServer).ConnectionInfo.IsConnected;
                    }
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Checks the cache first, then, on a data server, tries the name as a PI point, and
            /// otherwise asks AF for the object at prefix plus name. An AF object that is not an
            /// attribute is returned without caching, and callers reject it by type. Returns null
            /// when there is no connected session or on any exception.
            /// </summary>
            public object FindObject(string name)
            {
                try
                {

                    if (_server == null)
                    {
                        return null;
                    }

                    if (!IsConnected())
                    {
                        return null;
                    }

                    object osData;
                    if (ObjectList.TryGetValue(name, out osData))
                    {
                        return osData;
                    }

                    PIPoint point;
                    if (_server is PIServer && PIPoint.TryFindPIPoint(piServer, name, out point))
                    {
                        ObjectList.Add(name, point);
                        return point;
                    }

                    osData = AFObject.FindObject(serverNameAndDatabase + name);
                    if (osData is AFAttribute)
                    {
                        ObjectList.Add(name, osData);
                        return osData;
                    }

                    return osData;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Data servers, and AF systems with writeAlwaysToPiPoints on, write through the PI
            /// point with Insert; otherwise the attribute's SetValue is used. Any exception, for
            /// example when the address resolves to nothing, returns Error so BuildCommand can mark
            /// the address.
            /// </summary>
            public eReturn UpdateValueWithTimestamp(DrvItem item, bool writeAlwaysToPiPoints)
            {
                try
                {
                    PIPoint point = null;

                    if (piServer != null || (piSystem != null && writeAlwaysToPiPoints))
                    {
                        if (piServer != null)
                        {
                            point = FindObject(item.Address) as PIPoint;
                        }
                        else
                        {
                            point = (this.FindObject(item.Address) as AFAttribute).PIPoint;
                        }

                        if (point != null)
                        {
                            AFValue value;
                            // E.g. an item with TagRef set and timestamp 10:00 UTC writes a value
                            // stamped 10:00 UTC; with no TagRef, or with MinValue, the value is
                            // written without an explicit time.
                            if (item.TagRef != null && item.TagTimeStamp != DateTimeOffset.MinValue)
                            {
                                value = new AFValue(item.ItemValue.ObjValue, item.TagTimeStamp.UtcDateTime);

                            }
                            else
                            {
                                value = new AFValue(item.ItemValue.ObjValue);
                            }
                            point.UpdateValue(value, AFUpdateOption.Insert);
                        }
                    }

                    // An AF attribute that has no PI point, or a write with writeAlwaysToPiPoints
                    // off, goes to the attribute itself. On a data server, an address that is no
                    // point finds no attribute either, so the write fails.
                    if (point == null)
                    {
                        (FindObject(item.Address) as AFAttribute).SetValue(new AFValue(item.ItemValue.ObjValue));
                    }
                    return eReturn.OK;
                }
                catch
                {
                    return eReturn.Error;
                }
            }

            /// <summary>
            /// Write by address with no timestamp: to the point on a data server or to the
            /// attribute on an AF system; any exception returns Error.
            /// </summary>
            public eReturn UpdateValue(string address, object value)
            {
                try
                {
                    if (piServer != null)
                    {
                        (FindObject(address) as PIPoint).UpdateValue(new AFValue(value), AFUpdateOption.Insert);
                    }
                    if (piSystem != null)
                    {
                        (FindObject(address) as AFAttribute).SetValue(new AFValue(value));
                    }

                    return eReturn.OK;
                }
                catch
                {
                    return eReturn.Error;
                }
            }
        }
    }
}
