/*
 * Base for per-command handlers. A factory builds one from the connected socket and the parsed
 * header, and the receiving code then calls Run with the raw header bytes.
 */
using System.Net.Sockets;
using Utility;

namespace NetWork
{
    public abstract class ITcpProtocol
    {
        protected Socket socket;
        protected PackageHeader header;
        protected Log log = null;

        /// <summary>
        /// Each handler gets its own Log instance.
        /// </summary>
        public ITcpProtocol(Socket socket, PackageHeader header)
        {
            this.socket = socket;
            this.header = header;

            this.log = new Log();
        }
         /// <summary>
        /// 接收消息
        /// </summary>
        public abstract void receiveMessage();

        /// <summary>
        /// 向客户端发送命令
        /// </summary>
        public abstract void sendMessage();

        /// <summary>
        /// 处理接收到的数据包
        /// </summary>
        /// <param name="buffer"></param>
        public abstract void Run(byte[] buffer);
    }
}
