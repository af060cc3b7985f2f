/*
 * Runs one request through a driver the way a host runtime would. It picks the driver by name and
 * stops with exit code 1 if the driver refuses to start. It then creates a node whose current
 * station is the primary and builds one block from the command-line items, which are sorted by the
 * driver's own comparer before the driver parses each address. Finally it calls InitBlock,
 * BuildCommand and ParseReply in that order and prints each item's value, quality and timestamp.
 * The tests reuse Driver, Node and Message to set up their own calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using T.Kernel.Core;
using T.Library;
using T.ProtocolAPI;
using T.ProtocolAPI.ChannelCfg;
using T.ProtocolAPI.TariParamsCfg;
using T.ProtocolDriver;

namespace Example
{
    /// <summary>
    /// The host's part: starts a driver and runs one block on one node, as the host runtime would.
    /// Usage: &lt;PI|PI_V0&gt; "&lt;station&gt;" read|write &lt;address&gt;[=&lt;value&gt;] ...
    /// </summary>
    public static class Host
    {
        public static IProtocol Driver(string name)
        {
            // The comparison is exact and case-sensitive, so every other name, including "pi_v0"
            // or a typo, gives a PI driver.
            return name == "PI_V0" ? new PI_V0() : new PI();
        }

        /// <summary>
        /// A node as the host starts it: on its primary station.
        /// </summary>
        public static DrvNode Node(string name, string primaryStation, string secondaryStation)
        {
            DrvNode node = new DrvNode
            {
                Name = name,
                PrimaryStation = new DrvStation { StrValue = primaryStation },
                SecondaryStation = new DrvStation { StrValue = secondaryStation }
            };
            // Without this line CurrentStation stays null, so the node would start on no station
            // at all.
            node.CurrentStation = node.PrimaryStation;
            return node;
        }

        /// <summary>
        /// One block of the node's items, each "address" or "address=value" (a number in the invariant
        /// culture, else text), sorted and parsed by the driver.
        /// </summary>
        public static SessionMsg Message(IProtocol driver, string nodeName, eCmdType cmdType, params string[] addresses)
        {
            List<DrvItem> items = new List<DrvItem>();
            foreach (string text in addresses)
            {
                // The split happens only at the first '=', so "a=b=c" gives address "a" and value
                // "b=c". An item with no '=' keeps whatever ObjValue the new item has.
                string[] parts = text.Split('=', 2);
                DrvItem item = new DrvItem { NodeName = nodeName, Address = parts[0], TagName = parts[0] };
                if (parts.Length > 1)
                {
                    double number;
                    // NumberStyles.Float allows an exponent but not group separators. So "7"
                    // becomes 7.0 and "1e3" becomes 1000.0, while "1,5" fails and stays the text
                    // "1,5".
                    bool isNumber = double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                    item.ItemValue.ObjValue = isNumber ? number : parts[1];
                }
                items.Add(item);
            }

            // Items are sorted before they are parsed, so each item is parsed in the driver's
            // order. The tests expect "b", "A", "c" to come out as "A", "b", "c".
            items.Sort(driver.SortConfig);
            foreach (DrvItem item in items)
            {
                // The eReturn of ParseAddress is ignored; an address the driver rejects still
                // stays in the block.
                driver.ParseAddress(item.Address, item);
            }
            // FirstItem is the first item after sorting, or null when no addresses are given; Main
            // prevents that case by requiring at least one address.
            return new SessionMsg { Block = new DrvBlock { ListItems = items, FirstItem = items.FirstOrDefault(), CmdType = cmdType } };
        }

        public static int Main(string[] args)
        {
            // At least four arguments are needed: the driver, the station, the command and one
            // address.
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: <PI|PI_V0> \"<station>\" read|write <address>[=<value>] ...");
                return 2;
            }

            IProtocol driver = Driver(args[0]);
            if (driver.InitDrvInstance(new DeviceCfg(), new TModule()) != eReturn.OK)
            {
                Console.WriteLine("Driver " + args[0] + " not started: no licence.");
                return 1;
            }

            // The one station text is given as both primary and secondary, so a redundancy switch
            // would reach the same server.
            DrvNode node = Node("Node1", args[1], args[1]);
            driver.InitNode(node);
            // Any command other than exactly "write", such as "WRITE" or "read", gives a read.
            eCmdType cmdType = args[2] == "write" ? eCmdType.Write : eCmdType.Read;
            SessionMsg msg = Message(driver, node.Name, cmdType, args.Skip(3).ToArray());
            Console.WriteLine("InitBlock: " + driver.InitBlock(msg.Block));
            // The operands of a string concatenation are evaluated left to right. So BuildCommand
            // runs before ParseReply, and msg.Error and msg.ErrorCode are read after both calls.
            Console.WriteLine("BuildCommand: " + driver.BuildCommand(msg) + ", ParseReply: " + driver.ParseReply(msg) + ", error: " + msg.Error + " " + msg.ErrorCode);
            foreach (DrvItem item in msg.Block.ListItems)
            {
                // "o" is the round-trip format, which prints the full date, time and offset.
                Console.WriteLine(item.Address + " = " + TConvert.ToString(item.ItemValue.ObjValue) + ", quality " + item.TagQuality + ", time " + item.TagTimeStamp.ToString("o"));
            }
            driver.Dispose();
            // The exit code is 0 whatever the driver returned; its eReturn values are only
            // printed.
            return 0;
        }
    }
}
