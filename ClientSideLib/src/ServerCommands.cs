namespace Tallatra
{
	/// <summary>
	/// The wire command codes a Player is sent with; where a CommandCodes constant names the same
	/// step, its value is taken.
	/// </summary>
	public enum ServerCommands : short
	{
		Login = CommandCodes.AUTHORIZE_REQUEST,
		Register = CommandCodes.REGISTER_REQUEST,
		PlayerHasLoggedIn = CommandCodes.ADMIN_PLAYER_IDENTIFIED,
		DroppedOutBecauseOtherLogin = CommandCodes.KICK_OLD_CONNECTION,
		LoadPlayerData = 38,
		DeletePlayerData = 39,
		SavePlayerData = 40
	}
}
