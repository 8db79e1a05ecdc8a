using System.Collections.Generic;
using Client.Networking.Handlers;
using Client.Networking.Packages;
using Newtonsoft.Json.Linq;

namespace Client
{
    partial class Client
    {
        /// <summary>
        /// Asks the server for its rooms; null where no successful answer came, an empty list
        /// where the server has none.
        /// </summary>
        public List<RoomDataSerializable> FetchAllRooms()
        {
            RespondingPackage package = RoomRequestHandler.Instance.FetchRooms();
            if (package == null || package.Resonse != RespondingStatuses.Successful)
                return null;

            if (package.Parameters.ContainsKey(ParameterKeyNames.RoomData_List_Empty))
                return new List<RoomDataSerializable>();

            // The list comes back as a JSON token, not as the type the server put in.
            return JToken.FromObject(package.Parameters[ParameterKeyNames.RoomData_List]).ToObject<List<RoomDataSerializable>>();
        }
    }
}
