// Stand-in for the chat server, which is no part of this code and can't be had: it keeps its
// rooms in memory and answers the client's packages over UDP on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Client;
using Client.Networking.Handlers;
using Client.Networking.Packages;
using Newtonsoft.Json;

namespace Client
{
    /// <summary>
    /// What the client sends as requesterUser.
    /// </summary>
    public class User
    {
        public string displayName;
        public uint currentRoom;
    }
}

namespace ChatServer
{
    class Program
    {
        static Socket m_socket;
        static uint m_lastRoomId = 0;

        //Users of each open room, known by the address and port they send from
        static SortedDictionary<uint, Dictionary<EndPoint, User>> m_rooms = new SortedDictionary<uint, Dictionary<EndPoint, User>>();

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Console.WriteLine("Chat server stand-in (not the real chat server): rooms are kept in memory.");
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            Console.WriteLine("Listening on 127.0.0.1:" + port);

            Byte[] datagram = new Byte[65536];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length = m_socket.ReceiveFrom(datagram, ref sender);
                var package = JsonConvert.DeserializeObject<CommandingPackage>(Encoding.UTF8.GetString(datagram, 0, length));
                Console.WriteLine(sender + ": " + package.Command);

                RespondingPackage answer = Process(package, sender, datagram, length);
                if (answer != null)
                    m_socket.SendTo(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)), sender);
            }
        }

        /// <summary>
        /// Carries out one command; null where the command gets no answer.
        /// </summary>
        static RespondingPackage Process(CommandingPackage package, EndPoint sender, Byte[] datagram, int length)
        {
            var answer = new RespondingPackage();
            Dictionary<EndPoint, User> users;
            switch (package.Command)
            {
                case RequestCommands.Fetch_rooms:
                    if (m_rooms.Count == 0)
                        answer.Parameters.Add(ParameterKeyNames.RoomData_List_Empty, true);
                    else
                        answer.Parameters.Add(ParameterKeyNames.RoomData_List, m_rooms.Select(room => new RoomDataSerializable()
                        {
                            id = room.Key,
                            users = room.Value.Count > 0 ? room.Value.Values.ToList() : null
                        }).ToList());
                    break;

                case RequestCommands.Create_room:
                    m_rooms.Add(++m_lastRoomId, new Dictionary<EndPoint, User>());
                    answer.Parameters.Add(ParameterKeyNames.ID, m_lastRoomId);
                    break;

                case RequestCommands.Connect_To_Room:
                    uint id = Convert.ToUInt32(package.Parameters[ParameterKeyNames.ID]);
                    if (!m_rooms.TryGetValue(id, out users))
                        return Refuse(String.Format("There is no room #{0}.", id));
                    users[sender] = package.requesterUser;
                    answer.Parameters.Add(ParameterKeyNames.ID, id);
                    break;

                case RequestCommands.Disconnect_From_Room:
                    uint currentRoom = package.requesterUser.currentRoom;
                    if (!m_rooms.TryGetValue(currentRoom, out users) || !users.Remove(sender))
                        return Refuse(String.Format("You are not in room #{0}.", currentRoom));
                    //A room closes when its last user leaves
                    if (users.Count == 0)
                        m_rooms.Remove(currentRoom);
                    break;

                case RequestCommands.Print_Chat:
                    //Relayed unchanged, the sender included: the client only shows the copy that comes back
                    if (package.commandRelay == RelayTarget.Everyone_In_Room && m_rooms.TryGetValue(package.requesterUser.currentRoom, out users))
                    {
                        foreach (EndPoint user in users.Keys)
                            m_socket.SendTo(datagram, length, SocketFlags.None, user);
                    }
                    return null;
            }
            return answer;
        }

        static RespondingPackage Refuse(string errorMessage)
        {
            var answer = new RespondingPackage() { Resonse = RespondingStatuses.UnSuccessful };
            answer.Parameters.Add(ParameterKeyNames.Error_Message, errorMessage);
            return answer;
        }
    }
}
