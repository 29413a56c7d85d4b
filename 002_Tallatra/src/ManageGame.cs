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
		    if (System.IO.File.Exists("Assets\\DLLs\\ClientSideLib.dll"))
			{
					notDeployed=false;
			}
		}
		[MenuItem("Game Cloud/Manage Game in Cloud")]
		public static void ShowWindow()
		{
			EditorWindow window=EditorWindow.GetWindow(typeof(ManageGame),false,"GCC Manage Game");
			window.minSize=new Vector2(650,450);
		}

		private void Update()
		{
		}

		private void OnGUI()
		{
				showLoginWindow();
		}


		public void showLoginWindow(){
				
				GUILayout.Label("Manage Game On GCC", EditorStyles.boldLabel);
				
				EditorGUILayout.Space();
				// The fields and all buttons below are drawn disabled from here on.
				GUI.enabled = false;
				gameName=EditorGUILayout.TextField(new GUIContent("Game Name","Your game name"),gameName);
				password=EditorGUILayout.PasswordField(new GUIContent("Password","Your Password"),password);
				EditorGUILayout.Space();
				EditorGUILayout.Space();
				
				if (GUILayout.Button("Log in"))
					{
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
						// gameId stays 0 until something outside this window sets it after login,
						// so upload is refused until then.
						if(gameId>0){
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
