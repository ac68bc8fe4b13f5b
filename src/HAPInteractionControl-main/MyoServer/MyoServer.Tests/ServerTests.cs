/*
 * Each test starts its own server run and drives it through the device file, stdin and ports
 * 30100–30104. It then checks the console, the bytes on the sockets or the CSV logs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace MyoServer.Tests
{
    // each test starts MyoServer and works it as a user would
    public class ServerTests
    {
        /// <summary>
        /// an EMG sample with timestamp 1 and eight zero pods, so feeding it again keeps the last
        /// timestamp at 1
        /// </summary>
        private const string Emg = "emg 1 0 0 0 0 0 0 0 0";

        [Fact]
        public void StartPrintsListensAndLogs()
        {
            using var run = new MyoServerRun();
            Assert.Contains("MyoServer started. Press '~' to close application.", run.Output);
            for (int port = 30100; port <= 30104; port++)
            {
                run.Connect(port);
            }
            string log = MyoServerRun.Log("Server");
            Assert.Contains(",Started", log);
            Assert.All(Enumerable.Range(30100, 5), port => Assert.Contains(",Start connection to port " + port, log));
            Assert.Contains(",Myo Init called", log);
        }

        [Fact]
        public void MyoConnectAbsentPresentGone()
        {
            using var run = new MyoServerRun();
            var events = run.Connect(30104);
            // appending no lines still creates the device file, which the test then expects the
            // server to report as a connection with MyoConnect
            run.Feed();
            Assert.Equal(new byte[] { 3, 1 }, MyoServerRun.Read(events, 2));
            run.WaitFor("Established connection with MyoConnect");
            string log = MyoServerRun.Log("Server");
            Assert.True(log.IndexOf("Couldn't connect to the MyoConnect application") < log.IndexOf("Connected to the MyoConnect application"));

            // removing the file again leads to the next event byte and the message below
            File.Delete(run.Device);
            Assert.Equal(4, MyoServerRun.Read(events, 1)[0]);
            run.WaitFor("Could not communicate with MyoConnect since 0, please check it is running");
        }

        [Fact]
        public void ArmbandLostAndBack()
        {
            using var run = new MyoServerRun();
            run.Feed("accel 777 0 0 0");
            // one sample followed by silence gives the timeout message with its timestamp, 777
            run.WaitFor("No data received from the myo since 777, attempting reconnection...");
            Assert.Contains("Connected to the myo device", MyoServerRun.Log("Server"));
            // no reconnection is reported until a second sample arrives
            Assert.DoesNotContain("reestablished", run.Output);
            run.Feed("accel 778 0 0 0");
            run.WaitFor("Connection to the myo has been reestablished");
        }

        [Theory]
        [InlineData(30100, "emg 1000 1 -2 3 4 5 6 7 -128", "E80300000000000001FE030405060780")]
        [InlineData(30101, "accel 1001 1.5 -2 3", "E9030000000000000000C03F000000C000004040")]
        [InlineData(30102, "gyro 1002 0.5 0.25 -1", "EA030000000000000000003F0000803E000080BF")]
        [InlineData(30103, "orientation 1003 0.5 -0.5 0.25 1", "EB030000000000000000003F000000BF0000803E0000803F")]
        public void DataStreams(int port, string sample, string packet)
        {
            using var run = new MyoServerRun();
            var stream = run.Connect(port);
            run.Feed(sample);
            // two hex characters per byte, so the 32-character EMG packet reads 16 bytes
            Assert.Equal(packet, Convert.ToHexString(MyoServerRun.Read(stream, packet.Length / 2)));
        }

        [Fact]
        public void EventChannelSendsFirstEmgDataOncePerConnection()
        {
            using var run = new MyoServerRun();
            var events = run.Connect(30104);
            run.Connect(30100);
            run.Feed(Emg, Emg);
            // the trailing comma keeps "since 1" from matching a longer timestamp such as 14
            run.WaitFor("No data received from the myo since 1,");
            run.Feed(Emg);
            // two samples before the timeout and one after it; the event stream must hold exactly
            // these six bytes in order
            Assert.Equal(new byte[] { 3, 1, 5, 2, 1, 5 }, MyoServerRun.Read(events, 6));
        }

        [Fact]
        public void ConsoleLinesPerChannel()
        {
            using var run = new MyoServerRun();
            for (int port = 30100; port <= 30104; port++)
            {
                // each client is closed at once, and its channel is then fed until the console
                // reports the drop
                run.Connect(port).Dispose();
            }
            run.FeedUntil(Emg, "EMG data source disconnected.");
            run.FeedUntil("accel 1 0 0 0", "Accelerometer data source disconnected.");
            run.FeedUntil("gyro 1 0 0 0", "Gyroscope data source disconnected.");
            run.FeedUntil("orientation 1 0 0 0 1", "Orientation data source disconnected.");
            // the accelerometer line is repeated every 1500 ms instead of 100 until the event
            // channel's drop appears
            run.FeedUntil("accel 1 0 0 0", "Event data source disconnected.", 1500);
        }

        [Fact]
        public void CsvLogsInLogsFolder()
        {
            using var run = new MyoServerRun();
            run.Feed("orientation 11 0.5 -0.5 0.25 1", "accel 12 1.5 -2 3", "gyro 13 0.5 0.25 -1", "emg 14 1 -2 3 4 5 6 7 -128");
            // the timeout after timestamp 14, the last sample fed, is awaited before the logs are
            // read
            run.WaitFor("No data received from the myo since 14,");
            // each data log must hold exactly a header and one row, with floats written to three
            // decimals
            Assert.Matches(@"^Time,MyoTime,x,y,z,w\n[\d:.]+,11,0\.500,-0\.500,0\.250,1\.000\n$", MyoServerRun.Log("Orientation"));
            Assert.Matches(@"^Time,MyoTime,x,y,z\n[\d:.]+,12,1\.500,-2\.000,3\.000\n$", MyoServerRun.Log("Accelerometer"));
            Assert.Matches(@"^Time,MyoTime,x,y,z\n[\d:.]+,13,0\.500,0\.250,-1\.000\n$", MyoServerRun.Log("Gyroscope"));
            Assert.Matches(@"^Time,MyoTime,pod0,pod1,pod2,pod3,pod4,pod5,pod6,pod7\n[\d:.]+,14,1,-2,3,4,5,6,7,-128\n$", MyoServerRun.Log("EMG"));
            // only the first row of the server log is pinned
            Assert.Matches(@"^Time,Event\n[\d:.]+,Started\n", MyoServerRun.Log("Server"));
        }

        [Fact]
        public void NewClientGetsTheSamplesThatFollow()
        {
            using var run = new MyoServerRun();
            run.Connect(30100).Dispose();
            run.FeedUntil(Emg, "EMG data source disconnected.");
            // the first "connected" report is still in Output, so the count of 2 waits for this
            // client
            var stream = run.Connect(30100, 2);
            run.Feed("emg 42 0 0 0 0 0 0 0 0");
            // the first 8 of the 16 packet bytes read as 42, the timestamp fed after this client
            // connected
            Assert.Equal(42UL, BitConverter.ToUInt64(MyoServerRun.Read(stream, 16)));
        }

        [Fact]
        public void TildeInTerminalQuits()
        {
            using var run = new MyoServerRun(inTerminal: true);
            // the tilde reaches the server through the pseudo-terminal
            run.Type("~");
            Assert.True(run.HasExited(10000), run.Output);
            Assert.Contains(",Closing", MyoServerRun.Log("Server"));
            // once the server has exited, a connection to 30100 is refused
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 30100));
        }
    }
}
