/*
 * Wraps a PlayerRegisterResult for the wire, sent as a two-byte short even though the enum is
 * int-based.
 */
using System.IO;

namespace Tallatra
{
	public class PlayerRegisterResponse : IGameCommand
	{
		public PlayerRegisterResult result;

		public void Serialize(BinaryWriter bw, short command)
		{
			bw.Write((short)result);
		}

		public void Deserialize(BinaryReader br, short command)
		{
			this.result = (PlayerRegisterResult)br.ReadInt16();
		}

		public override string ToString()
		{
			return this.result.ToString();
		}
	}
}
