using System;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZennoVex
{
    public enum ClientState
    {
        Disconnect,
        Connect
    }

    public class SocketClient
    {
        private string strSockError;
        //Delegate
        public delegate void Close_Delegate();
        public delegate void Connect_Delegate();
        public delegate void DataReceived_Delegate(string Data);
        public delegate void Disconnect_Delegate();
        public delegate void SocketError_Delegate(string ex);

        //Event
        public event Close_Delegate CloseEvent;
        public event Connect_Delegate ConnectEvent;
        public event DataReceived_Delegate DataArrivalEvent;
        public event Disconnect_Delegate DisconnectEvent;
        public event SocketError_Delegate ErrorEvent;

        //Variable
        private bool deleteFlag = false;
        private Socket Sck;
        private string ip;
        private int port;
        public ClientState SckState { get; private set; }
        private Thread ReceiveTd;
        private Thread CheckConnect;
        private object lock_checkConnect = new object();
        private object lock_checkOp = new object();

        //Receive Buuffer
        private uint readDataLen = 1024;
        private byte[] buffer = new byte[1024];

        public SocketClient()
        {
            Sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            CheckConnect = new Thread(new ThreadStart(CheckConnectProc));
            CheckConnect.IsBackground = true;
            CheckConnect.Start();
        }

        public SocketClient(string IP, int port)
        {
            ip = IP;
            this.port = port;
            Sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            CheckConnect = new Thread(new ThreadStart(CheckConnectProc));
            CheckConnect.IsBackground = true;
            CheckConnect.Start();
        }

        ~SocketClient()
        {
            // Setting deleteFlag ends the watcher loop, and the 5 ms sleep gives that thread a
            // moment to leave it.
            deleteFlag = true;
            Thread.Sleep(5);
            if (ClientState.Connect == this.SckState)
            {
                this.Sck.Shutdown(SocketShutdown.Both);
                this.Sck.Disconnect(true);
                this.Sck.Close();
                this.SckState = ClientState.Disconnect;
            }
            CloseEvent?.Invoke();
        }
        public bool SendData(string data)
        {
            if (ClientState.Disconnect == this.SckState)
            {
                return false;
            }
            try
            {
                // The text is encoded with code page 28591. The method returns true when at least
                // one byte was written.
                if (0 < Sck.Send(Encoding.GetEncoding(28591).GetBytes(data)))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // After a send failure, the socket is replaced and the state is set to Disconnect,
                // so the caller must connect again. No event is raised here.
                strSockError = ex.ToString();
                this.Sck.Shutdown(SocketShutdown.Both);
                this.Sck.Disconnect(true);
                this.Sck.Close();
                this.Sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this.SckState = ClientState.Disconnect;
                return false;
            }
        }

        /// <summary>
        /// 切斷 socket 連線
        /// <para>切斷完畢，會觸發 CloseEvent</para>
        /// </summary>
        public void Socket_Close()
        {
            // lock_checkOp keeps close and connect from running together. Calling this while
            // already disconnected does nothing and raises no CloseEvent.
            lock (lock_checkOp)
            {
                if (ClientState.Disconnect == this.SckState)
                {
                    return;
                }

                // The state goes first, so that the watcher and the receive callback do not take
                // this shutdown for a link dropped by the device.
                this.SckState = ClientState.Disconnect;
                this.Sck.Shutdown(SocketShutdown.Both);
                this.Sck.Disconnect(true);
                this.Sck.Close();
                this.Sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                CloseEvent?.Invoke();
            }
        }

        /// <summary>
        /// 使用指定的 connect IP 和 port，並建立 socket connection
        /// <para>丟入與 device 之間能夠正常 communiclation 的 network information（三次） ：
        /// Device IP : "192.168.1.2", Port : 10005, 1. cable 2. direct link 3. switch network segment
        /// </para>
        /// <para>建立 socket 之後，如果成功，會觸發 ConnectEvent</para>
        /// <para>或是失敗，會觸發 ErrorEvent，上層可依此機制來構建 software 的 auto connect 迴圈</para>
        /// </summary>
        [DebuggerStepThrough]
        public void Socket_Connect()
        {
            try
            {
                lock (lock_checkOp)
                {
                    // A live link is shut down first. Every connect then replaces the socket with a
                    // fresh one, because a closed or dropped Socket object cannot connect again.
                    if (ClientState.Connect == this.SckState || this.Sck.Connected)
                    {
                        // As in Socket_Close, the state goes first.
                        this.SckState = ClientState.Disconnect;
                        this.Sck.Shutdown(SocketShutdown.Both);
                        this.Sck.Disconnect(true);
                    }
                    this.Sck.Close();
                    this.Sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // The state is set to Connect only once the link is up: until then the socket
                    // may poll readable (not yet connecting, or refused), and the watcher would
                    // report a dropped link.
                    IAsyncResult result = Sck.BeginConnect(new IPEndPoint(IPAddress.Parse(ip), port), new AsyncCallback(connectedCallback), Sck);
                    // This waits at most 3000 ms. A timeout is detected only through
                    // Sck.Connected, not through the result of the wait.
                    result.AsyncWaitHandle.WaitOne(3000, true);
                    if (!Sck.Connected)
                    {
                        this.SckState = ClientState.Disconnect;
                        this.Sck.Close();
                        this.Sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        //刻意當作 error，讓上層知道 conncet 沒有成功，就可以做 auto-connect machanism
                        throw new Exception("Fail to connect, please try to reset power with server device.");
                    }

                    this.SckState = ClientState.Connect;
                    ConnectEvent?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the timeout thrown above, is reported only through
                // ErrorEvent. Nothing is thrown to the caller, which can retry from that event.
                ErrorEvent?.Invoke(ex.Message);
            }
        }
        /// <summary>
        /// 使用指定的 connect IP 和 port，並建立 socket connection
        /// <para>丟入與 device 之間能夠正常 communiclation 的 network information（三次） ：
        /// Device IP : "192.168.1.2", Port : 10005, 1. cable 2. direct link 3. switch network segment
        /// </para>
        /// <para>建立 socket 之後，如果成功，會觸發 ConnectEvent </para>
        /// <para>或是失敗，會觸發 ErrorEvent，上層可依此機制來構建 software 的 auto connect 迴圈</para>
        /// </summary>
        /// <param name="IP">TCP Server IP Address</param>
        /// <param name="port">TCP Server Port number</param>
        public void Socket_Connect(string IP, int port)
        {
            ip = IP;
            this.port = port;
            Socket_Connect();
        }
        /// <summary>
        /// 以同步方式持續接收 socket 傳來的資料
        /// </summary>
        private void ReceiveProc()
        {
            try
            {
                int Length;
                byte[] buffer = new byte[readDataLen];
                string str;
                // This loops until the state leaves Connect. A zero-length read still raises
                // DataArrivalEvent with an empty string.
                while (this.SckState == ClientState.Connect)
                {
                    Length = Sck.Receive(buffer);
                    str = Encoding.GetEncoding(28591).GetString(buffer, 0, Length);
                    DataArrivalEvent?.Invoke(str);
                    Thread.Sleep(0);
                }
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// 測試斷線與否
        /// </summary>
        private void CheckConnectProc()
        {
            while (!deleteFlag)
            {
                // TryEnter skips this round instead of blocking while OnReceiveCallback holds the
                // same lock. The watcher and the receive callback therefore never change SckState
                // at the same time.
                if (Sck != null && Monitor.TryEnter(lock_checkConnect))
                {
                    try
                    {
                        // The read poll returns true when data is waiting or when the peer has
                        // closed. With zero bytes available, that means the link is closed. The
                        // check runs twice, each poll waiting up to 2000 microseconds, and only
                        // while the state is Connect. This keeps a single readable-but-empty
                        // result from raising DisconnectEvent.
                        if ((Sck.Poll(2000, SelectMode.SelectRead) && (Sck.Available == 0)
                            && this.SckState == ClientState.Connect)
                            && (Sck.Poll(2000, SelectMode.SelectRead) && (Sck.Available == 0)))
                        {
                            this.SckState = ClientState.Disconnect;
                            DisconnectEvent?.Invoke();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Socket_Connect and Socket_Close close the socket that this round may be
                        // polling. That is no error of the link.
                    }
                    catch (Exception ex)
                    {
                        ErrorEvent?.Invoke(ex.ToString());
                    }
                    finally
                    {
                        Monitor.Exit(lock_checkConnect);
                    }
                }

                // The watcher checks about every 100 ms until deleteFlag is set. As a background
                // thread, it does not keep the process alive.
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// BeginConnect 的 Callback 函式
        /// </summary>
        /// <param name="iar"></param>
        private void connectedCallback(IAsyncResult iar)
        {
            lock (lock_checkOp)
            {
                Socket client = iar.AsyncState as Socket;
                // Socket_Connect has already closed and reported a socket that it gave up on.
                if (client != this.Sck)
                    return;
                try
                {
                    client.EndConnect(iar);
                    StartReceive();
                }
                catch (Exception ex)
                {
                    ErrorEvent?.Invoke(ex.ToString());
                }
            }
        }

        /// <summary>
        /// 持續不斷接收 socket 傳來的資料
        /// </summary>
        private void StartReceive()
        {
            Sck.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(OnReceiveCallback), Sck);
        }
        /// <summary>
        /// BeginReceive 的 Callback 函式
        /// </summary>
        /// <param name="ar"></param>
        private void OnReceiveCallback(IAsyncResult ar)
        {
            try
            {
                lock (lock_checkConnect)
                {
                    //此時的 socket 是關閉狀態，表示不需要接收資料
                    if (ClientState.Disconnect == SckState)
                        return;

                    //取出此次的 socket connection 來接收資料
                    // A receive on a socket that has since been replaced is left alone.
                    Socket rx_sock = ar.AsyncState as Socket;
                    if (null == rx_sock || rx_sock != this.Sck)
                        return;

                    //收到的資料大於 0，在進入這個 callback 函式前，如果網路斷了，
                    //這裡會收到大小為 0 的資料，這時應該要把自己目前的 socket 關閉
                    int rx_len = rx_sock.EndReceive(ar);
                    // A zero-length read means the peer closed the link. DisconnectEvent fires
                    // only if the socket still reports Connected.
                    if (0 < rx_len)
                    {
                        byte[] data = new byte[rx_len];
                        // The received bytes are copied out because the shared buffer is cleared
                        // and reused for the next receive in finally.
                        Array.ConstrainedCopy(buffer, 0, data, 0, rx_len);
                        string str = Encoding.GetEncoding(28591).GetString(data, 0, rx_len);
                        DataArrivalEvent?.Invoke(str);
                    }
                    else if (Sck.Connected)
                    {
                        this.SckState = ClientState.Disconnect;
                        DisconnectEvent?.Invoke();
                    }
                }
            }
            catch (SocketException e)
            {
                //紀錄目前 lib 所發生錯誤的原因
                strSockError = e.ToString();

                //如果不是正常關閉，就會發生錯誤
                if (10054 == e.ErrorCode)
                {
                    // For this error code, the socket is replaced, the state set to Disconnect and
                    // DisconnectEvent raised. Other socket errors fall through to finally.
                    this.Sck.Shutdown(SocketShutdown.Both);
                    this.Sck.Disconnect(true);
                    this.Sck.Close();
                    this.Sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    this.SckState = ClientState.Disconnect;
                    DisconnectEvent?.Invoke();

                    return;
                }
            }
            finally
            {
                // finally runs on every path, including the early returns, so the next receive is
                // issued only while Sck is still connected, SckState is still Connect and Sck is
                // the socket of this receive.
                Array.Clear(buffer, 0, buffer.Length);
                if (Sck.Connected && ClientState.Connect == SckState && ar.AsyncState == Sck)
                {
                    try
                    {
                        Sck.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(OnReceiveCallback), Sck);
                    }
                    catch (Exception ex)
                    {
                        strSockError = ex.ToString();
                        this.Sck.Shutdown(SocketShutdown.Both);
                        this.Sck.Disconnect(true);
                        this.Sck.Close();
                        this.Sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        this.SckState = ClientState.Disconnect;
                    }
                }
            }
        }
    }
}
