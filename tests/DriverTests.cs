/*
 * Tests both drivers through the same calls the host makes, against the in-memory servers of the
 * AF stub. Each test starts a driver through Started, sets up its nodes with Host.Node and sends
 * blocks built by Host.Message. The assertions then check the values, quality, timestamps and
 * errors the drivers leave in the items and in SessionMsg. The server contents and connection
 * state are static, so a value one test writes stays visible to the others. For that reason the
 * tests use distinct node names and distinct written points.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using OSIsoft.AF;
using OSIsoft.AF.PI;
using T.Kernel.Core;
using T.ProtocolAPI;
using T.ProtocolAPI.ChannelCfg;
using Xunit;

namespace PI.Tests
{
    /// <summary>
    /// The drivers as the host calls them, on the data of stubs/OSIsoft.AF/servers.txt. The servers are shared by
    /// the process, so the tests of this one class run one at a time, each with its own node names and written points.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// The station texts follow PI_Util's "IP;Port;ServerType;ServerName;AFDatabase" layout.
        /// Type 1 means a data server with an empty database, and type 0 means the AF system
        /// AFSRV01 with database Plant.
        /// </summary>
        const string PISRV01 = "127.0.0.1;5450;1;PISRV01;";
        const string PISRV02 = "127.0.0.1;5450;1;PISRV02;";
        const string Plant = "127.0.0.1;5457;0;AFSRV01;Plant";
        /// <summary>
        /// NOSUCH is a server name that the tests expect to match no server.
        /// </summary>
        const string Unknown = "127.0.0.1;5450;1;NOSUCH;";

        /// <summary>
        /// Every test begins behind the licence check: InitDrvInstance refuses here, and the test goes on as the host.
        /// </summary>
        static IProtocol Started(string name)
        {
            IProtocol driver = Host.Driver(name);
            // Asserting the refusal makes every test fail if a driver ever starts without a
            // licence.
            Assert.Equal(eReturn.Error, driver.InitDrvInstance(new DeviceCfg(), new TModule()));
            return driver;
        }

        [Fact]
        public void Both_drivers_refuse_to_start_without_a_licence()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Started("PI");
                Started("PI_V0");
            }
            finally
            {
                // Console output is restored in finally so that a failing Started cannot leave
                // later output captured.
                Console.SetOut(console);
            }
            // The combined output of both starts must be exactly this one line, so any second
            // message from either driver fails the test.
            Assert.Equal("Error: Driver PI license not found" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void PI_reads_two_points_of_a_data_server()
        {
            IProtocol driver = Started("PI");
            Assert.Equal(eReturn.OK, driver.InitNode(Host.Node("Read", PISRV01, PISRV01)));
            SessionMsg msg = Host.Message(driver, "Read", eCmdType.Read, "sinusoid", "cdt158");

            Assert.Equal(eReturn.OK, driver.InitBlock(msg.Block));
            Assert.Equal(eReturn.OK, driver.BuildCommand(msg));
            Assert.Equal(eReturn.OK, driver.ParseReply(msg));

            // The items are sorted, so "cdt158" comes before "sinusoid": cdt158 reads "Running"
            // and sinusoid reads 1.5.
            Assert.Equal(new object[] { "Running", 1.5 }, msg.Block.ListItems.Select(item => item.ItemValue.ObjValue));
            // The AF stub stamps each servers.txt value with DateTime.UtcNow when the file is
            // loaded, so every read time falls between process start and now.
            DateTimeOffset started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            Assert.All(msg.Block.ListItems, item =>
            {
                Assert.Equal((int)eTagQuality.ValueGood, item.TagQuality);
                // A zero offset shows the driver reports its timestamps in UTC.
                Assert.Equal(TimeSpan.Zero, item.TagTimeStamp.Offset);
                Assert.InRange(item.TagTimeStamp, started, DateTimeOffset.UtcNow);
            });
        }

        /// <summary>
        /// Only BuildCommand is called here, with no InitBlock or ParseReply; the tests rely on the
        /// value already being in the item after that one call.
        /// </summary>
        static object ReadOne(IProtocol driver, string nodeName, string address)
        {
            SessionMsg msg = Host.Message(driver, nodeName, eCmdType.Read, address);
            Assert.Equal(eReturn.OK, driver.BuildCommand(msg));
            return msg.Block.ListItems[0].ItemValue.ObjValue;
        }

        /// <summary>
        /// The first request names the station already current: no switch, and the primary's server keeps answering
        /// with no new InitNode. Then to the secondary and back; PI_V0 drops the node at a switch, and the host's next
        /// InitNode connects it.
        /// </summary>
        [Theory]
        [InlineData("PI")]
        [InlineData("PI_V0")]
        public void Redundancy_switch_reads_the_current_stations_server(string name)
        {
            IProtocol driver = Started(name);
            DrvNode node = Host.Node("Switch" + name, PISRV01, PISRV02);
            Assert.Equal(eReturn.OK, driver.InitNode(node));
            // The node's current station is already the primary, so this call must not switch, and
            // no new InitNode is needed before the next read.
            driver.SwitchRedundancy(true, node);
            Assert.Equal(1.5, ReadOne(driver, node.Name, "sinusoid"));

            // PISRV02 answers sinusoid with 2.5 and PISRV01 with 1.5, so each read shows which
            // station is current.
            foreach ((bool primary, double value) in new[] { (false, 2.5), (true, 1.5) })
            {
                driver.SwitchRedundancy(primary, node);
                if (name == "PI_V0")
                {
                    // PI_V0 drops the node at a switch, so the read that follows needs this
                    // InitNode first.
                    Assert.Equal(eReturn.OK, driver.InitNode(node));
                }
                Assert.Equal(value, ReadOne(driver, node.Name, "sinusoid"));
            }
        }

        [Fact]
        public void PI_node_names_and_block_errors()
        {
            IProtocol driver = Started("PI");
            Assert.Equal(eReturn.OK, driver.InitNode(Host.Node("Twice", PISRV01, PISRV01)));
            // Node names are matched ignoring case: "TWICE" collides with "Twice", and InitNode
            // throws rather than returning Error.
            Assert.Throws<ArgumentException>(() => driver.InitNode(Host.Node("TWICE", PISRV01, PISRV01)));
            // This block names an existing node but has no items, and InitBlock is expected to
            // return Error for it.
            Assert.Equal(eReturn.Error, driver.InitBlock(new DrvBlock { FirstItem = new DrvItem { NodeName = "Twice" } }));

            // A node on an unknown server starts (connections are lazy), but its block can't be initialised.
            Assert.Equal(eReturn.OK, driver.InitNode(Host.Node("Nowhere", Unknown, Unknown)));
            // Unlike PI_V0 (see below), PI accepts the node on an unknown server; the failure
            // shows only at InitBlock.
            Assert.Equal(eReturn.Error, driver.InitBlock(Host.Message(driver, "Nowhere", eCmdType.Read, "sinusoid").Block));
        }

        [Fact]
        public void PI_partial_read_marks_unknown_addresses_and_points_without_good_value()
        {
            IProtocol driver = Started("PI");
            driver.InitNode(Host.Node("Partial", PISRV01, PISRV01));
            SessionMsg msg = Host.Message(driver, "Partial", eCmdType.Read, "newpoint", "nosuch", "sinusoid");
            Assert.Equal(eReturn.OK, driver.InitBlock(msg.Block));
            // Setting ValueGood after InitBlock shows that the driver resets the quality of an
            // unresolved address.
            msg.Block.ListItems[1].TagQuality = (int)eTagQuality.ValueGood;

            Assert.Equal(eReturn.ValidationError, driver.BuildCommand(msg));
            // One unresolved address makes both BuildCommand and ParseReply return
            // ValidationError, while the other items are still read.
            Assert.Equal(eReturn.ValidationError, driver.ParseReply(msg));
            DrvItem newpoint = msg.Block.ListItems[0], nosuch = msg.Block.ListItems[1], sinusoid = msg.Block.ListItems[2];
            // newpoint exists but has no good value: its quality is Invalid, yet it gets a
            // timestamp.
            Assert.Equal((int)eTagQuality.Invalid, newpoint.TagQuality);
            Assert.NotEqual(DateTimeOffset.MinValue, newpoint.TagTimeStamp);
            // Invalid is 0 as well, but nosuch also keeps DateTimeOffset.MinValue, which tells it
            // apart from newpoint as an address that was never found.
            Assert.Equal(0, nosuch.TagQuality);
            Assert.Equal(DateTimeOffset.MinValue, nosuch.TagTimeStamp);
            Assert.Equal((int)eTagQuality.ValueGood, sinusoid.TagQuality);
            Assert.Equal(1.5, sinusoid.ItemValue.ObjValue);

            // An AF element is found but is no attribute: unresolved as well.
            driver.InitNode(Host.Node("PartialAF", Plant, Plant));
            msg = Host.Message(driver, "PartialAF", eCmdType.Read, "Unit1", "Unit1|Mode");
            Assert.Equal(eReturn.ValidationError, driver.BuildCommand(msg));
            // "Unit1" sorts before "Unit1|Mode". The element is found but is not an attribute, so
            // its value stays null while Mode reads "Auto".
            Assert.Equal(new object[] { null, "Auto" }, msg.Block.ListItems.Select(item => item.ItemValue.ObjValue));
        }

        [Fact]
        public void PI_writes_points_at_the_tag_time_or_now_and_refuses_unknown_addresses()
        {
            IProtocol driver = Started("PI");
            DrvNode node = Host.Node("Write", PISRV01, PISRV01);
            driver.InitNode(node);
            // The tag time lies in the future. The stub returns the value with the latest
            // timestamp, so the second write must win over the first write, which was stamped now;
            // a past tag time would make the read return 7.0.
            DateTimeOffset tagTime = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
            SessionMsg write = Host.Message(driver, "Write", eCmdType.Write, "setpoint1=7");
            write.Block.ListItems[0].TagTimeStamp = tagTime;

            DateTimeOffset before = DateTimeOffset.UtcNow;
            Assert.Equal(eReturn.OK, driver.BuildCommand(write));
            SessionMsg read = Host.Message(driver, "Write", eCmdType.Read, "setpoint1");
            driver.BuildCommand(read);
            Assert.Equal(7.0, read.Block.ListItems[0].ItemValue.ObjValue);
            // Without a TagRef, the write is stamped with the current time, not with the item's
            // TagTimeStamp.
            Assert.InRange(read.Block.ListItems[0].TagTimeStamp, before, DateTimeOffset.UtcNow);

            // With a TagRef set, the same write is expected to carry the item's TagTimeStamp,
            // which the read at 970 shows.
            write.Block.ListItems[0].TagRef = "Tag1";
            write.Block.ListItems[0].ItemValue.ObjValue = 8.0;
            Assert.Equal(eReturn.OK, driver.BuildCommand(write));
            driver.BuildCommand(read);
            Assert.Equal(8.0, read.Block.ListItems[0].ItemValue.ObjValue);
            Assert.Equal(tagTime, read.Block.ListItems[0].TagTimeStamp);

            driver.InitNode(Host.Node("WriteAF", Plant, Plant));
            foreach (SessionMsg unknown in new[] { Host.Message(driver, "WriteAF", eCmdType.Write, "Unit1|Nosuch=1"), Host.Message(driver, "Write", eCmdType.Write, "nosuch=1") })
            {
                Assert.Equal(eReturn.Error, driver.BuildCommand(unknown));
                Assert.Equal(eDrvError.OutOfRange, unknown.Error);
                // Both an unknown attribute of a known element and an unknown data-server point
                // give OutOfRange with code -12.
                Assert.Equal(-12, unknown.ErrorCode);
            }
        }

        [Theory]
        [InlineData("PI", "Unit1|Recipe")]
        [InlineData("PI_V0", "Unit1|Recipe2")]
        public void AF_attributes_read_their_point_and_arrays_as_text(string name, string recipe)
        {
            IProtocol driver = Started(name);
            driver.InitNode(Host.Node("AF" + name, Plant, Plant));
            SessionMsg write = Host.Message(driver, "AF" + name, eCmdType.Write, recipe);
            // The int array is expected to read back as the text "1,2,3", joined with ',' as
            // PI_Util.ConvertFromArray does.
            write.Block.ListItems[0].ItemValue.ObjValue = new[] { 1, 2, 3 };
            Assert.Equal(eReturn.OK, driver.BuildCommand(write));

            SessionMsg read = Host.Message(driver, "AF" + name, eCmdType.Read, "Unit1|Mode", recipe, "Unit1|Temperature");
            Assert.Equal(eReturn.OK, driver.InitBlock(read.Block));
            Assert.Equal(eReturn.OK, driver.BuildCommand(read));
            // The sorted order is Mode, Recipe, Temperature ('M' < 'R' < 'T'), which gives "Auto",
            // "1,2,3", 1.5.
            Assert.Equal(new object[] { "Auto", "1,2,3", 1.5 }, read.Block.ListItems.Select(item => item.ItemValue.ObjValue));
        }

        [Fact]
        public void PI_V0_writes_and_reads_points_and_fails_a_block_with_an_unknown_address()
        {
            IProtocol driver = Started("PI_V0");
            driver.InitNode(Host.Node("V0Points", PISRV01, PISRV01));
            Assert.Equal(eReturn.OK, driver.BuildCommand(Host.Message(driver, "V0Points", eCmdType.Write, "setpoint2=5")));
            SessionMsg read = Host.Message(driver, "V0Points", eCmdType.Read, "setpoint2", "sinusoid");
            Assert.Equal(eReturn.OK, driver.BuildCommand(read));
            // "setpoint2" sorts before "sinusoid" ('e' < 'i'). The written 5 was parsed by
            // Host.Message into the double 5.0.
            Assert.Equal(new object[] { 5.0, 1.5 }, read.Block.ListItems.Select(item => item.ItemValue.ObjValue));
            Assert.All(read.Block.ListItems, item => Assert.Equal((int)eTagQuality.ValueGood, item.TagQuality));

            SessionMsg failed = Host.Message(driver, "V0Points", eCmdType.Read, "nosuch", "sinusoid");
            Assert.Equal(eReturn.Error, driver.BuildCommand(failed));
            Assert.Equal(eDrvError.OutOfRange, failed.Error);
            // Unlike PI, PI_V0 fails the whole block on one unknown address: even sinusoid keeps a
            // null value.
            Assert.All(failed.Block.ListItems, item => Assert.Null(item.ItemValue.ObjValue));
        }

        [Fact]
        public void PI_V0_shares_nodes_between_instances_and_refuses_unknown_or_missing_servers()
        {
            Started("PI_V0").InitNode(Host.Node("V0Shared", PISRV01, PISRV01));
            IProtocol other = Started("PI_V0");
            // The node was set up through another PI_V0 instance, yet this instance reads it, so
            // PI_V0 instances share their nodes.
            Assert.Equal(1.5, ReadOne(other, "V0Shared", "sinusoid"));

            // Unlike PI, PI_V0 refuses a node on an unknown server at InitNode. A later
            // BuildCommand for that node fails with ConnectionError.
            Assert.Equal(eReturn.Error, other.InitNode(Host.Node("V0Unknown", Unknown, Unknown)));
            SessionMsg msg = Host.Message(other, "V0Unknown", eCmdType.Read, "sinusoid");
            Assert.Equal(eReturn.Error, other.BuildCommand(msg));
            Assert.Equal(eDrvError.ConnectionError, msg.Error);
        }

        [Fact]
        public void Addresses_sort_without_case_and_share_one_block()
        {
            foreach (string name in new[] { "PI", "PI_V0" })
            {
                IProtocol driver = Started(name);
                // No InitNode is needed here: sorting and IsSameBlock are expected to work without
                // a node.
                SessionMsg msg = Host.Message(driver, "Sort", eCmdType.Read, "b", "A", "c");
                // The sort ignores case: "A" < "b" < "c", although 'b' < 'A' is false only once
                // case is ignored.
                Assert.Equal(new[] { "A", "b", "c" }, msg.Block.ListItems.Select(item => item.Address));
                Assert.True(driver.IsSameBlock(msg.Block.ListItems[0], msg.Block.ListItems[1]));
            }

            DrvItem item = new DrvItem { Address = "", TagName = "sinusoid" };
            // For an empty address, PI_V0 takes the item's TagName as the address.
            Assert.Equal(eReturn.OK, Started("PI_V0").ParseAddress("", item));
            Assert.Equal("sinusoid", item.Address);
        }

        [Fact]
        public void PI_Dispose_disconnects_every_node()
        {
            IProtocol driver = Started("PI");
            driver.InitNode(Host.Node("Dispose", PISRV02, PISRV02));
            driver.InitNode(Host.Node("DisposeAF", Plant, Plant));
            driver.Dispose();

            // These checks read the connection flags of the stub servers, which are shared by the
            // whole process.
            Assert.False(new PIServers()["PISRV02"].ConnectionInfo.IsConnected);
            Assert.False(new PISystems()["AFSRV01"].ConnectionInfo.IsConnected);
            // After Dispose, a name that differs from "Dispose" only in case is accepted, whereas
            // it threw at 914; this shows that Dispose also cleared the driver's node names.
            Assert.Equal(eReturn.OK, driver.InitNode(Host.Node("dispose", PISRV02, PISRV02)));
        }
    }
}
