/*
 * Pairs a client number with its TcpClient; both are set only in the public constructor and
 * nothing in the class changes them afterwards.
 */
using System.Net.Sockets;

namespace HTTPProxy
{
    public class ClientSpec
    {
        private ClientSpec() { }

        public ClientSpec(
            int clientNumber,
            TcpClient client)
        {
            this.ClientNumber = clientNumber;
            this.Client = client;
        }

        internal int ClientNumber { get; private set; }

        internal TcpClient Client { get; private set; }
    }
}
