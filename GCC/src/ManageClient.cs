/*
 * Sends game registration, login and game source files to a server through the CommandQueue, each
 * request as a GameDev tagged with a command code. Building a client sets where CommandQueue
 * connects and where disconnect errors go. Files go either all at once through sendData, which
 * ends with a finish command carrying the password, or one per call through PopulateFileList and
 * SendOneByOne, which work from the queue in the files field.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEditor;

namespace Tallatra
{
	/// <summary>
	/// Keeps names and contents in two parallel lists that addFile keeps in step; getFile turns
	/// them into a dictionary, where a repeated name makes Dictionary.Add throw.
	/// </summary>
	internal class FileLists{
		private List<string> fileName;
		private List<byte[]> fileContents;

		public FileLists(){
			fileName=new List<string>();
			fileContents=new List<byte[]>();
		}

		public void addFile(string file,byte[] contents){
			fileName.Add(file);
			fileContents.Add(contents);
		}

		public Dictionary <string,byte[]> getFile(){
			Dictionary <string,byte[]> files=new Dictionary<string, byte[]>();
			for(int i=0;i<fileName.Count;i++){
				files.Add(fileName[i],fileContents[i]);
			}
			return files;
		}
	}
	
	public class ManageClient{
		private const short RegisterGameCommand=CommandCodes.GAME_REGISTER;
		private const short AuthorizeGameCommand=CommandCodes.GAME_LOGIN;
		private const short SetGameFileCommand=CommandCodes.GAME_UPLOAD;
		private const short FinishUploadCommand=CommandCodes.GAME_UPLOAD_FINISH;

		static public void OnNetDisconnected(string errorText)
		{
			Debug.LogError(errorText);
		}
		
		/// <summary>
		/// Queue of paths for SendOneByOne; filled by PopulateFileList and drained from the front.
		/// </summary>
		private List<string>files;
		
		public ManageClient(string ip,int port){
			CommandQueue.SetConnectionPoint(ip, port, 0);
			CommandQueue.disconnectedCallback = OnNetDisconnected;
			files=new List<string>();
		}

		/// <summary>
		/// A client at the server address and port of the editor settings GCCServerAddress and
		/// GCCServerPort; this machine by default.
		/// </summary>
		public static ManageClient FromEditorPrefs(){
			return new ManageClient(EditorPrefs.GetString("GCCServerAddress","127.0.0.1"),EditorPrefs.GetInt("GCCServerPort",7575));
		}
		
		public void Register(string gamename,string password){
			GameDev gd=new GameDev();
			gd.gamename=gamename;
			gd.password=password;
			CommandQueue.Send(gd,RegisterGameCommand);
		}

		public void Authorize(string gamename,string password){
			GameDev gd=new GameDev();
			gd.gamename=gamename;
			gd.password=password;
			CommandQueue.Send(gd,AuthorizeGameCommand);
		}

		public void sendData(string gamename,string password)
		{
			// Only top-level .cs files are sent, by file name without directory, so the same name
			// in both folders is sent twice.
			string[] coreFiles =System.IO.Directory.GetFiles("Assets/GameCore/", "*.cs");
			foreach (string file in coreFiles)
	        {
					GameDev gd=new GameDev();
					gd.gamename=gamename;
					gd.fileName=Path.GetFileName(file);
					gd.file=File.ReadAllBytes(file);
					Debug.Log("Writing file "+file);
					CommandQueue.Send(gd,SetGameFileCommand);
			        
	        }
			coreFiles =System.IO.Directory.GetFiles("Yemulator/Yemulator/GameCore/", "*.cs");
			foreach (string file in coreFiles)
	        {
					GameDev gd=new GameDev();
					gd.gamename=gamename;
					gd.fileName=Path.GetFileName(file);
					gd.file=File.ReadAllBytes(file);
					Debug.Log("Writing file "+file);
					CommandQueue.Send(gd,SetGameFileCommand);
			        
	        }
	        
	        // After every file is sent, the finish command carrying the credentials closes the
	        // upload.
	        GameDev finish=new GameDev();
	        finish.gamename=gamename;
	        finish.password=password;
			CommandQueue.Send(finish,FinishUploadCommand);
		}


		/// <summary>
		/// Sends only the head of the queue per call; an empty queue sends the finish command
		/// instead. Each further file needs a further call.
		/// </summary>
		public void SendOneByOne(int gameId, string gameName){
				if(files.Count>0){
					GameDev gd=new GameDev();
					gd.gameId=gameId;
					gd.fileName=Path.GetFileName(files[0]);
					gd.file=File.ReadAllBytes(files[0]);
					Debug.Log("Writing file "+files[0]);
					CommandQueue.Send(gd,SetGameFileCommand);
					files.RemoveAt(0);
				}else{
					// This finish message carries the id and name but no password, unlike the one
					// in sendData.
					GameDev gd=new GameDev();
					gd.gameId=gameId;
					gd.gamename=gameName;
					Debug.Log("Finishing file upload");
					CommandQueue.Send(gd,FinishUploadCommand);
				}
		}
		
		public void PopulateFileList(int gameId, string gameName){
			// Takes .cs files whose names start with the game name and appends one fixed
			// server-side path. With two matches the queue holds three paths: calls one to three
			// send them, and the fourth sends finish.
			files = System.IO.Directory.GetFiles("Assets/GameCore/", gameName+"*.cs").ToList();
			files.Add("Yemulator/Yemulator/GameCore/"+gameName+"GameCore.cs");
			SendOneByOne(gameId, gameName);
		}
	
	}
}
