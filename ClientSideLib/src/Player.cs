/*
 * Player account data sent as message content, with a wire layout chosen by the command code. Load
 * and delete send playerId; login and register send username then password as SafeWriteString
 * strings. PlayerHasLoggedIn sends one fixed int, which the reader discards. Other command values
 * write nothing, and belongings is not written here.
 */
using System;
using System.IO;
namespace Tallatra
{
	public class Player : IGameCommand
	{
		public string username;
		public string password;
		public int playerId;
		public IGameCommand belongings;

		public virtual void Serialize(BinaryWriter bw, short command)
		{
			switch ((ServerCommands)command)
			{
			case ServerCommands.LoadPlayerData:
			case ServerCommands.DeletePlayerData:
				bw.Write(this.playerId);
				break;
			case ServerCommands.Login:
			case ServerCommands.Register:
				SerializationManager.SafeWriteString(this.username, bw);
				SerializationManager.SafeWriteString(this.password, bw);
				break;

			case ServerCommands.PlayerHasLoggedIn:
				bw.Write(67305985);
				break;
			case ServerCommands.DroppedOutBecauseOtherLogin:
				break;
			case ServerCommands.SavePlayerData:
				break;
			}
		}

		/// <summary>
		/// Must match Serialize case by case, because reading a field the writer skipped would
		/// shift every later read in the stream.
		/// </summary>
		public virtual void Deserialize(BinaryReader br, short command)
		{
			switch ((ServerCommands)command)
			{
			case ServerCommands.LoadPlayerData:
			case ServerCommands.DeletePlayerData:
				playerId = br.ReadInt32();
				break;
			case ServerCommands.Login:
			case ServerCommands.Register:
				this.username = SerializationManager.SafeReadString(br);
				this.password = SerializationManager.SafeReadString(br);
				break;

			case ServerCommands.PlayerHasLoggedIn:
				br.ReadInt32();
				break;
			case ServerCommands.DroppedOutBecauseOtherLogin:
				break;
			case ServerCommands.SavePlayerData:
				break;
			}
		}

		public override string ToString()
		{
			return String.Format("Player ID:{0} Username:{1}", playerId, username);
		}
	}
}
