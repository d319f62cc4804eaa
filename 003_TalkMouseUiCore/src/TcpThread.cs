/*
 * Runs a TCP listener on the address from MdnsThread.GetIpAddress and the current port, in one of
 * two modes chosen at construction. In action mode it accepts one device at a time and stops
 * listening while connected. Text from that device is decoded as UTF-8 and handed to
 * ActionHandler.Handle, and a background task writes commands queued by SendCommand back over the
 * same stream. When the connection ends, UI state is reset and the loop goes back to accepting. In
 * health mode each accepted client gets its own thread that writes "hi" once a second, until an
 * action connection is flagged or ForceDisconnect is called.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WindowsInput.Native;

namespace TalkMouseUiCore {
    public class TcpThread {
        TcpListener server;
        NetworkStream stream;
        UiHandler uiRef;
        public int port;
        public bool isQuiet;
        const int BUFFER_SIZE = 1000000;
        /// <summary>
        /// Also used as the sleep time in milliseconds between heartbeats in HealthReply, so each
        /// health client gets one message per second.
        /// </summary>
        const int SMALL_BUFFER = 1000;
        const int MAX_PORT = 65535;
        public static readonly int INITIAL_PORT = 13002;
        /// <summary>
        /// Static, so every instance shares it: the action listener sets it, and health listeners
        /// read it to end their accept loop.
        /// </summary>
        static bool staticHasActionConnection = false;
        /// <summary>
        /// Outgoing text waiting to be sent. SendCommand appends to it under sendLock, and the send
        /// task writes all of it in one call and then empties it.
        /// </summary>
        string toSend = "";
        readonly object sendLock = new object();
        bool isAction;
        bool isForceDisconnect;
        public TcpThread(ref UiHandler uiRef, int initialPort, bool isAction = true) {
            port = initialPort;
            InitTcpListener();
            this.uiRef = uiRef;
            this.isAction = isAction;
            stream = null;
        }
        public void ThreadProc() {
            TcpListen();
        }
        /// <summary>
        /// For example, 65534 becomes 65535, which reaches MAX_PORT and wraps to INITIAL_PORT, so
        /// 65535 is never used. Only the number changes here; InitTcpListener must run again to
        /// bind the listener to the new port.
        /// </summary>
        public void IncrementPort() {
            port++;
            if (port >= MAX_PORT) {
                port = INITIAL_PORT;
            }
        }
        public void SendCommand(string command, params string[] args) {
            lock (sendLock) {
                toSend += CommandToMobile.Create(command, args);
            }
        }
        public void InitTcpListener() {
            isForceDisconnect = false;
            IPAddress ipAddress = IPAddress.Parse(MdnsThread.GetIpAddress());
            server = new TcpListener(ipAddress, port);
        }
        public string GetTcpPort() {
            string endpoint = server?.LocalEndpoint?.ToString() ?? "";
            if (endpoint.Length == 0) {
                return "";
            }
            return endpoint.Split(':')[^1];
        }
        /// <summary>
        /// In action mode the stream is also closed, so an open connection is torn down and not
        /// only the listener. In health mode the flag ends the accept loop once the current accept
        /// returns.
        /// </summary>
        public void ForceDisconnect() {
            server.Stop();
            if (isAction) {
                staticHasActionConnection = false;
                stream?.Close();
            }
            else {
                isForceDisconnect = true;
            }
        }
        public void TcpListen() {
            if (isAction) {
                TcpListenAction();
            }
            else {
                TcpListenHealth();
            }
        }
        void TcpListenAction() {
            byte[] buffer = new byte[BUFFER_SIZE];
            char[] chars = new char[BUFFER_SIZE];
            int bytesRead;
            try {
                while (true) {
                    // Listening restarts here on each pass, because it is stopped once a client is
                    // accepted.
                    server.Start();
                    using TcpClient client = server.AcceptTcpClient();
                    client.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.KeepAlive,
                        true
                    );
                    staticHasActionConnection = true;
                    uiRef.trayRef.UpdateConnectionStatus(true);
                    if (!isQuiet) {
                        uiRef.QueueNotification(
                            "デバイス接続成功",
                            "デバイスの接続に成功しました。",
                            false
                        );
                    }
                    server.Stop();
                    stream = client.GetStream();
                    // 送信ループはこの接続の間だけ回す
                    CancellationTokenSource sendCanceller = new CancellationTokenSource();
                    // 読み込みの境目で切れた文字は次の読み込みと合わせて読む
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    try {
                        // The send task runs until the cancel in finally. Writing and clearing
                        // happen under sendLock, so text appended by SendCommand during a write is
                        // kept for the next pass.
                        Task.Run(() => {
                            while (!sendCanceller.IsCancellationRequested) {
                                if (toSend.Length > 0) {
                                    lock (sendLock) {
                                        Byte[] dataToSend = Encoding.UTF8.GetBytes(toSend);
                                        stream.Write(dataToSend, 0, dataToSend.Length);
                                        toSend = "";
                                    }
                                }
                            }
                        });
                        // Read returns 0 when the device closes the connection, which leaves the
                        // loop and runs the cleanup in finally before the next accept.
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0) {
                            // The decoder holds back an unfinished multi-byte sequence. For
                            // example, a 3-byte character split 2 and 1 across two reads comes out
                            // whole on the second read.
                            string action = new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                            ActionHandler.Handle(action, ref uiRef);
                        }
                    }
                    catch (System.IO.IOException) {
                    }
                    finally {
                        sendCanceller.Cancel();
                        uiRef.ClearPermissions();
                        uiRef.previewRef.UpdatePermissions();
                        staticHasActionConnection = false;
                        uiRef.trayRef.UpdateConnectionStatus(false);
                        uiRef.QueueNotification(
                            "デバイスが切断されました",
                            "デバイスが画面ロックされているか、パソコンとデバイスが同じネットワークに接続されているかを確認してください。",
                            true
                        );
                        uiRef.imageLoadingRef.ToggleVisibility(false);
                        uiRef.trayRef.SetConnectedDeviceName("");
                    }
                }
            }
            catch (SocketException e) {
                // A message containing WSACancelBlockingCall ends the method without a restart.
                // Any other socket error asks uiRef to restart on a new port.
                bool isError = e.Message.Contains("WSACancelBlockingCall");
                if (!isError) {
                    uiRef.RestartWithNewPort();
                }
            }
        }
        /// <summary>
        /// Because this is async void, the caller regains control at the first await that does not
        /// complete at once, and it cannot await this method or catch its exceptions.
        /// </summary>
        async void TcpListenHealth() {
            try {
                server.Start();
                // Both flags are checked only after each accept completes.
                while (!staticHasActionConnection && !isForceDisconnect) {
                    TcpClient client = await server.AcceptTcpClientAsync();
                    Thread t = new Thread(HealthReply);
                    t.Start(client);
                }
            }
            catch (SocketException) {
            }
            finally {
                server.Stop();
            }
        }
        void HealthReply(object? clientArg) {
            if (clientArg == null) {
                return;
            }
            TcpClient client = (TcpClient)clientArg;
            client.Client.SetSocketOption(
                SocketOptionLevel.Socket,
                SocketOptionName.KeepAlive,
                true
            );
            NetworkStream stream = client.GetStream();
            try {
                // The loop ends only when Write throws, for example once the client has gone. The
                // exception is dropped and the stream is disposed.
                while (true) {
                    Byte[] dataToSend = Encoding.ASCII.GetBytes("hi");
                    stream.Write(dataToSend, 0, dataToSend.Length);
                    Thread.Sleep(SMALL_BUFFER);
                }
            }
            catch (Exception) {
            }
            finally {
                stream.Dispose();
            }
        }
    }
}
