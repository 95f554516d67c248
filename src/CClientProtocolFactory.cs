/*
 * Picks the handler for a header that TcpClient received, keyed on its command code. Each branch,
 * JOINGAMECmd included, leaves the result null, so the caller logs that no protocol exists.
 */
using Utility;

namespace NetWork
{
    class CClientProtocolFactory
    {
        /// <summary>
        /// 产生相应的协议
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static ITcpProtocol selectProtocol(System.Net.Sockets.Socket socket, PackageHeader header)
        {
            ITcpProtocol pro = null;
            switch (header.Cmd)
            {
                case SystemCmd.JOINGAMECmd:
                    break;
                default:
                    break;
            }

            return pro;
        }
    }
}
