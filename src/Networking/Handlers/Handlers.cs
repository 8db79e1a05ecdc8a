using Client.Networking.Packages;
using System;
using System.Linq;

namespace Client.Networking.Handlers
{
    public class ServerCommandHandler
    {
        public static ServerCommandHandler Instance = new ServerCommandHandler();

        public void ProcessCommand(CommandingPackage command)
        {
            if (command.Command == RequestCommands.Print_Chat) PrintChat(command);
        }

        /// <summary>
        /// This is the function that prints the chat to the console
        /// </summary>
        private void PrintChat(CommandingPackage request)
        {
            // The printed block starts right below the last chat line, pushing the input area
            // down.
            int oldBottom = Program.client.GetLastMessageLineBottom();
            string outputString = request.Parameters[ParameterKeyNames.Chatting_Message].ToString();
            outputString = "\"" + request.requesterUser.displayName + "\": " + outputString;


            //Get the lines for the current message
            var lines = outputString.Split('\n');

            //Insert the recieved chatmessage lines too, + their line wraps
            // One line per '\n' part, plus one for each full buffer width a part exceeds; e.g. 250
            // chars at width 120 adds 2.
            int newBottom = lines.Length;

            //Insert a size for when the chatmessage wraps around
            for (int i = 0; i < lines.Length; i++)
            {
                int wrapsThisLine = 0;
                int length = lines[i].Length;
                // Without a console Mono reports a zero width, and nothing wraps.
                while (Console.BufferWidth > 0 && length > Console.BufferWidth)
                {
                    length -= Console.BufferWidth;
                    wrapsThisLine++;
                }
                newBottom += wrapsThisLine;
            }


            //Move the input block down to make room for the new message lines.
            int oldTop = Console.CursorTop;
            int oldLeft = Console.CursorLeft;

            int changeLines = oldTop - oldBottom;
            // At least one line is always moved, so the input line survives even if the cursor
            // sits on the last chat line.
            if (changeLines < 1)
            {
                changeLines = 1;
            }

            // Spins while keys are pending, so typing can hold up printing.
            while (Console.KeyAvailable)
            {
            }

            // Shifts the input block down by the message height so the message can be written
            // where it was.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Console.MoveBufferArea(0, oldTop - (changeLines - 1), Console.BufferWidth, changeLines, 0, oldTop + 1 - (changeLines - 1) + (newBottom - 1));
            }
            else
            {
                // A terminal has no MoveBufferArea and its buffer is only the window: where the
                // moved block would pass the bottom, the screen scrolls up first; then inserting
                // newBottom blank lines (ESC [ n L) at the block's top row moves it down.
                int overflow = oldTop + newBottom - (Console.WindowHeight - 1);
                if (overflow > 0)
                {
                    Console.SetCursorPosition(0, Console.WindowHeight - 1);
                    Console.Write(new string('\n', overflow));
                    oldTop -= overflow;
                }
                Console.SetCursorPosition(0, oldTop - (changeLines - 1));
                Console.Write("\u001b[" + newBottom + "L");
            }

            Console.SetCursorPosition(0, oldTop - (changeLines - 1));
            Console.WriteLine(outputString);

            Program.client.SetLastMessageLineBottom(oldTop - (changeLines - 1) + (newBottom - 1));

            //move back the cursor to its old position before
            Console.SetCursorPosition(oldLeft, Program.client.GetLastMessageLineBottom() + 1 + (changeLines - 1));
        }
    }

    class RoomRequestHandler
    {
        public static RoomRequestHandler Instance = new RoomRequestHandler();

        /// <summary>
        /// Fetches all the available rooms on the server.
        /// </summary>
        public RespondingPackage FetchRooms()
        {
            var package = new CommandingPackage()
            {
                Command = RequestCommands.Fetch_rooms,
                requesterUser = ClientUser.Instance.GetUserData(),
            };
            return Requester.Instance.SendRequest(package, true);
        }

        /// <summary>
        /// Tries to join a room with the associated room id, if it is a valid one.
        /// </summary>
        /// <param name="roomID">ID of the room to join</param>
        public RespondingPackage ConnectToRoom(uint roomID)
        {
            var package = new CommandingPackage()
            {
                Command = RequestCommands.Connect_To_Room,
                requesterUser = ClientUser.Instance.GetUserData(),
                //the target command relay defaults to the Server_Request value which is what we want.
            };
            package.Parameters.Add(ParameterKeyNames.ID, roomID);
            return Requester.Instance.SendRequest(package, true);
        }

        /// <summary>
        /// Disconnects the client from the currently connected room
        /// </summary>
        public RespondingPackage DisconnectFromRoom()
        {
            // Stops the listener first so the disconnect answer is read by WaitForResponse, not
            // left for the listener.
            Requester.Instance.StopListening();

            if (ClientUser.Instance.GetUserData().currentRoom > 0)
            {
                //We let the room know we left:
                var packageRoomExit = new CommandingPackage()
                {
                    Command = RequestCommands.Print_Chat,
                    commandRelay = RelayTarget.Everyone_In_Room,
                    requesterUser = ClientUser.Instance.GetUserData(),
                };
                packageRoomExit.Parameters.Add(ParameterKeyNames.Chatting_Message, "Has disconnected... o/");
                // No answer is awaited, as with any chat line; its relayed copy is handled while the
                // disconnect answer is awaited.
                Requester.Instance.SendRequest(packageRoomExit, false);

                //Remove the users connection to the room on server
                var package = new CommandingPackage()
                {
                    Command = RequestCommands.Disconnect_From_Room,
                    requesterUser = ClientUser.Instance.GetUserData(),
                    commandRelay = RelayTarget.Server_Request,
                };
                RespondingPackage disconnectResponse = Requester.Instance.SendRequest(package, true);
                RespondingPackage responsePackage = new RespondingPackage();

                if (disconnectResponse.Resonse != RespondingStatuses.Successful)
                {
                    responsePackage.Resonse = RespondingStatuses.UnSuccessful;
                    responsePackage.Parameters.Add(ParameterKeyNames.Error_Message, string.Format("Disconnect call: \n{0}\n\n", disconnectResponse.Parameters[ParameterKeyNames.Error_Message]));
                }
                else
                {
                    responsePackage.Resonse = RespondingStatuses.Successful;
                    // Zero ends the InRoomChat loop.
                    ClientUser.Instance.GetUserData().currentRoom = 0;
                    Console.WriteLine("set to 0");
                }

                return responsePackage;
            }


            return new RespondingPackage()
            {
                Resonse = RespondingStatuses.UnSuccessful,
                Parameters = { { ParameterKeyNames.Error_Message, "The user's currentRoomId does not have a room id set, cannot disconnect from a room." } }
            };
        }

        /// <summary>
        /// Creates a new room at the server and gives back the created roomId to the user
        /// </summary>
        /// <returns>Returns a "RespondingPackage" object whith an ID key to the created room.</returns>
        public RespondingPackage CreateRoom()
        {
            var package = new CommandingPackage()
            {
                Command = RequestCommands.Create_room,
                requesterUser = ClientUser.Instance.GetUserData()
            };

            return Requester.Instance.SendRequest(package, true);
        }
    }

}
