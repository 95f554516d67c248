/*
 * Listening side of the link. A shared instance binds and listens on the host's IPv4 address at
 * port 12345, run starts a thread that accepts connections, and each accepted socket goes to a
 * thread-pool worker. The worker reads one PackageHeader, asks ProtocolFactory for a handler, runs
 * it and closes the connection, so each connection carries one request. bindAddress records
 * whether binding and listening succeeded and gates the accept loop, and stopSocket clears
 * isListening to end that loop. The calls go in order: construct, run, then stopSocket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Utility;

namespace NetWork
{
    internal class BytesAndString
    {
        public byte[] buffer = new byte[1000];
    }

    public class TcpServer
    {
        private static TcpServer instance;
        public static TcpServer getInstance()
        {
            if (instance == null)
            {
                // Tracing the constructors: the (address, port) overload listens with a backlog of
                // 2048. This overload then sets serverNumber to 10 after Listen, so ServerNunber
                // reads 10 while the backlog stays 2048.
                instance = new TcpServer(GetIP(),12345,10);
            }
            return instance;
        }

        /// <summary>
        /// Of the host's IPv4 addresses, which the IPv4 socket can bind, the second is chosen when
        /// there are several; none throws IndexOutOfRangeException.
        /// </summary>
        private static string GetIP()
        {
            IPHostEntry ipHost = Dns.GetHostEntry(Dns.GetHostName());
            ipHost.AddressList = Array.FindAll(ipHost.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipHost.AddressList.Length == 1)
            {
                return ipHost.AddressList[0].ToString();
            }
            else
            {
                return ipHost.AddressList[1].ToString();
            }

        }

        private Log log = null;

        private Socket socketServer = null;       //创建socket对象 一个面向ip 流传输的方式  Tcp 的协议形式
        private int serverNumber = 0;
        /// <summary>
        /// Setting this after construction changes only the stored number, not the backlog already
        /// given to Listen.
        /// </summary>
        public int ServerNunber
        {
            get { return this.serverNumber; }
            set { this.serverNumber = value; }
        }

        private System.Threading.Thread listenThd = null;
        /// <summary>
        /// listenThread reads this; false means the accept loop never starts.
        /// </summary>
        bool bindAddress = false;
        bool isListening = true;

        public TcpServer()
        {
            this.log = new Log();
        }

        public TcpServer(string address, int port)
            : this()
        {
            try
            {
                this.initSocket(address, port);
                this.serverNumber = 2048;
                // This is set before Listen, so a Listen failure lands in the catch, which clears
                // it again. A Bind failure in initSocket does the same.
                this.bindAddress = true;
                socketServer.Listen(this.serverNumber);
            }
            catch (Exception e)
            {
                this.log.Error("侦听socket端口失败！" + e.ToString());
                this.bindAddress = false;
            }
        }

        public TcpServer(string address, int port,int num)
            : this(address,port)
        {
            try
            {
                serverNumber = num;
            }
            catch (Exception e)
            {
                this.log.Error("侦听socket端口失败！" + e.ToString());
                this.bindAddress = false;
            }
        }

        //创建监视线程 
        public void run()
        {
            // Each call starts a new listen thread on the same socket. If construction failed, the
            // thread exits at once.
            this.listenThd = new System.Threading.Thread(new System.Threading.ThreadStart(this.listenThread));
            if (this.listenThd != null)
            {
                this.listenThd.Start();
            }
        }

        public void stopSocket()
        {
            try
            {
                if (this.socketServer != null)
                {
                    // The flag is cleared first, so the exception with which closing unblocks
                    // Accept ends the listen loop.
                    this.isListening = false;

                    this.socketServer.Close();
                }
            }
            catch (Exception e)
            {
                this.log.Info("结束socket出现异常" + e.ToString());
            }
        }

        private void initSocket(string address, int port)
        {
            this.socketServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The option is set before Bind, which it has to precede to affect the bind.
            this.socketServer.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);//设置端口重用   
            IPAddress ip = IPAddress.Parse(address);
            IPEndPoint endPoint = new IPEndPoint(ip, port);
            this.socketServer.Bind(endPoint);
        }

        //侦听线程
        private void listenThread()
        {
            if (this.bindAddress)
            {
                while (this.isListening)
                {
                    try
                    {
                        // This blocks until a client connects. stopSocket's Close makes it throw,
                        // and with isListening already false the loop exits without logging.
                        Socket acceptSocket = this.socketServer.Accept();
                        string ip = ((System.Net.IPEndPoint)acceptSocket.RemoteEndPoint).Address.ToString();
                        this.log.Info("接收到请求" + ip);
                        // The thread pool runs requestDisposal with the accepted socket, so the
                        // accept loop goes straight back to Accept.
                        if (!System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(requestDisposal), acceptSocket))
                        {
                            log.Error("处理请求失败！");
                        }
                    }
                    catch (Exception e)
                    {
                        if (this.isListening)
                        {
                            this.log.Error("接收请求出错！" + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 处理请求
        /// </summary>
        /// <param name="s"></param>
        private void requestDisposal(Object s)
        {
            System.Net.Sockets.Socket clientSocket = (System.Net.Sockets.Socket)s;
            try
            {
                // Each request gets a fresh buffer, since workers run concurrently on pool
                // threads.
                byte[] packBuffer = new byte[PackageHeader.PACKAGE_LEN];
                if (PackageHeader.receiveHeader(clientSocket, packBuffer) != PackageHeader.PACKAGE_LEN)
                {
                    this.log.Error("接收包头有误");
                    throw new ApplicationException("接收包头有误");
                }
                PackageHeader header = new PackageHeader(packBuffer);
               //根据头文件的内容判断 适配处理的包型

                ITcpProtocol protocol = ProtocolFactory.selectProtocol(clientSocket, header);
                if (protocol != null)
                {
                    // Run receives only the header bytes. Any body is left on clientSocket for the
                    // handler, which must read it before the finally block closes the socket.
                    protocol.Run(packBuffer);
                }
                else
                {
                    log.Info("无通信协议");
                }
               
            }
            catch (System.Exception exception)
            {
                // Any failure, including a short header, ends here and is logged, and the
                // connection still closes.
                this.log.Error("通信出错！" + exception.Message);
            }
            finally
            {
                // The request is handled, so its connection is closed.
                clientSocket.Close();
            }
        }

    }
}
