using System.IO;

namespace Tallatra
{
	/// <summary>
	/// <para>Take note that this interface is used in the serialization of interface objects</para>
	/// </summary>
	public interface IGameCommand
	{ 
		/// <summary>
		/// Deserialize must read exactly what Serialize wrote for the same command, in the same
		/// order, or later reads misalign.
		/// </summary>
		void Serialize(BinaryWriter bw, short command);
		void Deserialize(BinaryReader br, short command);
	}

	public enum GameRegisterResult : int
	{
		OK = 0,
		UsernameBusy = 1,
		WeakPassword = 2,
		Banned = 3,
		ServerError = 4,
		LoggedInAlready = 5
	}

	public enum PlayerRegisterResult : int
	{
		OK = 0,
		UsernameBusy = 1,
		WeakPassword = 2,
		Banned = 3,
		ServerError = 4,
		LoggedInAlready = 5
	}

	public enum ReadState
	{
		Idle,
		ReadLength,
		ReadData
	}
}
