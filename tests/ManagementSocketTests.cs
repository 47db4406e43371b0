/*
 * Drives AsyncManagementSocketHandler against a loopback TcpListener on a free port. Received and
 * disconnect events are pushed into a BlockingCollection so each test can wait for them in order.
 * The tests cover probing and connecting to a closed port, sending a command, and how incoming
 * lines are split. They also check that a peer closing its socket raises a disconnect and sets
 * Status to Disconnected.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using velnoTro;
using Xunit;

namespace velnoTro.Tests
{
    public class ManagementSocketTests
    {
        // The test's loopback listener plays OpenVPN's management interface.
        private static TcpListener Listen()
        {
            // Port 0 lets the system pick a free port, read back through PortOf.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        private static int PortOf(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static T Take<T>(BlockingCollection<EventArgs> events)
        {
            EventArgs e;
            // Waits up to 5 seconds for the next event and fails the test if none comes.
            Assert.True(events.TryTake(out e, 5000), "no event came");
            return Assert.IsType<T>(e);
        }

        private static AsyncManagementSocketHandler Open(TcpListener listener, BlockingCollection<EventArgs> events)
        {
            AsyncManagementSocketHandler handler = new AsyncManagementSocketHandler();
            handler.onReceived += delegate(object sender, EventArgs e) { events.Add(e); };
            handler.onDisconnected += delegate(object sender, EventArgs e) { events.Add(e); };
            Assert.True(handler.Connect("127.0.0.1", PortOf(listener)));
            return handler;
        }

        [Fact]
        public void IsAvailableAndConnectFollowWhetherThePortListens()
        {
            AsyncManagementSocketHandler handler = new AsyncManagementSocketHandler();
            TcpListener listener = Listen();
            int port = PortOf(listener);
            Assert.True(handler.IsAvailable("127.0.0.1", port));
            listener.Stop();

            Assert.False(handler.IsAvailable("127.0.0.1", port));
            // Once the listener stops, the connection is refused, so Connect reports false and
            // Status stays Disconnected.
            Assert.False(handler.Connect("127.0.0.1", port));
            Assert.Equal(AsyncManagementSocketHandler.StatusEnum.Disconnected, handler.Status);
        }

        [Fact]
        public void SessionSendsCommandsReceivesLinesAndNoticesDisconnection()
        {
            TcpListener listener = Listen();
            BlockingCollection<EventArgs> events = new BlockingCollection<EventArgs>();
            AsyncManagementSocketHandler handler = Open(listener, events);
            Assert.Equal(AsyncManagementSocketHandler.StatusEnum.Connected, handler.Status);

            using (Socket peer = listener.AcceptSocket())
            {
                handler.SendCommand("hold release");
                byte[] buffer = new byte[64];
                // The command arrives with a single "\n" appended and nothing else.
                Assert.Equal("hold release\n", Encoding.ASCII.GetString(buffer, 0, peer.Receive(buffer)));

                handler.StartReceive();
                peer.Send(Encoding.ASCII.GetBytes("SUCCESS: hold release succeeded\r\n"));
                AsyncManagementSocketHandler.AsyncManagementSocketReceivedEventArgs received = Take<AsyncManagementSocketHandler.AsyncManagementSocketReceivedEventArgs>(events);
                Assert.Equal("SUCCESS: hold release succeeded", received.Message);
                // A line without the >LOG: prefix keeps its whole text as Message, with UnixTime
                // -1 and Flag "0"; the trailing CRLF is stripped.
                Assert.Equal(-1, received.UnixTime);
                Assert.Equal("0", received.Flag);
            }

            // Leaving the using block closes the peer, which must produce a disconnect event.
            Take<AsyncManagementSocketHandler.AsyncManagementSocketDisconnectEventArgs>(events);
            Assert.Equal(AsyncManagementSocketHandler.StatusEnum.Disconnected, handler.Status);
            listener.Stop();
        }

        [Fact]
        public void LogLineIsSplitIntoTimeFlagAndMessage()
        {
            TcpListener listener = Listen();
            BlockingCollection<EventArgs> events = new BlockingCollection<EventArgs>();
            AsyncManagementSocketHandler handler = Open(listener, events);
            AsyncManagementSocketHandler.AsyncManagementSocketReceivedEventArgs received;
            using (Socket peer = listener.AcceptSocket())
            {
                handler.StartReceive();
                peer.Send(Encoding.ASCII.GetBytes("SUCCESS: real-time log notification set to ON\r\n"));
                // Discards the acknowledgment so that the next event taken is the log line.
                Take<AsyncManagementSocketHandler.AsyncManagementSocketReceivedEventArgs>(events);
                // The next line comes in two segments with a gap between them.
                peer.Send(Encoding.ASCII.GetBytes(">LOG:1797217757,W,Could not "));
                // The gap makes the handler receive a partial line first; it must hold the text
                // until the CRLF arrives and raise one event for the whole line.
                System.Threading.Thread.Sleep(300);
                peer.Send(Encoding.ASCII.GetBytes("determine IPv4/IPv6 protocol. Using AF_INET\r\n"));
                received = Take<AsyncManagementSocketHandler.AsyncManagementSocketReceivedEventArgs>(events);
            }
            handler.Close();
            listener.Stop();

            // The >LOG: line is split at its commas into Unix seconds, flag and message, and the
            // message keeps the text of both segments.
            Assert.Equal(1797217757, received.UnixTime);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1797217757).LocalDateTime, received.LogTime);
            Assert.Equal("W", received.Flag);
            Assert.Equal("Could not determine IPv4/IPv6 protocol. Using AF_INET", received.Message);
        }
    }
}
