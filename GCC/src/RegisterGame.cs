/*
 * Editor window that registers the game name saved by the unpack step, using a password typed
 * here, and shows the server's answer. Opening it from the menu creates a ManageClient from the
 * editor settings. The Register button sends the request, and Update polls CommandQueue on each
 * call, turning register replies into the message shown in the text area.
 */
using UnityEngine;
using UnityEditor;
using System.IO;

namespace Tallatra
{
public class RegisterGame:EditorWindow
	{
		public ManageClient client;
		/// <summary>
		/// Shown masked in the password field and sent as is if left unchanged.
		/// </summary>
		public string password="*******";
		public string email="example@domain.tld";
		private float m_time = 0.0f;

		public string lastError="In order to use our cloud services, you'll need to first register your game. Your game name was already set when you unpacked our sample project. Now, all you need to do is enter a password, which you would like to use when logging in our cloud, and an e-mail, so we can contact you. It's as simple as that.";

		/// <summary>
		/// Set from whether the client library file exists when the window object is built; true
		/// disables the form.
		/// </summary>
		public bool notDeployed=true;
		
		public RegisterGame(){
		    if (System.IO.File.Exists("Assets/DLLs/ClientSideLib.dll"))
			{
					notDeployed=false;
			}
		}

		public void Register(){
			string gamename="";
			// Without a saved name nothing is sent and only an error is logged.
			if(EditorPrefs.HasKey("gameName")){
				gamename=EditorPrefs.GetString("gameName");
				// client is created when the window is opened.
				client.Register(gamename,password);
			}else{
				Debug.LogError("You have not specified a name for your game!");
			}
		}

		[MenuItem("Game Cloud/Register Game on Cloud")]
		public static void ShowWindow()
		{
			EditorWindow window=EditorWindow.GetWindow(typeof(RegisterGame),false,"GCC Register");
			window.minSize=new Vector2(650,450);
			((RegisterGame)window).client=ManageClient.FromEditorPrefs();
		}

		private void OnGUI()
		{
				
				showRegisterWindow();
		}

		private void Update()
		{
			// Replies with other codes leave the message unchanged, but each reply still triggers
			// a repaint.
			foreach(CommandPair cmd in CommandQueue.GetIncomingCommands()){
				if(cmd.Context==CommandCodes.REGISTER_RESPONSE_OK){
					// The OK reply's data is read as a GameDev to show the assigned id.
					lastError="Your game is registered on cloud with game id "+((GameDev)cmd.Data).gameId+".";
				}else if(cmd.Context==CommandCodes.REGISTER_RESPONSE_FAIL){
					lastError="Your game could not be registered: the name is taken or the password is empty.";
				}
				Repaint();
			}
		}
		private void showRegisterWindow(){
				
				GUILayout.Label("Register Game On Cloud", EditorStyles.boldLabel);
				
				EditorGUILayout.Space();
				// Everything drawn after this line, including the Register button, is shown
				// disabled until ClientSideLib.dll is deployed.
				GUI.enabled = !notDeployed;
				password=EditorGUILayout.PasswordField(new GUIContent("Admin Password","Password"),password);
				email=EditorGUILayout.TextField(new GUIContent("E-mail","Enter valid e-mail address."),email);
				EditorGUILayout.Space();
				lastError=GUILayout.TextArea(lastError, GUILayout.Width(base.position.width - 8),GUILayout.Height(50));
				EditorGUILayout.Space();
				
				Rect buttonAreaRegister = EditorGUILayout.BeginHorizontal("Button",GUILayout.Width(200));
				if(GUI.Button(buttonAreaRegister, GUIContent.none))
			    {
			        Register();
				}
				GUILayout.Label("Register");
			    EditorGUILayout.EndHorizontal();
		
				
		}
	}
}
