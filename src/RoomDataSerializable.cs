/*
 * Describes one room as the room list carries it: its numeric id and its users, a list that may be
 * null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Client.Networking.Packages;

namespace Client
{
    namespace Networking
    {
        namespace Handlers
        {
            [StructLayout(LayoutKind.Sequential)]
            [Serializable]
            public struct RoomDataSerializable
            {
                public List<User> users;
                public uint id;
            }
        }
    }
}
