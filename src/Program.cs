/*
 * Runs the console chat client: it asks for a display name, lets the user pick, create or leave
 * rooms, and reads chat lines while a background thread prints what the server relays. Room choice
 * and chat go through the Client methods, which call the room request handler and the Requester;
 * most retries re-enter JoinRoomSequence or the room prompt by recursion rather than by looping.
 * ClientUser holds the single User whose currentRoom drives both the chat loop and the cleanup on
 * exit. Client also keeps the row of the last printed chat line, which the command handler reads
 * and updates when it inserts incoming messages above the input line.
 */
using System;
using System.Runtime.InteropServices;
using Client.Networking;
using Client.Networking.Packages;

namespace Client
{
    /// <summary>
    /// Data about the local user; every package built in these files sends this object as its
    /// requesterUser.
    /// </summary>
    public class User
    {
        public string displayName;
        /// <summary>
        /// 0 means not in any room: the chat loop ends and exit cleanup skips the disconnect while
        /// it is 0.
        /// </summary>
        public uint currentRoom = 0; //id of the room the user is currently in
    }

    /// <summary>
    /// Singleton around one User; GetUserData returns that same object each time, so a name or room
    /// set through it is seen everywhere.
    /// </summary>
    public class ClientUser
    {
        private User userData = new User();

        public static ClientUser Instance = new ClientUser();

        public void InitializeUser()
        {
            Console.WriteLine("Please enter your display name:");
            string input = Console.ReadLine();
            Console.WriteLine("Is \"" + input + "\" correct? [y]/[n]");
            // Only an exact, case-sensitive "y" accepts the name; any other answer starts over by
            // recursion, adding a stack frame for each rejected name.
            if (Console.ReadLine() != "y")
            {
                InitializeUser();
                return;
            }

            // Sets the name on Instance, not on this; the two are the same only when the method is
            // called on Instance, as Main does.
            Instance.GetUserData().displayName = input;
        }

        public User GetUserData()
        {
            return userData;
        }

    }

    partial class Client
    {
        /// <summary>
        /// Starts the listener, then reads input lines until currentRoom becomes 0, which a
        /// successful /leave does.
        /// </summary>
        public void InRoomChat()
        {
            // StartListening blocks in its receive loop, so it needs its own thread while this one
            // reads input.
            System.Threading.Thread thread = new System.Threading.Thread(Requester.Instance.StartListening);
            thread.Start();

            while (ClientUser.Instance.GetUserData().currentRoom != 0)
            {
                // Off Windows, ReadLine starts by asking the terminal where the cursor is; a pause
                // lets the listener print what just arrived (such as the echo of the line just
                // sent) first, so the answer is not overtaken by that print.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    System.Threading.Thread.Sleep(200);

                //Get text
                string inputString = Console.ReadLine();

                //Return to the line where user inputs to delete the enter by pressing enter button
                if (inputString.Length <= 0)
                {
                    // ReadLine left the cursor on the row below the empty line; moving back up one
                    // lets the next input reuse that row.
                    Console.SetCursorPosition(0, Console.CursorTop - 1);
                    continue;
                }

                //Check if keyword to process commands locally
                if (inputString[0] == '/')
                {
                    // Lines starting with '/' are handled locally and never sent to the room.
                    ProcessLocalCommand(inputString);
                    continue;
                }

                // true erases the typed line, so only the printed chat copy stays on screen.
                PostChat(inputString, true);
            }

        }


        /// <summary>
        /// Resets the chat line tracker and the screen, then branches on the fetched room list; a
        /// null list ends the method with no prompt, and Main then moves on to closing.
        /// </summary>
        public void JoinRoomSequence()
        {
            // -1 marks that no chat lines are on screen yet; JoinRoom counts its status lines up
            // from it.
            SetLastMessageLineBottom(-1);
            Console.Clear();

            var rooms = FetchAllRooms();
            if (rooms != null) //Quick check to see if there are any rooms
            {
                if (rooms.Count > 0)
                {
                    ShowRoomsAndPromtToJoin();
                }
                else
                {
                    Console.WriteLine("There are no rooms yet, enter [c] to create one, or[r] to refresh the room list.");

                    string inputCreateNewRoom = Console.ReadLine().ToLower();
                    switch (inputCreateNewRoom)
                    {
                        // The answer was lowercased, so "C" and "R" work too.
                        case "c":
                            CreateAndJoinRoom();
                            return;
                        case "r":
                            JoinRoomSequence();
                            return;
                        case "clear":
                            CreateAndJoinRoom();
                            return;
                        // Any other answer waits for a key and restarts the whole sequence by
                        // recursion.
                        default:
                            Console.WriteLine("The input is not valid, press any key to try again.");
                            Console.ReadKey();
                            JoinRoomSequence();
                            break;
                    }
                }
            }

        }


        /// <summary>
        /// Fetches the list again rather than reusing the caller's, prints each room with its
        /// users, then reads a room id or "create".
        /// </summary>
        private void ShowRoomsAndPromtToJoin()
        {
            ConsoleColor oldColor = System.Console.ForegroundColor;
            var fetchedRooms = FetchAllRooms();
            // As in JoinRoomSequence, a null list shows no prompt and returns.
            if (fetchedRooms == null)
                return;
            Console.Clear();
            Console.WriteLine("Rooms that are currently open:");
            foreach (var room in fetchedRooms)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("\nRoom #" + room.id + ": \nusers:");


                // A room whose users list is null is shown as having no users; an empty, non-null
                // list prints only the heading.
                if (room.users != null)
                {
                    Console.ForegroundColor = ConsoleColor.DarkGray;

                    foreach (var user in room.users)
                    {
                        Console.WriteLine(user.displayName);
                    }
                }
                else
                {
                    Console.ForegroundColor = oldColor;
                    Console.WriteLine("There are no users connected to this room yet.");
                }

            }
            Console.ForegroundColor = oldColor;
            Console.WriteLine("\nplease enter the id of the room you would like to join, or type [create] to create and join new room.");

            string inputSelectedRoom = Console.ReadLine();
            if (inputSelectedRoom == "create")
            {
                CreateAndJoinRoom();
                return;
            }
            uint inputId = 0;
            // TryParse leaves inputId at 0 when the text is not a whole number in uint range, e.g.
            // "abc" or "-3", so such input falls into the invalid-id branch together with "0".
            uint.TryParse(inputSelectedRoom, out inputId);

            //Checks if the inputted string is valid
            if (inputId > 0)
            {
                //We check if a room with this id exists
                if (fetchedRooms.Contains(fetchedRooms.Find(r => r.id == inputId)))
                {
                    // The id is checked against the list that was shown and then against a fresh
                    // fetch, so a room that closed while the user typed is reported instead of
                    // joined.
                    var newRooms = FetchAllRooms();
                    if (newRooms == null)
                        return;
                    if (newRooms.Contains(newRooms.Find(r => r.id == inputId)))
                    {
                        JoinRoom(inputId);
                    }
                    else
                    {
                        Console.Clear();
                        Console.WriteLine(String.Format("It appears that the room ({0}) you were trying to join has just closed.\nPress any key to try again.", inputId));
                        Console.ReadKey();
                        JoinRoomSequence();
                    }
                }
                else
                {
                    Console.Clear();
                    Console.WriteLine(String.Format("No room with id \"{0}\" could not be found.\nPress any key to try again.", inputId));
                    Console.ReadKey();
                    JoinRoomSequence();
                }
            }
            else
            {
                Console.Clear();
                Console.WriteLine("The inputted id is not valid, please input a number above 0.\nPress any key to try again.");
                Console.ReadKey();
                // Invalid input re-shows the room list directly rather than the whole join
                // sequence.
                ShowRoomsAndPromtToJoin();
            }

        }

        /// <summary>
        /// Prints a status line, asks the server to join, and on success enters the chat loop,
        /// which returns only after the user leaves.
        /// </summary>
        private void JoinRoom(uint id)
        {
            Console.Clear();
            Console.WriteLine(String.Format("Joining room #{0}...", id));
            // After JoinRoomSequence's -1 and the Clear above, the "Joining" text sits on row 0,
            // so the tracker goes from -1 to 0; the success line below bumps it to 1, and chat
            // messages are then inserted below both lines.
            SetLastMessageLineBottom(GetLastMessageLineBottom() + 1);

            RespondingPackage connectResponse = Networking.Handlers.RoomRequestHandler.Instance.ConnectToRoom(id);
            if (connectResponse.Resonse == RespondingStatuses.Successful)
            {
                // The id is parsed from its text, so this works whatever numeric type the JSON
                // reader gave the parameter; setting it is what keeps InRoomChat looping.
                ClientUser.Instance.GetUserData().currentRoom = uint.Parse(connectResponse.Parameters[ParameterKeyNames.ID].ToString());
                Console.WriteLine("You have successfully joined room #" + connectResponse.Parameters[ParameterKeyNames.ID]);
                SetLastMessageLineBottom(GetLastMessageLineBottom() + 1);

                // false: nothing was typed, so there is no input line to erase.
                PostChat("Has connected to the chatroom, say hi!", false);

                InRoomChat();
            }
            else
            {
                Console.WriteLine("Something went wrong when the room, press any key to try again.");
                Console.ReadKey();
                // Any answer other than Successful sends the user back through room selection.
                JoinRoomSequence();
            }
        }


        /// <summary>
        /// Asks the server for a new room and joins it by the id in the answer.
        /// </summary>
        public void CreateAndJoinRoom()
        {
            RespondingPackage package = Networking.Handlers.RoomRequestHandler.Instance.CreateRoom();
            if (package.Resonse == RespondingStatuses.Successful)
            {
                // Json.NET reads a whole number stored in an object-typed value as long, hence the
                // unboxing to long; Convert.ToUInt32 then throws OverflowException for values
                // outside uint range.
                uint id = Convert.ToUInt32((long)package.Parameters[ParameterKeyNames.ID]);
                JoinRoom(id);
            }
            else
            {
                Console.WriteLine("Creating a room failed, press any key to try again.");
                Console.ReadKey();
                JoinRoomSequence();
            }
        }


        /// <summary>
        /// Sends one chat line to everyone in the room; this method prints nothing itself, the line
        /// appears only when a Print_Chat command is handled.
        /// </summary>
        private void PostChat(string message, bool clearInput)
        {
            //clear the letters from the input
            if (clearInput)
                ClearInput();

            CommandingPackage package = new CommandingPackage()
            {
                Command = RequestCommands.Print_Chat,
                commandRelay = RelayTarget.Everyone_In_Room,
                requesterUser = ClientUser.Instance.GetUserData()
            };
            package.Parameters.Add(ParameterKeyNames.Chatting_Message, message);
            // false: SendRequest returns null at once instead of waiting for an answer.
            Requester.Instance.SendRequest(package, false);
        }


        /// <summary>
        /// Handles '/' input on the client only, ignoring case and any words after the first.
        /// </summary>
        private void ProcessLocalCommand(string rawCommand)
        {
            ClearInput();

            rawCommand = rawCommand.ToLower();
            // E.g. "/Leave now" becomes "leave now", and the split below picks "leave".
            rawCommand = rawCommand.Trim('/');
            switch (rawCommand.Split(' ')[0])
            {
                case "leave":
                    LeaveRoom();
                    break;
                case "clear":
                    Console.Clear();
                    break;
                default:
                    DisplayCommandHelp();
                    break;
            }
            // The next chat message is placed right after whatever the command printed; after
            // /clear the cursor is on row 0, so the tracker becomes -1, as at the start of a room.
            SetLastMessageLineBottom(Console.CursorTop - 1);
        }


        private void DisplayCommandHelp()
        {
            ConsoleColor oldColor = System.Console.ForegroundColor;
            System.Console.ForegroundColor = ConsoleColor.Gray;

            Console.WriteLine("The command you inputted was not recognised, avaiable commands:");
            Console.WriteLine("/leave: Leave this chatroom.");
            Console.WriteLine("/clear: Clear the text in the console");

            System.Console.ForegroundColor = oldColor;
        }

        /// <summary>
        /// On success the disconnect has set currentRoom to 0, so once the nested room selection
        /// returns the InRoomChat loop ends; on failure the error is shown and input reading goes
        /// on.
        /// </summary>
        private void LeaveRoom()
        {
            var response = Networking.Handlers.RoomRequestHandler.Instance.DisconnectFromRoom();
            if (response.Resonse == RespondingStatuses.Successful)
            {
                Console.Clear();
                Console.WriteLine("You were successfully disconnected from the room.");
                Console.WriteLine("press any key to go back to Room Selection.");
                Console.ReadKey();
                JoinRoomSequence();
            }
            else
            {
                Console.WriteLine("Something went wrong when disconnecting from the room:");
                // On failure DisconnectFromRoom always fills Error_Message, either with the
                // server's error under a "Disconnect call" heading or with a note that no room id
                // was set.
                Console.WriteLine(response.Parameters[ParameterKeyNames.Error_Message]);
            }
        }


        /// <summary>
        /// Blanks the row above the cursor, where ReadLine left the typed text, and puts the cursor
        /// at its start so the next output overwrites it; CursorTop must be at least 1, or
        /// SetCursorPosition throws ArgumentOutOfRangeException.
        /// </summary>
        private void ClearInput()
        {
            var consoleCursor = Console.CursorTop - 1;
            Console.SetCursorPosition(0, consoleCursor);
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, consoleCursor);
        }

        /// <summary>
        /// Row of the last chat line printed, -1 when none; ServerCommandHandler.PrintChat reads it
        /// to place an incoming message and stores the new last row, keeping the input line below
        /// it.
        /// </summary>
        private int m_lastMessageLineBottom = -1;

        public void SetLastMessageLineBottom(int newValue)
        {
            m_lastMessageLineBottom = newValue;
        }
        public int GetLastMessageLineBottom()
        {
            return m_lastMessageLineBottom;
        }

    }

    class Program
    {
        /// <summary>
        /// Set in Main before any room is joined; the command handler reaches the chat line tracker
        /// through it.
        /// </summary>
        public static Client client;


        //Handles closed consoles
        #region ExitHandler
        enum CtrlType
        {
            /// <summary>
            /// These values are the Windows console control codes passed to a SetConsoleCtrlHandler
            /// callback.
            /// </summary>
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        private delegate bool EventHandler(CtrlType sig);
        /// <summary>
        /// Held in a static field so the delegate given to native code stays referenced and is not
        /// garbage-collected while Windows may still call it.
        /// </summary>
        static EventHandler handler;

        [DllImport("Kernel32")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);


        /// <summary>
        /// Runs when the console is closed or Ctrl+C is pressed: if the user is in a room it sends
        /// the leave message and the disconnect request, then ends the process.
        /// </summary>
        private static bool Handler(CtrlType sig)
        {
            Console.Clear();
            Console.WriteLine("Exiting... \nCleanup in progress");

            Console.WriteLine(ClientUser.Instance.GetUserData().currentRoom);
            if (ClientUser.Instance.GetUserData().currentRoom > 0)
            {
                var disconnectResponse = Networking.Handlers.RoomRequestHandler.Instance.DisconnectFromRoom();
                Console.WriteLine("Disconnect successful");
                if (disconnectResponse.Resonse != RespondingStatuses.Successful)
                {
                    Console.WriteLine("Disconnect error: \n\n" + disconnectResponse.Parameters[ParameterKeyNames.Error_Message]);
                }
            }
            // Environment.Exit does not return, so the return value is never reached.
            Environment.Exit(-1);
            return false;
        }
        #endregion


        static void Main(string[] args)
        {
            //handle the closing of the client
            handler += new EventHandler(Handler);
            // Windows gets the native handler, which also covers closing the window; elsewhere
            // only Ctrl+C is caught, through CancelKeyPress.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                SetConsoleCtrlHandler(handler, true);
            else
                Console.CancelKeyPress += (sender, e) => Handler(CtrlType.CTRL_C_EVENT);

            //Client.exe HOST PORT points the client at a server
            if (args.Length > 1)
            {
                // With fewer than two arguments the defaults stay; this must run before
                // Requester.Instance is first used, as Initialize builds the endpoint from these
                // settings, and int.Parse throws FormatException on a non-numeric port.
                RemoteSettings.remoteHostName = args[0];
                RemoteSettings.serverPort = int.Parse(args[1]);
            }


            // Created before any chat can arrive, since PrintChat works through Program.client.
            client = new Client();
            ClientUser.Instance.InitializeUser();

            // Returns only once the join sequence and any chat it started have ended.
            client.JoinRoomSequence();
            Console.WriteLine("Closing...");
            Console.ReadKey();
        }
    }


}
