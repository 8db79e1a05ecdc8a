using System.Collections.Generic;

namespace Client.Networking.Packages
{
    public enum RequestCommands
    {
        Connect_To_Room,
        Disconnect_From_Room,
        Fetch_rooms,
        Create_room,
        Print_Chat
    }

    public enum RespondingStatuses
    {
        Successful,
        UnSuccessful,

        //Various Errors
        Command_Not_Recognised,
        Duplicate_Error,
        Conversion_Exception,
        Json_Exception,
        Unknown_Exception
    }

    public enum ParameterKeyNames
    {
        /// <summary>
        /// Keys serialize as names, so renaming a member changes the wire format the server must
        /// match.
        /// </summary>
        ID,

        Successful,
        RoomData_List,
        RoomData_List_Empty,
        Chatting_Message,
        Error_Message,
    }

    public enum RelayTarget
    {
        /// <summary>
        /// First member, so it is the default when commandRelay is not set.
        /// </summary>
        Server_Request, //The package won't relay, just go back to the sender.
        Self,
        Everyone_In_Room
    }

    /// <summary>
    /// Requests the server to process and respond depending on the command.
    /// </summary>
    public class CommandingPackage
    {
        /// <summary>
        /// Values come back as JSON types after parsing, such as long for numbers, not the types
        /// that were added.
        /// </summary>
        public Dictionary<ParameterKeyNames, object> Parameters = new Dictionary<ParameterKeyNames, object>();
        public User requesterUser;
        public RelayTarget commandRelay;
        public RequestCommands Command;
    }

    /// <summary>
    /// Responds a message back to a command with useful information.
    /// </summary>
    public class RespondingPackage
    {
        public Dictionary<ParameterKeyNames, object> Parameters = new Dictionary<ParameterKeyNames, object>();
        /// <summary>
        /// Successful is the zero value, so a response missing this field reads as success.
        /// </summary>
        public RespondingStatuses Resonse;
    }
}
