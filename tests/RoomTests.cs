/*
 * Runs the client's room and chat requests end to end against a separate chat server process. Each
 * test's constructor finds a free loopback port, starts the server on it and waits for its
 * start-up output. It then points the client's settings at that port and resets the shared user
 * and client; Dispose kills the process afterwards. Helpers create and join a room as Anna through
 * the client's handlers, and act as a second user, Bob, by sending raw JSON packages from his own
 * UDP socket. Several tests leave Bob's relayed chat waiting on Anna's socket before she sends a
 * request, and check that the client still reads its own answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
            // Binding to port 0 lets the system choose a free port; the probe is disposed before
            // the server starts, so the server can bind that same number.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

            string serverPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatServer.exe");
            // Mono runs the server build that sits beside the test assembly; the path is quoted in
            // case it holds spaces, and the port is the only argument.
            m_server = Process.Start(new ProcessStartInfo("mono", "\"" + serverPath + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Its second line tells that it listens.
            m_server.StandardOutput.ReadLine();
            // Blocking on this read holds the test back until the server's socket is bound,
            // because a datagram sent before that would be dropped rather than queued.
            m_server.StandardOutput.ReadLine();

            RemoteSettings.remoteHostName = "127.0.0.1";
            RemoteSettings.serverPort = port;
            instance = null;

            // The user data is shared static state, so each test resets it: the name Anna and room
            // 0, which is the value the client has after leaving a room.
            ClientUser.Instance.GetUserData().displayName = "Anna";
            ClientUser.Instance.GetUserData().currentRoom = 0;
            Program.client = new Client();
        }

        public void Dispose()
        {
            // Each test gets its own server, so rooms and the room id counter never carry over
            // from one test to the next.
            m_server.Kill();
        }

        /// <summary>
        /// Creates a room and joins it as CreateAndJoinRoom and JoinRoom do.
        /// </summary>
        private uint CreateAndJoinRoom()
        {
            RespondingPackage created = RoomRequestHandler.Instance.CreateRoom();
            Assert.Equal(RespondingStatuses.Successful, created.Resonse);
            // This unboxes the id as a long, which is the type Json.NET gives a JSON integer read
            // into an object slot; any other boxed type would throw InvalidCastException.
            uint id = Convert.ToUInt32((long)created.Parameters[ParameterKeyNames.ID]);

            RespondingPackage joined = RoomRequestHandler.Instance.ConnectToRoom(id);
            Assert.Equal(RespondingStatuses.Successful, joined.Resonse);
            // Later requests depend on this value: chats and DisconnectFromRoom name the room
            // through the user's currentRoom.
            ClientUser.Instance.GetUserData().currentRoom = uint.Parse(joined.Parameters[ParameterKeyNames.ID].ToString());
            return id;
        }

        /// <summary>
        /// A second user, Bob, joins the room from a socket of his own.
        /// </summary>
        private static UdpClient JoinAsBob(uint id)
        {
            // A socket of his own gives Bob a different sender address and port, so the server
            // counts him as a second member of the room rather than as Anna.
            var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // With a timeout, a lost datagram makes Receive throw and fail the test instead of
            // hanging it.
            other.Client.ReceiveTimeout = 5000;
            var join = new CommandingPackage()
            {
                Command = RequestCommands.Connect_To_Room,
                requesterUser = new User() { displayName = "Bob" }
            };
            // The room to join goes in the ID parameter; Bob's currentRoom stays 0 because joining
            // does not read it.
            join.Parameters.Add(ParameterKeyNames.ID, id);
            byte[] joinBytes = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(join));
            other.Send(joinBytes, joinBytes.Length, "127.0.0.1", RemoteSettings.serverPort);
            IPEndPoint from = null;
            Assert.Equal(RespondingStatuses.Successful, JsonConvert.DeserializeObject<RespondingPackage>(Encoding.ASCII.GetString(other.Receive(ref from))).Resonse);
            return other;
        }

        /// <summary>
        /// Bob says something in the room, and waits for the server's copy so the relay to Anna
        /// has gone out.
        /// </summary>
        private static void ChatAsBob(UdpClient other, uint id, string message)
        {
            // currentRoom must hold the room id, because the server finds the relay targets
            // through the sender's currentRoom and not through a parameter.
            var chat = new CommandingPackage()
            {
                Command = RequestCommands.Print_Chat,
                commandRelay = RelayTarget.Everyone_In_Room,
                requesterUser = new User() { displayName = "Bob", currentRoom = id }
            };
            chat.Parameters.Add(ParameterKeyNames.Chatting_Message, message);
            byte[] chatBytes = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(chat));
            other.Send(chatBytes, chatBytes.Length, "127.0.0.1", RemoteSettings.serverPort);
            IPEndPoint from = null;
            // A chat gets no answer of its own from the server, so the datagram that arrives here
            // is Bob's own relayed copy.
            other.Receive(ref from);
        }

        [Fact]
        public void TheRoomListIsEmptyOnAFreshServer()
        {
            var rooms = Program.client.FetchAllRooms();

            // NotNull separates the server's empty-list flag from a failed fetch, which
            // FetchAllRooms reports as null.
            Assert.NotNull(rooms);
            Assert.Empty(rooms);
        }

        [Fact]
        public void ACreatedAndJoinedRoomIsListedWithItsUser()
        {
            uint id = CreateAndJoinRoom();

            var rooms = Program.client.FetchAllRooms();

            // A fresh server's counter starts at 0 and is incremented before use, so the first
            // room created gets id 1.
            Assert.Equal(1u, id);
            var room = Assert.Single(rooms);
            Assert.Equal(id, room.id);
            Assert.Equal("Anna", Assert.Single(room.users).displayName);
        }

        [Fact]
        public void AChatHoldingTheWordResonseIsShownWhileTheRoomListIsAwaited()
        {
            uint id = CreateAndJoinRoom();
            using (var other = JoinAsBob(id))
            {
                // Bob's relayed chat now waits at Anna's socket ahead of the room list. Its text
                // is the same word as the answer's Resonse field, so the assertion below holds
                // only if the fetch passes over that chat and reads the real answer.
                ChatAsBob(other, id, "Resonse");

                var rooms = Program.client.FetchAllRooms();

                Assert.Equal(id, Assert.Single(rooms).id);
            }
        }

        [Fact]
        public void TheListenerPassesOverAnAnswerThatNobodyAwaits()
        {
            uint id = CreateAndJoinRoom();
            var output = new StringWriter();
            // Console output is captured so the test can see what the listener prints for incoming
            // chat.
            Console.SetOut(output);
            // The thread is a background thread, so a listener still blocked on receive cannot
            // keep the test process alive.
            new Thread(Requester.Instance.StartListening) { IsBackground = true }.Start();
            using (var other = JoinAsBob(id))
            {
                // Passing false sends the request without awaiting it, so the server's room list
                // answer reaches the listener with no request waiting for it.
                Requester.Instance.SendRequest(new CommandingPackage()
                {
                    Command = RequestCommands.Fetch_rooms,
                    requesterUser = ClientUser.Instance.GetUserData()
                }, false);
                ChatAsBob(other, id, "still here");

                // This polls up to 50 times at 100 ms, about 5 seconds in all, for Bob's line to
                // be printed.
                for (int i = 0; i < 50 && !output.ToString().Contains("still here"); i++)
                    Thread.Sleep(100);
                Requester.Instance.StopListening();
                // The listener shows a relayed chat as the quoted display name, then a colon, then
                // the text.
                Assert.Contains("\"Bob\": still here", output.ToString());
            }
        }

        [Fact]
        public void JoiningAnUnknownRoomIsRefusedWithAMessage()
        {
            // A fresh server has no rooms, so room 7 is unknown and the server's refusal names
            // that id.
            RespondingPackage answer = RoomRequestHandler.Instance.ConnectToRoom(7);

            Assert.Equal(RespondingStatuses.UnSuccessful, answer.Resonse);
            Assert.Contains("7", answer.Parameters[ParameterKeyNames.Error_Message].ToString());
        }

        [Fact]
        public void AChatLineReachesAnotherUserInTheRoom()
        {
            uint id = CreateAndJoinRoom();
            using (var other = JoinAsBob(id))
            {
                IPEndPoint from = null;

                // Sent as PostChat sends it.
                var chat = new CommandingPackage()
                {
                    Command = RequestCommands.Print_Chat,
                    commandRelay = RelayTarget.Everyone_In_Room,
                    requesterUser = ClientUser.Instance.GetUserData()
                };
                chat.Parameters.Add(ParameterKeyNames.Chatting_Message, "hi Bob");
                // Anna's user data carries the room set by CreateAndJoinRoom, and the server picks
                // the recipients from it.
                Requester.Instance.SendRequest(chat, false);

                // Bob's join answer has already been read, so the next datagram on his socket is
                // Anna's chat. It is relayed as the same bytes she sent, so it reads back as a
                // CommandingPackage.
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
            // After a successful leave, the client sets currentRoom back to 0.
            Assert.Equal(0u, ClientUser.Instance.GetUserData().currentRoom);
            // The room closed with its last user.
            Assert.Empty(Program.client.FetchAllRooms());

            // With currentRoom at 0, the refusal message comes from the client itself, not from
            // the server's "not in room" answer.
            RespondingPackage again = RoomRequestHandler.Instance.DisconnectFromRoom();
            Assert.Equal(RespondingStatuses.UnSuccessful, again.Resonse);
            Assert.Contains("does not have a room id set", again.Parameters[ParameterKeyNames.Error_Message].ToString());
        }

        [Fact]
        public void LeavingSucceedsWhileAnotherUsersChatArrives()
        {
            uint id = CreateAndJoinRoom();
            using (var other = JoinAsBob(id))
            {
                ChatAsBob(other, id, "bye");

                // Bob's "bye" relay is already waiting at Anna's socket, so the disconnect answer
                // arrives behind it; the room stays open because Bob is still in it.
                RespondingPackage left = RoomRequestHandler.Instance.DisconnectFromRoom();

                Assert.Equal(RespondingStatuses.Successful, left.Resonse);
            }
        }
    }
}
