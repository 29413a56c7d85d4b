/*
 * Carries what a game developer sends: credentials for GAME_REGISTER and GAME_LOGIN, and one file
 * per GAME_UPLOAD frame, closed by GAME_UPLOAD_FINISH. The context code picks which fields go on
 * the wire, and Deserialize mirrors Serialize case by case. Other contexts move no bytes.
 */
using System.Collections.Generic;
using System.IO;

namespace Tallatra
{
    public class GameDev : IGameCommand
    {
        public string gamename;
        public string password;
        public string fileName;
        public byte[] file;
        /// <summary>
        /// Neither method writes or reads this field, so it never travels in a frame.
        /// </summary>
        public SortedList<string, byte[]> files;
        /// <summary>
        /// Stays 0 unless it is set, or read back from an ADMIN_PLAYER_IDENTIFIED,
        /// REGISTER_RESPONSE_OK, GAME_UPLOAD or GAME_UPLOAD_FINISH frame.
        /// </summary>
        public int gameId = 0;

        public virtual void Serialize(BinaryWriter bw, short command)
        {
            switch (command)
            {
                case CommandCodes.ADMIN_PLAYER_IDENTIFIED:
                case CommandCodes.REGISTER_RESPONSE_OK:
                    bw.Write(gameId);
                    break;
                case CommandCodes.GAME_REGISTER:
                case CommandCodes.GAME_LOGIN:
                    SerializationManager.SafeWriteString(gamename, bw);
                    SerializationManager.SafeWriteString(password, bw);
                    break;
                case CommandCodes.GAME_UPLOAD:
                    bw.Write(gameId);
                    SerializationManager.SafeWriteString(fileName, bw);
                    // A whole file goes into one frame, so the file together with the id, name and
                    // header must fit in the 199996 payload bytes that CommandQueue can send.
                    SerializationManager.WriteBytes(file, bw);
                    break;
                case CommandCodes.GAME_UPLOAD_FINISH:
                    bw.Write(gameId);
                    SerializationManager.SafeWriteString(gamename, bw);
                    break;
                case CommandCodes.ADMIN_AUTHORIZE_FAIL:
                    // Fixed 4-byte integer; the matching read discards it.
                    bw.Write(67305985);
                    break;
            }
        }

        public virtual void Deserialize(BinaryReader br, short command)
        {
            switch (command)
            {
                case CommandCodes.ADMIN_PLAYER_IDENTIFIED:
                case CommandCodes.REGISTER_RESPONSE_OK:
                    gameId = br.ReadInt32();
                    break;
                case CommandCodes.GAME_REGISTER:
                case CommandCodes.GAME_LOGIN:
                    gamename = SerializationManager.SafeReadString(br);
                    password = SerializationManager.SafeReadString(br);
                    break;
                case CommandCodes.GAME_UPLOAD:
                    gameId = br.ReadInt32();
                    fileName = SerializationManager.SafeReadString(br);
                    file = SerializationManager.ReadBytes(br);
                    break;
                case CommandCodes.GAME_UPLOAD_FINISH:
                    gameId = br.ReadInt32();
                    gamename = SerializationManager.SafeReadString(br);
                    break;
                case CommandCodes.ADMIN_AUTHORIZE_FAIL:
                    br.ReadInt32();
                    break;
            }
        }
    }
}
