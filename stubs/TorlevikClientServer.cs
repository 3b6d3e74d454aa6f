// Stands in for the maker's TCP client/server library (TorlevikClientServer), which can't be had:
// a real TCP server on all addresses of its port, exchanging UTF-8 text messages that end with
// the client's delimiter.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TorlevikClientServer
{
    /// <summary>Asked for each new client; false closes its connection.</summary>
    public delegate bool ClientEvent(Server serv, ClientInfo new_client);
    public delegate void ConnectionRead(ClientInfo ci, string text);
    public delegate void ConnectionClosed(ClientInfo ci);

    public class Server
    {
        readonly TcpListener listener;
        readonly ClientEvent clientEvent;
        readonly List<ClientInfo> clients = new List<ClientInfo>();

        public int Port { get; }

        public Server(int port, ClientEvent clientEvent)
        {
            this.clientEvent = clientEvent;
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    ClientInfo client = new ClientInfo(listener.AcceptSocket());
                    if (!clientEvent(this, client))
                    {
                        client.Close();
                        continue;
                    }
                    lock (clients) clients.Add(client);
                    new Thread(() =>
                    {
                        client.Read();
                        lock (clients) clients.Remove(client);
                    }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }         // the listener was stopped
            catch (ObjectDisposedException) { }
        }

        /// <summary>Stops listening and ends every client.</summary>
        public void Close()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (ClientInfo client in clients) client.Close();
            }
        }
    }

    public class ClientInfo
    {
        public Socket Socket { get; }
        public string Delimiter { get; set; } = "";
        public event ConnectionRead OnRead;
        public event ConnectionClosed OnClose;

        internal ClientInfo(Socket socket)
        {
            Socket = socket;
        }

        /// <summary>Raises OnRead once per message until the peer or Close ends the connection, then OnClose.</summary>
        internal void Read()
        {
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[8192];
            char[] chars = new char[buffer.Length];
            StringBuilder received = new StringBuilder();
            try
            {
                int n;
                while ((n = Socket.Receive(buffer)) > 0)
                {
                    received.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                    int end;
                    while (received.Length > 0 && (end = string.IsNullOrEmpty(Delimiter) ? received.Length : received.ToString().IndexOf(Delimiter, StringComparison.Ordinal)) >= 0)
                    {
                        string message = received.ToString(0, end);
                        received.Remove(0, Math.Min(received.Length, end + (Delimiter?.Length ?? 0)));
                        OnRead?.Invoke(this, message);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            OnClose?.Invoke(this);
            Close();
        }

        /// <summary>Writes the text followed by the delimiter.</summary>
        public void Send(string text)
        {
            Socket.Send(Encoding.UTF8.GetBytes(text + Delimiter));
        }

        internal void Close()
        {
            try { Socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
            Socket.Close();
        }
    }
}
