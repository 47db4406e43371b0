/*
 * Wraps one TCP connection to a management port and turns its text output into events. A caller
 * first uses Connect to open the socket, then StartReceive to start an asynchronous read loop, and
 * sends commands with SendCommand in between. ReceiveCallback appends incoming bytes to a per-loop
 * buffer, splits off complete newline-terminated lines and raises onReceived once per non-empty
 * line. A line starting with "LOG:" is split into time, flag and message. When a read fails, the
 * peer closes, or Close sets Status to Disconnected, the loop stops; the first two cases also
 * raise onDisconnected.
 */
using System;
using System.Net.Sockets;
using System.IO;
using NLog;

namespace velnoTro
{
    public class AsyncManagementSocketHandler
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Declared as a plain EventHandler, so handlers receive an
        /// AsyncManagementSocketDisconnectEventArgs typed as EventArgs and must cast it. It is
        /// raised from ReceiveCallback, so it runs on the thread that completes the receive, not on
        /// the caller's thread.
        /// </summary>
        public event EventHandler onDisconnected;
        protected virtual void OnDisconnected(AsyncManagementSocketDisconnectEventArgs e)
        {
            if (onDisconnected != null)
            {
                onDisconnected(this, e);
            }
        }

        /// <summary>
        /// Raised once per non-empty received line, with an AsyncManagementSocketReceivedEventArgs
        /// passed as EventArgs. Like onDisconnected, it fires on the receive callback's thread.
        /// </summary>
        public event EventHandler onReceived;
        protected virtual void OnReceived(AsyncManagementSocketReceivedEventArgs e)
        {
            if (onReceived != null)
            {
                onReceived(this, e);
            }
        }

        public enum StatusEnum
        {
            Connected,
            Disconnected,
        }

        /// <summary>
        /// Only a successful Connect sets this to Connected. Close and the receive callback set it
        /// back to Disconnected, and ReceiveCallback checks it before issuing the next read.
        /// </summary>
        public StatusEnum Status = StatusEnum.Disconnected;

        private Socket sock;

        public AsyncManagementSocketHandler()
        {
        }

        /// <summary>
        /// One instance lives for a whole receive loop. The buffer is reused by every BeginReceive,
        /// while memory collects bytes until whole lines can be split off.
        /// </summary>
        private sealed class ReceiveState
        {
            public Socket socket;
            public byte[] buffer;
            public MemoryStream memory;

            public ReceiveState(Socket socket)
            {
                this.socket = socket;
                this.buffer = new byte[2048];
                this.memory = new MemoryStream();
            }
        }

        /// <summary>
        /// Makes a throwaway blocking connection and closes it straight away. Any exception, such
        /// as DNS failure or refusal, gives false. The handler's own socket and Status are not
        /// touched.
        /// </summary>
        public bool IsAvailable(string host, int port)
        {
            Socket sock = null;
            bool result = true;
            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sock.Connect(host, port);
                sock.Close();
            }
            catch
            {
                if (sock != null)
                {
                    sock.Close();
                }
                result = false;
            }
            sock = null;
            return result;
        }

        /// <summary>
        /// Replaces sock with a new blocking connection. On failure it logs, closes that socket and
        /// returns false, leaving Status at whatever value it had before.
        /// </summary>
        public bool Connect(string host, int port)
        {
            try
            {
                this.sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this.sock.Connect(host, port);
                this.Status = StatusEnum.Connected;
            }
            catch (Exception e)
            {
                logger.ErrorException("Can not connect to the server.",e);
                this.sock.Close();

                return false;
            }
            return true;
        }

        /// <summary>
        /// Setting Status here is what stops ReceiveCallback from re-arming. The pending receive
        /// then completes with an error or zero bytes and ends the loop.
        /// </summary>
        public void Close()
        {
            if (sock != null)
            {
                sock.Close();
            }

            this.Status = StatusEnum.Disconnected;

            logger.Info("Socket was closed.");
        }

        /// <summary>
        /// Needs a successful Connect first, because it reads from sock. Each call starts its own
        /// loop with a fresh ReceiveState.
        /// </summary>
        public void StartReceive()
        {
            ReceiveState state = new ReceiveState(sock);

            sock.BeginReceive(
                state.buffer, 0, state.buffer.Length, 0,
                new AsyncCallback(ReceiveCallback), state);

            logger.Info("Start to watch management socket.");
        }

        /// <summary>
        /// Sends the command synchronously as ASCII with a trailing "\n" as terminator. Commands
        /// that start with "&gt;" are logged without their text.
        /// </summary>
        public void SendCommand(string command)
        {
            sock.Send(System.Text.Encoding.ASCII.GetBytes(command + "\n"));
            if (command.StartsWith(">"))
            {
                logger.Info("Send a management command.");
            }
            else
            {
                logger.Info("Send a management command. -> " + command);
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // Completes one asynchronous read, parses any complete lines and, unless the handler
            // is disconnected, queues the next read with the same state.
            ReceiveState state = (ReceiveState)ar.AsyncState;

            //Receive all data.
            int received_bytes_size = 0;
            try
            {
                // An exception here, for example after Close disposed the socket, ends the loop
                // and reports a disconnect.
                received_bytes_size = state.socket.EndReceive(ar);
            }
            catch (Exception)
            {
                logger.Warn("Management socket disconnected.");

                this.Status = AsyncManagementSocketHandler.StatusEnum.Disconnected;
                OnDisconnected(new AsyncManagementSocketDisconnectEventArgs("Management socket disconnected."));
                return;
            }

            // A zero-byte read means the peer shut the connection down in an orderly way.
            if (received_bytes_size <= 0)
            {
                logger.Warn("Management socket disconnected.");

                try
                {
                    state.socket.Close();
                }
                catch
                {
                    logger.Info("Management socket was closed forcibly.");
                }

                this.Status = StatusEnum.Disconnected;
                OnDisconnected(new AsyncManagementSocketDisconnectEventArgs("OpenVPN process may be shutdown forcibly."));
                return;
            }

            state.memory.Write(state.buffer, 0, received_bytes_size);

            try
            {
                // Lines are parsed only when no more bytes are queued on the socket. This way a
                // burst that arrives over several reads is split as one block.
                if (state.socket.Available == 0)
                {
                    byte[] data = state.memory.ToArray();
                    // The text is cut after the last newline. For bytes "ab\ncd", LastIndexOf
                    // gives 2, so end is 3, "ab" is parsed and "cd" is kept. With no newline at
                    // all, end is 0 and every byte is kept for the next read.
                    int end = Array.LastIndexOf(data, (byte)'\n') + 1;
                    string lines = System.Text.Encoding.Default.GetString(data, 0, end);

                    foreach (string line in lines.Split(new char[] { '\n' }))
                    {
                        if (line != string.Empty)
                        {
                            // Trim also removes a '\r' left before each "\n", and the leading '>'
                            // is then stripped.
                            string line2 = line.Replace("\n", string.Empty).Trim();
                            line2 = line2.TrimStart('>');
                            logger.Trace(line2);
                            // Example: "LOG:100,I,a,b" gives the items "100", "I" and "a,b". The
                            // limit of 3 keeps commas inside the message.
                            if (line2.IndexOf("LOG:") == 0)
                            {
                                string[] logItems = line2.Substring(4).Split(new char[] { ',' }, 3);
                                if (logItems.Length == 3)
                                {
                                    OnReceived(new AsyncManagementSocketReceivedEventArgs(line2, int.Parse(logItems[0]), logItems[1], logItems[2]));

                                }
                                else
                                {
                                    // Lines that do not fit the LOG format are passed on whole,
                                    // with time -1 and flag "0".
                                    OnReceived(new AsyncManagementSocketReceivedEventArgs(line2, -1, "0", line2));
                                }
                            }
                            else
                            {
                                OnReceived(new AsyncManagementSocketReceivedEventArgs(line2, -1, "0", line2));
                            }
                        }
                    }

                    // The bytes after the last newline are moved into a fresh stream, so a partial
                    // line is finished by the next read.
                    state.memory.Close();
                    state.memory = new MemoryStream();
                    state.memory.Write(data, end, data.Length - end);
                }
            }
            catch (ObjectDisposedException)
            {
                // Available throws this once the socket has been disposed, for example by Close,
                // so the loop stops quietly.
                return;
            }

            // Re-arming only while connected is what lets Close end the loop.
            if (this.Status != StatusEnum.Disconnected)
            {
                try
                {
                    // Continue watching management socket.
                    state.socket.BeginReceive(
                        state.buffer, 0, state.buffer.Length, 0,
                        new AsyncCallback(ReceiveCallback), state);
                }
                catch
                {
                    logger.Warn("Management socket was closed forcibly.");
                    return;
                }
            }
        }

        /// <summary>
        /// Carries the fixed text that ReceiveCallback picks for the kind of disconnect.
        /// </summary>
        public class AsyncManagementSocketDisconnectEventArgs : EventArgs
        {
            private string errorMessage = string.Empty;
            public AsyncManagementSocketDisconnectEventArgs(string errorMessage)
            {
                this.errorMessage = errorMessage;
            }
            public string ErrorMessage { get { return errorMessage; } }
        }

        public class AsyncManagementSocketReceivedEventArgs : EventArgs
        {
            private string response = string.Empty;
            private DateTime logtime;
            private int unixtime;
            private string message = string.Empty;
            private string flag = string.Empty;
            public AsyncManagementSocketReceivedEventArgs(string response, int unixtime, string flag, string message)
            {
                this.response = response;
                this.flag = flag;
                this.message = message;
                this.unixtime = unixtime;
                DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                // The seconds are added to an Unspecified-kind epoch, which ToLocalTime treats as
                // UTC. The non-LOG value -1 gives one second before the epoch, shown in local
                // time.
                this.logtime = unixEpoch.AddSeconds(unixtime).ToLocalTime();
            }
            public string Response { get { return response; } }
            public DateTime LogTime { get { return logtime; } }
            public int UnixTime { get { return unixtime; } }
            public string Message { get { return message; } }
            public string Flag { get { return flag; } }
        }
    }
}
