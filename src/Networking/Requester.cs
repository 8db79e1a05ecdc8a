using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Client.Networking.Packages;
using Client.Networking.Handlers;
using Newtonsoft.Json;

namespace Client.Networking
{
    public static class RemoteSettings
    {
        /// <summary>
        /// Must parse as an IP address; Initialize uses IPAddress.Parse, so a host name here
        /// throws.
        /// </summary>
        public static string remoteHostName = "203.0.113.10";
        public static int serverPort = 80;
    }

    public class Requester : SocketBase
    {
        protected static Requester instance;

        /// <summary>
        /// Created and initialized on first use; the main and listener threads both reach it, and
        /// the first access is not locked.
        /// </summary>
        public static Requester Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Requester();
                    instance.Initialize();
                }
                return instance;
            }

            private set
            {
                instance = value;
            }
        }

        /// <summary>
        /// Sends the "CommandingPackage" to the server and if "wantAnswer", collects the "RespondingPackage", else it returns null.
        /// </summary>
        /// <param name="request">The "CommandingPackage" that gets sent to the server to process.</param>
        /// <param name="wantAnswer">A boolean that tells us if we want a response back. </param>
        /// <returns>Returns a RespondingPackage is wantAnswer is true, else it returns a null value.</returns>
        public RespondingPackage SendRequest(CommandingPackage request, bool wantAnswer = true)
        {
            // Sent as ASCII; characters outside that range become '?' on the wire.
            string jsonString = JsonConvert.SerializeObject(request);
            Byte[] sendBytes = Encoding.ASCII.GetBytes(jsonString);

            m_connection.SendTo(sendBytes, m_remoteEndPoint);

            if (wantAnswer)
                return WaitForResponse();

            return null;
        }

        /// <summary>
        /// Receive buffers are 1024 bytes; a larger datagram is cut, and its JSON cannot be parsed.
        /// </summary>
        private RespondingPackage WaitForResponse()
        {
            Byte[] receiveBytes = new Byte[1024];
            System.Threading.Thread.Sleep(200); //Small pause to sync the Listening thread vs the main thread

            EndPoint senderEndPoint = new IPEndPoint(IPAddress.Any, 0);
            // Peeks so the datagram stays queued until its type and sender are known.
            m_connection.ReceiveFrom(receiveBytes, SocketFlags.Peek, ref senderEndPoint); //We peek first, to see which package it is.
            while (!senderEndPoint.Equals(m_remoteEndPoint)) //Datagrams that do not come from the server are dropped.
            {
                m_connection.ReceiveFrom(receiveBytes, SocketFlags.None, ref senderEndPoint);
                // Cleared so old bytes do not linger past the next, shorter datagram before its
                // text is decoded.
                Array.Clear(receiveBytes, 0, receiveBytes.Length);
                senderEndPoint = new IPEndPoint(IPAddress.Any, 0);
                m_connection.ReceiveFrom(receiveBytes, SocketFlags.Peek, ref senderEndPoint);
            }
            // TrimEnd drops the zero padding of the fixed buffer before JSON parsing.
            var packageProcessString = Encoding.ASCII.GetString(receiveBytes).TrimEnd('\0'); //As we know receiveBytes is binary type, we make it to a string
            // The type is told by searching for the field name "Resonse" in the JSON; with its quotes
            // and colon, as a quote inside a string value is always escaped, chat text can't match.
            if (packageProcessString.Contains("\"Resonse\":")) //If the message is of type "Respones" we process it as such.
            {
                m_connection.Receive(receiveBytes, SocketFlags.None);
                return JsonConvert.DeserializeObject<RespondingPackage>(packageProcessString);
            }
            else if (packageProcessString.Contains("\"Command\":")) //If the message is of type "Commanding" we process it as such.
            {
                m_connection.Receive(receiveBytes, SocketFlags.None); //read until there is an error or no more messages.

                CommandingPackage commandingPackage = JsonConvert.DeserializeObject<CommandingPackage>(packageProcessString);

                // A command that arrives while an answer is awaited is handled here, and the wait
                // goes on for the answer.
                ServerCommandHandler.Instance.ProcessCommand(commandingPackage);
                return WaitForResponse();
            }
            return null;
        }


        //Boolean controlling the listening loop
        private bool m_listeningTarget = false;

        //Boolean saying that the loop is currently active
        private bool m_isListening = false;

        /// <summary>
        /// Start the recurring listening loop.
        /// </summary>
        public void StartListening()
        {
            m_listeningTarget = true;
            Listen();
        }

        /// <summary>
        /// Cancel the recurring listening loop, runs in main thread
        /// </summary>
        public void StopListening()
        {
            m_listeningTarget = false;
        }

        /// <summary>
        /// Listen() waits for incoming messages and processes these messages
        /// should be run in a separate thread.
        /// </summary>
        public void Listen()
        {
            // Blocks on ReceiveFrom; a stop request only takes effect once the next datagram
            // arrives.
            m_isListening = true;

            try
            {
                while (m_listeningTarget)
                {
                    Byte[] receiveBytes = new Byte[1024];
                    EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                    m_connection.ReceiveFrom(receiveBytes, SocketFlags.Peek, ref remoteEndPoint);

                    // Returns without reading the peeked datagram, leaving it queued for
                    // WaitForResponse.
                    if (!m_listeningTarget) //This checks if we were supposed to stop listening before a packet was received.
                    {
                        m_isListening = false;
                        return;
                    }

                    if (!remoteEndPoint.Equals(m_remoteEndPoint)) //Datagrams that do not come from the server are dropped.
                    {
                        m_connection.ReceiveFrom(receiveBytes, SocketFlags.None, ref remoteEndPoint);
                        continue;
                    }

                    var packageProcessString = Encoding.ASCII.GetString(receiveBytes).TrimEnd('\0');

                    // Datagrams from the server that are not commands are read and dropped: while the
                    // listener runs, no answer is awaited.
                    if (packageProcessString.Contains("\"Command\":"))
                    {
                        //We're now listening for CommandingPackages comming in.
                        m_connection.ReceiveFrom(receiveBytes, SocketFlags.None, ref remoteEndPoint);
                        CommandingPackage commandingPackage = JsonConvert.DeserializeObject<CommandingPackage>(packageProcessString);
                        //Send the command into the command-handler
                        ServerCommandHandler.Instance.ProcessCommand(commandingPackage);
                    }
                    else
                        m_connection.ReceiveFrom(receiveBytes, SocketFlags.None, ref remoteEndPoint);
                }
            }
            catch (SocketException ex)
            {
                m_isListening = false;
                Console.WriteLine("Error: " + ex.Message + " - " + ex.SocketErrorCode);
            }

        }
    }

    public class SocketBase
    {
        protected Socket m_connection;
        protected IPEndPoint m_remoteEndPoint;

        public virtual void Initialize()
        {
            // One UDP socket shared by sends, the listener and WaitForResponse; no bind, so it
            // gets a local port on first send.
            m_connection = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_remoteEndPoint = new IPEndPoint(IPAddress.Parse(RemoteSettings.remoteHostName), RemoteSettings.serverPort);
        }
    }
}
