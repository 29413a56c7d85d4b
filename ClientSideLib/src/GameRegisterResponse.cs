/*
 * Sends one register result as a 2-byte value in every context; Deserialize casts that short back
 * to GameRegisterResult.
 */
using System.IO;

namespace Tallatra
{
    internal class GameRegisterResponse : IGameCommand
    {
        public GameRegisterResult result;

        public void Serialize(BinaryWriter bw, short command)
        {
            bw.Write((short)result);
        }

        public void Deserialize(BinaryReader br, short command)
        {
            result = (GameRegisterResult)br.ReadInt16();
        }

        public override string ToString()
        {
            return result.ToString();
        }
    }
}
