/*
 * Builds a sample game into the open Unity project from a packed bundle, then renames it after a
 * game name the user types. The window's Generate button calls Unpack. Unpack checks the name and
 * saves it to the editor settings, writes and imports each bundled file with a placeholder swapped
 * for the name, and sets ready. Update then counts calls and, after a delay, runs DirSearch, which
 * gathers files whose names contain a fixed match string. AssetRename rewrites and renames those
 * files and adds two scenes to the build, while boolean flags pick which of the window's pages
 * OnGUI draws.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEditor;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Tallatra
{
	public class GCC:EditorWindow
	{
		/// <summary>
		/// Counts failed DirSearch runs; Update stops starting new runs once this reaches 20.
		/// </summary>
		private int errorCount=0;
		/// <summary>
		/// Set after Unpack writes a new file or after a failed DirSearch; Update clears it before
		/// each DirSearch run, so each setting gives at most one run.
		/// </summary>
		public bool ready=false;

		/// <summary>
		/// Delay counter for the rename pass; Update adds 0.01 per call, so a run comes after 200
		/// calls rather than after a fixed time.
		/// </summary>
		private float m_time = 0.0f;

		/// <summary>
		/// Paths found by the latest DirSearch; cleared at the start of each search and read by
		/// AssetRename.
		/// </summary>
		private List<string> fileList=new List<string>();
	    /// <summary>
	    /// Replaces every match of pattern regardless of letter case by searching an upper-cased
	    /// copy while copying characters from the original. For example, original xAbcY with
	    /// pattern abc and replacement Name matches at 1, copies x, then Name, resumes at 4, copies
	    /// Y, and gives xNameY.
	    /// </summary>
	    private string ReplaceEx(string original, string pattern, string replacement)
	    {
	        int count, position0, position1;
	        count = position0 = position1 = 0;
	        string upperString = original.ToUpper();
	        string upperPattern = pattern.ToUpper();
	        // Sizes the buffer for the worst case of Length / pattern.Length matches, each growing
	        // the text by the length difference. A shorter replacement gives a negative value, and
	        // Math.Max keeps the buffer at the original length; 5 chars with pattern 3 and
	        // replacement 4 gives 1 * 1, so a buffer of 6.
	        int inc = (original.Length / pattern.Length) *
	                  (replacement.Length - pattern.Length);
	        char[] chars = new char[original.Length + Math.Max(0, inc)];
	        // Each pass copies the text between the previous match and this one, then the
	        // replacement, and resumes just past the match, so matches never overlap.
	        while ((count = upperString.IndexOf(upperPattern, position0)) != -1)
	        {
	            for (int i = position0; i < count; ++i) chars[position1++] = original[i];
	            for (int i = 0; i < replacement.Length; ++i) chars[position1++] = replacement[i];
	            position0 = count + pattern.Length;
	        }
	        // position0 stays 0 only when nothing matched, because any match moves it past the
	        // pattern; the original string is then returned unchanged.
	        if (position0 == 0) return original;
	        for (int i = position0; i < original.Length; ++i) chars[position1++] = original[i];
	        return new string(chars, 0, position1);
	    }
	    /// <summary>
	    /// Collects files whose names contain sMatch from the top level of the Scripts and
	    /// Resources folders under sDir. It renames them using the window's gameName field and
	    /// switches to the first instructions page. A missing folder makes GetFiles throw, which
	    /// lands in the catch.
	    /// </summary>
	    public void DirSearch(String sDir, String sMatch)
		{
			try
			{                              
				fileList.Clear();
				List<string> dirs=new List<string>();
				dirs.Add(sDir+"/Scripts/");
				dirs.Add(sDir+"/Resources/");

				foreach (string d in dirs)
				{
					string[] files=System.IO.Directory.GetFiles(d,"*"+sMatch+"*");
               		for(int i=0;i<files.Length;i++)
	                {
	                    	fileList.Add(files[i]);
	                }
                }
                
	                // Passes the gameName field, so the new name is whatever the text field held.
	                AssetRename(sMatch,gameName);
	                showFirstInstructions=true;
	                showWindow=false;
            }
			catch (System.Exception excpt)
			{
				// A failure sets ready again so Update retries; errorCount caps the retries at
				// 20.
				errorCount++;
				ready=true;
				Debug.LogError(excpt.Message);
			}
		}
		
		/// <summary>
		/// Imports one asset path and refreshes the asset database; always returns true.
		/// </summary>
		public bool AssetImporter(string asset){
    	   AssetDatabase.ImportAsset(asset,ImportAssetOptions.Default);
    	   AssetDatabase.Refresh();
    	   return true;
    	}
    	
    	public void PackageImporter(string packagePath)
		{
    	   // The false argument imports the package without the interactive import dialog.
    	   AssetDatabase.ImportPackage(packagePath,false);
    	}
    	
		/// <summary>
		/// For each found file, swaps pattern in its path and keeps the file name without extension
		/// as the new asset name. C# files also get pattern replaced in their text and written back
		/// before the rename, and afterwards the two scenes are added to the build and the database
		/// is refreshed.
		/// </summary>
		public void AssetRename(string pattern,string gameName){
		  foreach (string file in fileList)
		  {
		  	
		  	// Only the base name is kept: Assets/Scripts/aPatB.cs with pattern Pat and name G
		  	// gives aGB.
		  	string newName=System.IO.Path.GetFileNameWithoutExtension(ReplaceEx(file,pattern,gameName));
		  	if(System.IO.Path.GetExtension(file)==".cs"){
			  	// Read with the system default encoding; WriteAllText without an encoding writes
			  	// it back as UTF-8.
			  	string fileText = File.ReadAllText(file,Encoding.Default);
			  	fileText=ReplaceEx(fileText,pattern,gameName);
			  	File.WriteAllText(file,fileText);
			}
		    AssetDatabase.RenameAsset(file,newName);
		  }
          AddScenesToBuild();
		  Debug.Log("Game Cloud Tallatra deployment has finished!");
          AssetDatabase.Refresh();
		}

        /// <summary>
        /// Appends the Login and Game scenes, enabled, after the existing build scenes and keeps
        /// every existing entry; a repeat call appends them again.
        /// </summary>
        public void AddScenesToBuild()
        {
            string[] scene_names = new string[] { "Assets/Login.unity", "Assets/Game.unity" };
            EditorBuildSettingsScene[] original_scenes = EditorBuildSettings.scenes;
            EditorBuildSettingsScene[] new_scenes = new EditorBuildSettingsScene[original_scenes.Length + scene_names.Length];
            System.Array.Copy(original_scenes, new_scenes, original_scenes.Length);

            int sceneIndex = 0;
            int iteratorIndex = original_scenes.Length;
            for (sceneIndex = 0; sceneIndex < scene_names.Length; ++sceneIndex)
            {
                new_scenes[iteratorIndex] = new EditorBuildSettingsScene(scene_names[sceneIndex], true);
                ++iteratorIndex;
            }
            EditorBuildSettings.scenes = new_scenes;

        }

		/// <summary>
		/// Expects a bundle holding an Int32 file count and an Int32 version, then per file an
		/// Int32 byte length, a length-prefixed path string and that many bytes. The name rules are
		/// checked before anything is read, and a version mismatch stops before any file is
		/// written.
		/// </summary>
		public void Unpack(string filename,string gameName,string pattern,string filePattern,int version=1)
		{	
				if(!(gameName.Length<=8 && gameName.Length>=1)){
					Debug.LogError("The Game Name must be between 1 and 8 characters in length");
					return;
				}
				
				// Only the first character is tested here; it must be an ASCII letter.
				if(!Regex.IsMatch(gameName[0].ToString(),@"^[a-zA-Z]+$")){
					Debug.LogError("The Game Name can only start with alphabetical characters (a-z A-Z)");
					return;
				}
				
				// The \w class also admits underscores and non-ASCII letters and digits.
				if(!Regex.IsMatch(gameName,@"^[\w]+$")){	
					Debug.LogError("The Game Name can only contain alphanumeric characters (a-z A-Z 0-9)");
					return;
				}
				
				// Saved under the key gameName, which RegisterGame reads when registering.
				EditorPrefs.SetString("gameName",gameName);
				
				using (var ms = new MemoryStream())
	            {
					    
					    	// The whole bundle is read into memory before parsing starts.
					    	byte[] packedBytes=File.ReadAllBytes(filename);
							ms.Write(packedBytes, 0, packedBytes.Length);
						    ms.Position = 0;
						    BinaryReader binReader = new BinaryReader(ms);
						    int fileCount = binReader.ReadInt32();
						    int versionPacked= binReader.ReadInt32();
						    
						    if(versionPacked!=version){
								Debug.LogError("The Tallatra.bin version does not correspond to GCC.dll's version!");
								return;
							}
							
						    for(int i=0; i < fileCount; i++)
						    {
						        int dataLength = binReader.ReadInt32(); 
						        string filepath=binReader.ReadString();
						        // The placeholder in each stored path is replaced by the game
						        // name, so files land under name-specific paths.
						        filepath=ReplaceEx(filepath,pattern,gameName);
						        // An existing file is skipped; its data bytes are read past so the
						        // next length lines up.
						        if(!File.Exists(filepath)){
						        	Directory.CreateDirectory(Path.GetDirectoryName(filepath));
						        	string extension=Path.GetExtension(filepath);
						        	// Files with these extensions are copied byte for byte; every
						        	// other file is treated as text.
						        	if(extension==".dll" || extension==".unity" || extension==".unitypackage" || extension==".prefab" || extension==".jpg" || extension==".pdb" || extension==".backup")
						        	{
										byte[] fileByteArray=binReader.ReadBytes(dataLength);
										using(FileStream fs = File.Create(filepath)){}
						                File.WriteAllBytes(filepath,fileByteArray);
						                // Packages go through ImportPackage, and other binary
						                // files through AssetImporter.
						                if(extension!=".unitypackage")
										{
											AssetImporter(filepath);
										}
										else
										{
											PackageImporter(filepath);								
										}			        		
						        	}
							        else
							        {
						        		using(StreamWriter writer=new StreamWriter(filepath)){
							        		// Decoded with the system default encoding and given
							        		// the placeholder swap, then written by StreamWriter,
							        		// which uses UTF-8.
							        		string fileText=Encoding.Default.GetString(binReader.ReadBytes(dataLength));
							        		fileText=ReplaceEx(fileText,pattern,gameName);
						        			writer.Write(fileText);	
						        		}
						        		AssetImporter(filepath);

						        	}
								    // Each newly written file sets ready, which lets Update run
								    // the rename pass once its delay has elapsed.
								    ready=true;
								}else{
						        	Debug.LogError("The file "+filepath+" already exists...");
						        	binReader.ReadBytes(dataLength);
						        }
						    }
				}
		    }
				
		

		/// <summary>
		/// Menu entry that opens the GCC window, or focuses it if already open.
		/// </summary>
		[MenuItem("Game Cloud/Generate Game Files")]
		public static void ShowWindow()
		{
			EditorWindow window=EditorWindow.GetWindow(typeof(GCC),false,"GCC");
			window.minSize=new Vector2(650,450);
		}
		private string gameName="MyGame";
		private bool showWindow=true;
		private bool showFirstInstructions=false;
		private bool showSecondInstructions=false;
		private bool showPostgreWindow=false;

		/// <summary>
		/// Draws one page: the flags are tested in order and the first one set wins, so showWindow
		/// hides every other page.
		/// </summary>
		private void OnGUI()
		{
			if(showWindow){
				ShowGameWindow();
                return;
			}
			if(showFirstInstructions){
				ShowFirstInstructionsWindow();
				return;
			}
			if(showSecondInstructions)
            {
                ShowSecondInstructionsWindow();
                return;
			}
			if(showPostgreWindow)
			{
				ShowPostgreWindow();
			}
		}
		private void Update()
		{
			if (ready && errorCount<20) {  
				m_time += .01f;  
				if (m_time >= 2.0f) 
				{  
					m_time = .0f;  
					// Cleared before the search, so only a new Unpack or a failure can bring about
					// another run.
					ready=false;
					DirSearch("Assets","Corvane");  
					Repaint();  
				}  
			}
		}
		public void ShowGameWindow(){
			GUILayout.Label("Game Cloud Settings", EditorStyles.boldLabel);
            EditorGUILayout.Space();
			gameName=EditorGUILayout.TextField(new GUIContent("Game Name","The Game Name must be between 1 - 8 chars in length and can contain only alphanumeric characters"),gameName);
            EditorGUILayout.Space();
            var description=@"GCC will add two scenes to your game project: Login and Game. Thus a small sample multi-player game can be played. Also a new Visual Studio solution named Yemulator will be added to the root folder containing the Unity game project. It contains a GCC server emulator. It must be running so the Unity projecct can register and login players.";
			// The text is rebuilt each frame, so edits typed into the area are not kept.
			description=GUILayout.TextArea(description, GUILayout.Width(base.position.width - 8), GUILayout.Height(100));
		    EditorGUILayout.Space();
			
			
				// The horizontal group's rect serves as one invisible button, so a click anywhere
				// on the label area counts.
				Rect buttonAreaStart = EditorGUILayout.BeginHorizontal("Button",GUILayout.Width(200));
				if(GUI.Button(buttonAreaStart, GUIContent.none))
			    {
			        // Uses the bundle in the editor folder, with the placeholder {GameName}
			        // replaced by the typed name.
			        Unpack("Assets/Editor/GCC/Tallatra.bin",gameName,"{GameName}","Corvane");
				}
				GUILayout.Label("Generate Game Files");
			    EditorGUILayout.EndHorizontal();
			    
			    
			    
			    
			    
			    Rect buttonAreaInstructions = EditorGUILayout.BeginHorizontal("Button",GUILayout.Width(200));
				if(GUI.Button(buttonAreaInstructions, GUIContent.none))
			    {
			    	showWindow=false;
			    	showFirstInstructions=true;
			    }
				GUILayout.Label("Read Instructions");
			    EditorGUILayout.EndHorizontal();
			    
 
		}
		
		public void ShowFirstInstructionsWindow(){
				GUILayout.Label("Game Cloud Settings", EditorStyles.boldLabel);
				string instructions="The client side demo and server emulator are deployed now. Please make sure you have running a PostgreSQL database server! Then restore the file named game_yourgamename.backup to a database game_yourgamename. Go edit DBConnectionString in app.config in Yemulator Visual Studio solution and make it match your db server address, port, user and password.Compile and run the Yemulator solution. Run the Unity project. Now you can register and login players and see them interact on the game scene.";
				instructions=GUILayout.TextArea(instructions, GUILayout.Width(base.position.width - 8), GUILayout.Height(base.position.height-100));
				

				
				Rect buttonAreaMore = EditorGUILayout.BeginHorizontal("Button",GUILayout.Width(200));
				if(GUI.Button(buttonAreaMore, GUIContent.none))
			    {
			    	showFirstInstructions=false;
			    	showSecondInstructions=true;
			    }
				GUILayout.Label("More");
			    EditorGUILayout.EndHorizontal();

				Rect buttonAreaClose = EditorGUILayout.BeginHorizontal("Button",GUILayout.Width(200));
				if(GUI.Button(buttonAreaClose, GUIContent.none))
			    {
			    	showSecondInstructions=false;
			    	showWindow=true;
					this.Close();
			    }
				GUILayout.Label("Close");
			    EditorGUILayout.EndHorizontal();

		}


		public void ShowSecondInstructionsWindow(){
				GUILayout.Label("Game Cloud Settings", EditorStyles.boldLabel);
				string instructions="Read Game Cloud Tallatra documentation at http://www.devportal.example \nCheck our forum at http://forum.devportal.example \nFind time for our Terms and Conditions document: http://devportal.example/Terms_and_conditions.pdf";
				instructions=GUILayout.TextArea(instructions, GUILayout.Width(base.position.width - 8), GUILayout.Height(base.position.height-100));
				
				Rect buttonAreaBack = EditorGUILayout.BeginHorizontal("Button",GUILayout.Width(200));
				if(GUI.Button(buttonAreaBack, GUIContent.none))
			    {
			    	showSecondInstructions=false;
			    	showFirstInstructions=true;
			    }
				GUILayout.Label("Back");
			    EditorGUILayout.EndHorizontal();

				Rect buttonAreaClose = EditorGUILayout.BeginHorizontal("Button",GUILayout.Width(200));
				if(GUI.Button(buttonAreaClose, GUIContent.none))
			    {
			    	showSecondInstructions=false;
			    	showWindow=true;
					this.Close();
			    }
				GUILayout.Label("Close");
			    EditorGUILayout.EndHorizontal();

		}

		public void ShowPostgreWindow(){
				GUILayout.Label("Game Cloud PostgreSQL Settings", EditorStyles.boldLabel);
				EditorGUILayout.Space();
				EditorGUILayout.HelpBox("It appears that you do not have PostgreSQL installed on your system. Do you want us to install it for you?", MessageType.Info);
				EditorGUILayout.Space();
				EditorGUILayout.Space();
				
				EditorGUILayout.BeginHorizontal("Box", GUILayout.Width(base.position.width - 8));
		        if (GUILayout.Button("Yes, install it for me"))
		        {
		            
		        }
		        // Returns to the first instructions page.
		        if (GUILayout.Button("No, I'll install it manually"))
		        {
		            showFirstInstructions=true;
		            showPostgreWindow=false;
		        }
		        EditorGUILayout.EndHorizontal();
		}
	
	}

}
