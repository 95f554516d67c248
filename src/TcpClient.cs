/*
 * Client side of the link. A shared instance connects to the server's port when it is constructed,
 * then sends raw byte buffers and reads one header per ReceiveMessge call, handing each header to
 * CClientProtocolFactory. Connection, receive and send failures are caught and logged inside the
 * class. Callers therefore get no exception or return value showing that an operation failed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Utility;

namespace NetWork
{
    public  class TcpClient
    {
        private static TcpClient instance;
        /// <summary>
        /// Same unlocked lazy singleton as the server; it targets the server's port 12345.
        /// </summary>
        public static TcpClient getInstance()
        {
            if (instance == null)
            {
                // The constructor connects at once, so the first getInstance call blocks until the
                // connect succeeds or fails.
                instance = new TcpClient(GetIP(), 12345);
            }
            return instance;
        }

        private static string GetIP()
        {
            IPHostEntry ipHost = Dns.GetHostEntry(Dns.GetHostName());
            // Only IPv4 addresses, which the IPv4 socket can reach, as in the server.
            ipHost.AddressList = Array.FindAll(ipHost.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
            // A single IPv4 address is returned as is. With two or more, index 1 is taken, for
            // example the second of two. With none, this throws IndexOutOfRangeException.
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

        private Socket socketClient = null;       //创建socket对象 一个面向ip 流传输的方式  Tcp 的协议形式

        #region Function

        /// <summary>
        /// This constructor leaves socketClient null, so sends and receives on such an instance
        /// fail into their catch blocks and are only logged.
        /// </summary>
        public TcpClient()
        {
            this.log = new Log();
        }

        /// <summary>
        /// Connects to the given address and port; any failure is only logged, leaving an
        /// unconnected socket.
        /// </summary>
        public TcpClient(string address, int port)
            : this()
        {
            try
            {
                // The socket is created before the address is parsed, so a bad address still
                // leaves a created, unconnected socket for stopSocket to close.
                this.initSocket();

                IPAddress ip = IPAddress.Parse(address);
                socketClient.Connect(ip, port); 
            }
 
            catch (Exception e)
            {
                this.log.Error("连接服务器失败！" + e.ToString());
            }
        }

        public void stopSocket()
        {
            try
            {
                if (this.socketClient != null)
                {
                    this.socketClient.Close();
                }
            }
            catch (Exception e)
            {
                this.log.Info("结束socket出现异常" + e.ToString());
            }
        }
        #endregion

        private void initSocket()
        {
            this.socketClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <summary>
        /// Reads one header per call; the caller calls it again for the next one.
        /// </summary>
        public void ReceiveMessge()
        {
            try
            {
                byte[] packBuffer = new byte[PackageHeader.PACKAGE_LEN];
                // A header cut short by the server closing throws here. The exception lands in the
                // catch below, so it is only logged.
                if (PackageHeader.receiveHeader(socketClient, packBuffer) != PackageHeader.PACKAGE_LEN)
                {
                    this.log.Error("接收包头有误");
                    throw new ApplicationException("接收包头有误");
                }
                PackageHeader header = new PackageHeader(packBuffer);
                //根据头文件的内容判断 适配处理的包型

                ITcpProtocol protocol = CClientProtocolFactory.selectProtocol(this.socketClient, header);
                if (protocol != null)
                {
                    // Run gets only the header bytes. Any data after the header stays unread on
                    // the socket, which the handler also holds.
                    protocol.Run(packBuffer);
                }
                else
                {
                    log.Info("无通信协议");
                }
            }
            catch (System.Exception exception)
            {
                this.log.Error("通信出错！" + exception.Message);
            }
        }

        public void SendMessge(byte[] buffer)
        {
            try
            {
                // A sent count that differs from buffer.Length throws into the catch below, so the
                // caller sees nothing.
                if (socketClient.Send(buffer) != buffer.Length)
                {
                    this.log.Error("发送数据包出错");
                    throw new ApplicationException("发送数据包出错");
                }
            }
            catch (System.Exception exception)
            {
                this.log.Error("通信出错！" + exception.Message);
            }
        }

    }

}
