/*
 * Message that carries one int key, written and read as four bytes whatever the command.
 */
using System.IO;

namespace Tallatra
{
	public class PingPongMessage : IGameCommand
	{
		public int key;

		public void Serialize(BinaryWriter bw, short command)
		{
			bw.Write(key);
		}

		public void Deserialize(BinaryReader br, short command)
		{
			key = br.ReadInt32();
		}
	}
}
