using System;
using System.Diagnostics;
using System.Linq;
using Example;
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
        const string PISRV01 = "127.0.0.1;5450;1;PISRV01;";
        const string PISRV02 = "127.0.0.1;5450;1;PISRV02;";

        /// <summary>
        /// Every test begins behind the licence check: InitDrvInstance refuses here, and the test goes on as the host.
        /// </summary>
        static IProtocol Started(string name)
        {
            IProtocol driver = Host.Driver(name);
            Assert.Equal(eReturn.Error, driver.InitDrvInstance(new DeviceCfg(), new TModule()));
            return driver;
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

            Assert.Equal(new object[] { "Running", 1.5 }, msg.Block.ListItems.Select(item => item.ItemValue.ObjValue));
            DateTimeOffset started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            Assert.All(msg.Block.ListItems, item =>
            {
                Assert.Equal((int)eTagQuality.ValueGood, item.TagQuality);
                Assert.Equal(TimeSpan.Zero, item.TagTimeStamp.Offset);
                Assert.InRange(item.TagTimeStamp, started, DateTimeOffset.UtcNow);
            });
        }

        static object ReadOne(IProtocol driver, DrvNode node, string address)
        {
            SessionMsg msg = Host.Message(driver, node.Name, eCmdType.Read, address);
            Assert.Equal(eReturn.OK, driver.BuildCommand(msg));
            return msg.Block.ListItems[0].ItemValue.ObjValue;
        }

        /// <summary>
        /// The first request names the station already current: no switch, the primary's server keeps answering.
        /// Then to the secondary and back; PI_V0 drops the node at a switch, and the host's next InitNode connects it.
        /// </summary>
        [Theory]
        [InlineData("PI")]
        [InlineData("PI_V0")]
        public void Redundancy_switch_reads_the_current_stations_server(string name)
        {
            IProtocol driver = Started(name);
            DrvNode node = Host.Node("Switch" + name, PISRV01, PISRV02);
            Assert.Equal(eReturn.OK, driver.InitNode(node));

            foreach ((bool primary, double value) in new[] { (true, 1.5), (false, 2.5), (true, 1.5) })
            {
                driver.SwitchRedundancy(primary, node);
                if (name == "PI_V0")
                {
                    Assert.Equal(eReturn.OK, driver.InitNode(node));
                }
                Assert.Equal(value, ReadOne(driver, node, "sinusoid"));
            }
        }
    }
}
