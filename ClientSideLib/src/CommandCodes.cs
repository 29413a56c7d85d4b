/*
 * Defines the short context codes that tag every command frame and choose how each IGameCommand
 * lays out its fields, plus a startup check that keeps these codes unique. CheckForDuplicates
 * loads the DLLs from the application base directory that are not loaded yet. It then takes
 * CommandCodes and every concrete subclass and collects all their public short constants into one
 * table. It throws on the first repeated value, or on any public field that is not a static short.
 * Subclasses can therefore add codes only as public short constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Tallatra
{
    public class CommandCodes
    {
        /// <summary>
        /// Values need not follow source order (GAME_UPLOAD_FINISH is 34 but sits before
        /// GAME_STATUS at 30); CheckForDuplicates enforces only uniqueness across this class and
        /// its subclasses.
        /// </summary>
        public const short NONE = 1;
        public const short BAN_ALL_ACTIVE_BANS = 2;
        public const short BAN_ADD = 3;
        public const short BAN_REMOVE = 4;
        public const short BAN_LOG = 5;
        public const short AUTHORIZE_REQUEST = 6;
        public const short LOGOUT = 7;
        public const short REGISTER = 8;
        public const short START_PLAY = 9;
        public const short ANON_GET_GAMES = 10;
        public const short ANON_GET_RANKING = 11;
        public const short ANON_START_PLAY = 12;
        public const short SEND_CORE_CFG = 13;
        public const short ADMIN_PLAYER_CONNECT = 14;
        public const short ADMIN_PLAYER_DISCONNECT = 15;
        public const short ADMIN_PLAYER_IDENTIFIED = 16;
        public const short ADMIN_AUTHORIZE_FAIL = 17;
        public const short AUTHORIZE_RESPONSE_OK = 18;
        public const short AUTHORIZE_RESPONSE_FAIL = 19;
        public const short REGISTER_REQUEST = 20;
        public const short REGISTER_RESPONSE_FAIL = 21;
        public const short REGISTER_RESPONSE_OK = 22;
        public const short KICK_OLD_CONNECTION = 23;
        public const short PING = 24;
        public const short PONG = 25;
        public const short ADMIN_STOP_GAME_CORE = 26;
        public const short GAME_REGISTER = 27;
        public const short GAME_LOGIN = 28;
        public const short GAME_UPLOAD = 29;
        public const short GAME_UPLOAD_FINISH = 34;
        public const short GAME_UPLOAD_NEXT = 35;
        public const short GAME_STATUS = 30;
        public const short GAME_STARTSTOP = 31;
        public const short GAME_COMPILE_OK = 36;
        public const short GAME_COMPILE_FAIL = 37;
        public const short KEEP_CONNECTION_ALIVE = 32;
        public const short KEEP_GAME_CORE_ALIVE = 33;

        public static void CheckForDuplicates()
        {
            // Returns without any check when the Mono.Runtime type resolves, which happens under
            // the Mono runtime.
            if (Type.GetType("Mono.Runtime") != null)
                return;

            Type baseType = typeof(CommandCodes);
            List<Assembly> loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            string[] loadedPaths = loadedAssemblies.Select(a => a.Location).ToArray();
            // Candidates are the *.dll files in the base directory whose full path is not already
            // the Location of a loaded assembly; the path comparison ignores case.
            string[] referencedPaths = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll");
            List<string> toLoad = referencedPaths
                .Where(r => !loadedPaths.Contains(r, StringComparer.InvariantCultureIgnoreCase))
                .ToList();
            toLoad.ForEach(path =>
            {
                // A non-managed DLL makes GetAssemblyName throw BadImageFormatException, and that
                // file is skipped; other load failures propagate to the caller.
                try { loadedAssemblies.Add(AppDomain.CurrentDomain.Load(AssemblyName.GetAssemblyName(path))); }
                catch (BadImageFormatException) { }
            });

            // Queries the AppDomain again so the newly loaded assemblies are included;
            // CommandCodes itself matches because a type is assignable from itself.
            List<Type> codeTypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(s => s.GetTypes())
                .Where(p => baseType.IsAssignableFrom(p) && !p.IsInterface && !p.IsAbstract)
                .Select(t => t.UnderlyingSystemType)
                .ToList();

            // Maps each code to "Type.Field" across all scanned types, so a subclass that reuses a
            // value also clashes. Example: a subclass constant of 24 throws and names
            // Tallatra.CommandCodes.PING as the earlier definition.
            Dictionary<short, string> values = new Dictionary<short, string>();
            foreach (Type type in codeTypes)
            {
                FieldInfo[] fields = type.GetFields();
                foreach (FieldInfo field in fields)
                {
                    if (field.IsStatic && field.IsPublic && field.FieldType == typeof(short))
                    {
                        short value = (short)field.GetValue(null);
                        if (values.ContainsKey(value))
                        {
                            throw new Exception(string.Format("Duplicated option value found '{0}.{1}',value: {2} is defined also in: '{3}'",
                                type, field.Name, value, values[value]));
                        }
                        values.Add(value, string.Format("{0}.{1}", type, field.Name));
                    }
                    else
                    {
                        // Any public field that is not a static short, such as a public int or an
                        // instance field, aborts the scan with this error.
                        throw new Exception(string.Format("Invalid inherited class:{0}. Found an invalid field: '{1}'({2}) Allowed members are only constants of type Int16!",
                            type, field.Name, field.FieldType.FullName));
                    }
                }
            }
        }
    }
}
