using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Client.Networking;
using Client.Networking.Handlers;
using Client.Networking.Packages;
using Newtonsoft.Json;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// Each test runs the client's own handlers against a fresh chat server stand-in on a free
    /// loopback port. It derives from Requester only to clear the instance that an earlier test
    /// made for its own server.
    /// </summary>
    public class RoomTests : Requester, IDisposable
    {
        private Process m_server;

        public RoomTests()
        {
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

            string serverPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatServer.exe");
            m_server = Process.Start(new ProcessStartInfo("mono", "\"" + serverPath + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Its second line tells that it listens.
            m_server.StandardOutput.ReadLine();
            m_server.StandardOutput.ReadLine();

            RemoteSettings.remoteHostName = "127.0.0.1";
            RemoteSettings.serverPort = port;
            instance = null;

            ClientUser.Instance.GetUserData().displayName = "Anna";
            ClientUser.Instance.GetUserData().currentRoom = 0;
            Program.client = new Client();
        }

        public void Dispose()
        {
            m_server.Kill();
        }

        /// <summary>
        /// Creates a room and joins it as CreateAndJoinRoom and JoinRoom do.
        /// </summary>
        private uint CreateAndJoinRoom()
        {
            RespondingPackage created = RoomRequestHandler.Instance.CreateRoom();
            Assert.Equal(RespondingStatuses.Successful, created.Resonse);
            uint id = Convert.ToUInt32((long)created.Parameters[ParameterKeyNames.ID]);

            RespondingPackage joined = RoomRequestHandler.Instance.ConnectToRoom(id);
            Assert.Equal(RespondingStatuses.Successful, joined.Resonse);
            ClientUser.Instance.GetUserData().currentRoom = uint.Parse(joined.Parameters[ParameterKeyNames.ID].ToString());
            return id;
        }

        [Fact]
        public void TheRoomListIsEmptyOnAFreshServer()
        {
            var rooms = Program.client.FetchAllRooms();

            Assert.NotNull(rooms);
            Assert.Empty(rooms);
        }

        [Fact]
        public void ACreatedAndJoinedRoomIsListedWithItsUser()
        {
            uint id = CreateAndJoinRoom();

            var rooms = Program.client.FetchAllRooms();

            Assert.Equal(1u, id);
            var room = Assert.Single(rooms);
            Assert.Equal(id, room.id);
            Assert.Equal("Anna", Assert.Single(room.users).displayName);
        }

        [Fact]
        public void JoiningAnUnknownRoomIsRefusedWithAMessage()
        {
            RespondingPackage answer = RoomRequestHandler.Instance.ConnectToRoom(7);

            Assert.Equal(RespondingStatuses.UnSuccessful, answer.Resonse);
            Assert.Contains("7", answer.Parameters[ParameterKeyNames.Error_Message].ToString());
        }

        [Fact]
        public void AChatLineReachesAnotherUserInTheRoom()
        {
            uint id = CreateAndJoinRoom();
            using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                other.Client.ReceiveTimeout = 5000;
                var join = new CommandingPackage()
                {
                    Command = RequestCommands.Connect_To_Room,
                    requesterUser = new User() { displayName = "Bob" }
                };
                join.Parameters.Add(ParameterKeyNames.ID, id);
                byte[] joinBytes = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(join));
                other.Send(joinBytes, joinBytes.Length, "127.0.0.1", RemoteSettings.serverPort);
                IPEndPoint from = null;
                Assert.Equal(RespondingStatuses.Successful, JsonConvert.DeserializeObject<RespondingPackage>(Encoding.ASCII.GetString(other.Receive(ref from))).Resonse);

                // Sent as PostChat sends it.
                var chat = new CommandingPackage()
                {
                    Command = RequestCommands.Print_Chat,
                    commandRelay = RelayTarget.Everyone_In_Room,
                    requesterUser = ClientUser.Instance.GetUserData()
                };
                chat.Parameters.Add(ParameterKeyNames.Chatting_Message, "hi Bob");
                Requester.Instance.SendRequest(chat, false);

                var received = JsonConvert.DeserializeObject<CommandingPackage>(Encoding.ASCII.GetString(other.Receive(ref from)));
                Assert.Equal(RequestCommands.Print_Chat, received.Command);
                Assert.Equal("Anna", received.requesterUser.displayName);
                Assert.Equal("hi Bob", received.Parameters[ParameterKeyNames.Chatting_Message]);
            }
        }

        [Fact]
        public void LeavingSucceedsOnceThenGivesTheClientsOwnError()
        {
            CreateAndJoinRoom();

            RespondingPackage left = RoomRequestHandler.Instance.DisconnectFromRoom();
            Assert.Equal(RespondingStatuses.Successful, left.Resonse);
            Assert.Equal(0u, ClientUser.Instance.GetUserData().currentRoom);
            // The room closed with its last user.
            Assert.Empty(Program.client.FetchAllRooms());

            RespondingPackage again = RoomRequestHandler.Instance.DisconnectFromRoom();
            Assert.Equal(RespondingStatuses.UnSuccessful, again.Resonse);
            Assert.Contains("does not have a room id set", again.Parameters[ParameterKeyNames.Error_Message].ToString());
        }
    }
}
