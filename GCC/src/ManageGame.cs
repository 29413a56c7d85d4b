/*
 * Editor window that logs a game into the cloud server and uploads its core files. Update reads
 * each incoming command on every editor tick and turns it into a status message or a further
 * action. A login answer stores gameId, and the upload button refuses to start until it is set.
 * PopulateFileList sends the first file right away, and each GAME_UPLOAD_NEXT reply from the
 * server then sends the next one, so the upload moves one file per server answer.
 */
using UnityEngine;
using UnityEditor;
using System.IO;

namespace Tallatra
{
public class ManageGame:EditorWindow
	{
		public ManageClient client;
		public string gameName="GameName";
		public string password="*******";
		private float m_time = 0.0f;
		public int gameId=0;

		public bool notDeployed=true;

		public string message="";
		public MessageType type=MessageType.Info;
		
		/// <summary>
		/// Same deployment check as RegisterGame: the window counts as deployed once
		/// ClientSideLib.dll exists.
		/// </summary>
		public ManageGame(){
		    if (System.IO.File.Exists("Assets/DLLs/ClientSideLib.dll"))
			{
					notDeployed=false;
			}
		}
		[MenuItem("Game Cloud/Manage Game in Cloud")]
		public static void ShowWindow()
		{
			EditorWindow window=EditorWindow.GetWindow(typeof(ManageGame),false,"GCC Manage Game");
			window.minSize=new Vector2(650,450);
			((ManageGame)window).client=ManageClient.FromEditorPrefs();
		}

		private void Update()
		{
			// Commands with any other code fall through the switch but still cause a repaint.
			foreach(CommandPair cmd in CommandQueue.GetIncomingCommands()){
				switch(cmd.Context){
					case CommandCodes.ADMIN_PLAYER_IDENTIFIED:
						// The upload button and every SendOneByOne call pass this id.
						gameId=((GameDev)cmd.Data).gameId;
						message="You are logged in.";
						type=MessageType.Info;
						break;
					case CommandCodes.ADMIN_AUTHORIZE_FAIL:
						message="Log in failed: wrong game name or password.";
						type=MessageType.Error;
						break;
					case CommandCodes.GAME_UPLOAD_NEXT:
						// SendOneByOne sends the head of the file list, or the finish command once
						// the list is empty.
						client.SendOneByOne(gameId,gameName);
						break;
					case CommandCodes.GAME_COMPILE_OK:
						message="Your game files are uploaded and compiled.";
						type=MessageType.Info;
						break;
					case CommandCodes.GAME_COMPILE_FAIL:
						message="Your game files could not be compiled.";
						type=MessageType.Error;
						break;
				}
				// Repainting here shows the new message without waiting for a mouse or keyboard
				// event in the window.
				Repaint();
			}
		}

		private void OnGUI()
		{
				showLoginWindow();
		}


		public void showLoginWindow(){
				
				GUILayout.Label("Manage Game On GCC", EditorStyles.boldLabel);
				
				EditorGUILayout.Space();
				// The fields and all buttons below are drawn disabled until ClientSideLib.dll is
				// deployed.
				GUI.enabled = !notDeployed;
				gameName=EditorGUILayout.TextField(new GUIContent("Game Name","Your game name"),gameName);
				password=EditorGUILayout.PasswordField(new GUIContent("Password","Your Password"),password);
				EditorGUILayout.Space();
				EditorGUILayout.Space();
				
				if (GUILayout.Button("Log in"))
					{
						// This only sends the request; the outcome arrives later in Update as
						// either identified or authorize fail.
						client.Authorize(gameName,password);    
					}
				EditorGUILayout.Space();
				EditorGUILayout.Space();
				var instructions="In order to do any of the action below, you must first log in GCC using the game name and password you entered when registering your game. Once loged, you can upload game files on GCC, show your game status, or start/stop your game.";
				instructions=GUILayout.TextArea(instructions, GUILayout.Width(base.position.width - 8),GUILayout.Height(50));
				EditorGUILayout.Space();
				EditorGUILayout.BeginHorizontal("Box", GUILayout.Width(base.position.width - 8));
				if (GUILayout.Button("Show Game Status"))
					{
						message="Show Game Status feature is in development.";
						type=MessageType.Info;
					}
				if (GUILayout.Button("Upload Game On Cloud"))
					{
						// gameId stays 0 until Update reads it from the login answer, so upload is
						// refused until then.
						if(gameId>0){
							// Only the first file is sent here; Update sends the rest as the
							// server asks for them.
							client.PopulateFileList(gameId,gameName);
							message="File upload started.";
							type=MessageType.Info;
						}else{
							message="You will first need to Log in.";
							type=MessageType.Error;
						}
					}
					if (GUILayout.Button("Start/Stop Game"))
					{
						message="Start/Stop Game feature is in development.";
						type=MessageType.Info;
					}
				EditorGUILayout.EndHorizontal();
		
				EditorGUILayout.Space();
				EditorGUILayout.Space();				
				// An empty message means nothing has been reported yet, so no help box is drawn.
				if(message!=""){EditorGUILayout.HelpBox(message, type);}
				
		}
		
		
		
	}
}
