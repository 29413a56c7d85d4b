/*
 * Carries a game's name, password and id as one command whose wire layout depends on the context
 * code. Serialize and Deserialize list the same cases in the same field order, so each case
 * written on one side must be read identically on the other. Contexts that are not listed write
 * and read nothing.
 */
using System.IO;

namespace Tallatra
{
    internal class Game : IGameCommand
    {
        public string gamename;
        public string password;
        public int gameId;

        public virtual void Serialize(BinaryWriter bw, short command)
        {
            switch (command)
            {
                case CommandCodes.AUTHORIZE_RESPONSE_OK:
                case CommandCodes.REGISTER_RESPONSE_OK:
                    bw.Write(gameId);
                    break;
                case CommandCodes.AUTHORIZE_REQUEST:
                case CommandCodes.REGISTER_REQUEST:
                    SerializationManager.SafeWriteString(gamename, bw);
                    SerializationManager.SafeWriteString(password, bw);
                    break;
                case CommandCodes.ADMIN_AUTHORIZE_FAIL:
                    // Writes a fixed 4-byte integer; the reader only skips these 4 bytes.
                    bw.Write(67305985);
                    break;
            }
        }

        public virtual void Deserialize(BinaryReader br, short command)
        {
            switch (command)
            {
                case CommandCodes.AUTHORIZE_RESPONSE_OK:
                case CommandCodes.REGISTER_RESPONSE_OK:
                    gameId = br.ReadInt32();
                    break;
                case CommandCodes.AUTHORIZE_REQUEST:
                case CommandCodes.REGISTER_REQUEST:
                    gamename = SerializationManager.SafeReadString(br);
                    password = SerializationManager.SafeReadString(br);
                    break;
                case CommandCodes.ADMIN_AUTHORIZE_FAIL:
                    br.ReadInt32();
                    break;
            }
        }

        /// <summary>
        /// Used by the debug line that logs received commands.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ID: {0}", gameId);
        }
    }
}
