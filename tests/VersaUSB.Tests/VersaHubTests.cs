using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VersaUSB.Tests
{
    /// <summary>
    /// Drives the real VersaHub through the LibUsbDotNet stand-in. Each test has its own stand-in
    /// bus folder in USB_STANDIN_BUS; the tests share one class so they never run in parallel.
    /// </summary>
    public class VersaHubTests : IDisposable
    {
        const string Laser = "201a 0003";
        readonly string bus = Path.Combine(Path.GetTempPath(), "versa-bus-" + Guid.NewGuid().ToString("N"));
        readonly ConcurrentQueue<int> connects = new ConcurrentQueue<int>();
        readonly ConcurrentQueue<int> disconnects = new ConcurrentQueue<int>();

        public VersaHubTests()
        {
            Directory.CreateDirectory(bus);
            Environment.SetEnvironmentVariable("USB_STANDIN_BUS", bus);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("USB_STANDIN_BUS", null);
            Directory.Delete(bus, true);
        }

        void Plug(string name, string ids)
        {
            File.WriteAllText(Path.Combine(bus, name), ids);
        }

        VersaHub StartHub()
        {
            VersaHub hub = new VersaHub();
            hub.OnVersaConnect += (sender, e) => connects.Enqueue(e.moduleID);
            hub.OnVersaDisconnect += (sender, e) => disconnects.Enqueue(e.moduleID);
            // Off xunit's synchronization context, as in a plain program: that context would hold
            // the test open until every module's polling worker had ended.
            SynchronizationContext testContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            hub.InitVersaHub();
            SynchronizationContext.SetSynchronizationContext(testContext);
            return hub;
        }

        static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>
        /// Collects the module's reply until it is as long as the echo of the command, with the
        /// line end that LaserDevice adds, and checks that it is that echo.
        /// </summary>
        static void AssertEcho(VersaHub hub, int moduleId, string command)
        {
            string expected = command + Environment.NewLine;
            string reply = string.Empty;
            WaitFor(() =>
            {
                string part = hub.VersaGetReply(moduleId);
                if (part != "EMPTY")
                {
                    reply += part;
                }
                return reply.Length >= expected.Length;
            });
            Assert.Equal(expected, reply);
        }

        [Fact]
        public void InitConnectsEachLaserModuleWithItsOwnId()
        {
            Plug("laserA", Laser);
            Plug("laserB", Laser);
            Plug("mouse", "1234 5678");

            VersaHub hub = StartHub();

            Assert.Equal(new[] { 0, 1 }, connects.ToArray());
            Assert.Equal(2, hub.VersaCount);
        }

        [Fact]
        public void EachModuleRepliesToItsOwnCommand()
        {
            Plug("laserA", Laser);
            Plug("laserB", Laser);
            VersaHub hub = StartHub();
            string longCommand = new string('x', 150);

            hub.VersaSend(0, "PING");
            hub.VersaSend(1, "PONG");
            AssertEcho(hub, 0, "PING");
            AssertEcho(hub, 1, "PONG");
            // Longer than one 64-byte read: every part must be acknowledged once.
            hub.VersaSend(1, longCommand);
            AssertEcho(hub, 1, longCommand);

            Assert.Equal("EMPTY", hub.VersaGetReply(0));
            Assert.Equal("ERROR", hub.VersaGetReply(7));
        }

        [Fact]
        public void ModuleKeepsItsIdAcrossUnplugAndReplug()
        {
            Plug("laserA", Laser);
            Plug("laserB", Laser);
            VersaHub hub = StartHub();

            File.Delete(Path.Combine(bus, "laserA"));
            Assert.True(WaitFor(() => disconnects.Contains(0)));
            // The event comes just before the module's slot is freed.
            Assert.True(WaitFor(() => hub.VersaCount == 1));

            Plug("laserC", Laser);
            Assert.True(WaitFor(() => connects.Contains(2)));
            Plug("laserA", Laser);
            Assert.True(WaitFor(() => connects.Count(id => id == 0) == 2));
            Assert.Equal(3, hub.VersaCount);

            hub.VersaSend(0, "back");
            AssertEcho(hub, 0, "back");
        }

        [Fact]
        public void MissingUsbLibraryLeavesAnEmptyHub()
        {
            Environment.SetEnvironmentVariable("USB_STANDIN_BUS", null);

            VersaHub hub = StartHub();

            Assert.Equal(0, hub.VersaCount);
        }
    }
}
