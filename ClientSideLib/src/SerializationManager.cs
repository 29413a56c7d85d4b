/*
 * Maps IGameCommand types to ushort codes and uses them to frame messages as a short command, a
 * ushort type code and the type's own body, with 65535 meaning no body. Codes are assigned by
 * scanning an assembly for concrete implementors in a stable order and numbering them upward from
 * a start index, so both ends must register the same types with the same start to agree. It also
 * provides length-prefixed helpers for strings, ushort and byte lists, byte arrays and named file
 * sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Tallatra
{
	public static class SerializationManager
	{
		public const int PROTOCOL_VERSION = 1;

		/// <summary>
		/// This map and the reverse map below are filled together by AddSerializableCommands and
		/// must stay mirror images.
		/// </summary>
		public static Dictionary<ushort, Type> SerializationTypes = new Dictionary<ushort, Type>();

		public static Dictionary<Type, ushort> SerializationTypes2TypeCodes = new Dictionary<Type, ushort>();

		static bool initialized = false;

		public static string ExceptionContent = string.Empty;

		private static void WriteMessage(string message)
	    {
	        if (WriteMessageCallback != null)
	        {
	            WriteMessageCallback("SerializationManager: " + message);
	        }
	        else
	        {
	            Console.WriteLine("SerializationManager: " + message);
	        }
	    }

		public static Action<string> WriteMessageCallback = null;

		/// <summary>
		/// Runs the duplicate check once. Any exception is stored as text in ExceptionContent
		/// instead of being thrown, so callers must inspect that field.
		/// </summary>
		public static void Init()
		{
			if (initialized)
				return;

			try
			{
				CommandCodes.CheckForDuplicates();
			}
			catch (Exception ex)
			{
				ExceptionContent = ex.ToString();
			}

			initialized = true;
		}

		public static System.Type[] GetICommandImplementors(Assembly assembly)
		{
			Type baseType = typeof(IGameCommand);
			// OrderBy on a bool puts types without ServerCommandAttribute before those with it,
			// and ThenBy name fixes the order within each group, so codes don't depend on
			// reflection order.
			return assembly.GetTypes().Where((Type p) => baseType.IsAssignableFrom(p) && p.IsInterface == false && p.IsAbstract == false)
				.OrderBy(t => t.IsDefined(typeof(ServerCommandAttribute), false))
				.ThenBy(t => t.Name)
				.ToArray();
		}

		public static KeyValuePair<ushort, string>[] DebugSerTypes
		{
			get
			{
				var kvp = new KeyValuePair<ushort, string>[SerializationTypes.Count + 1];
				int index = 0;
				foreach (KeyValuePair<ushort, Type> kv in SerializationTypes)
				{
					kvp[index] = new KeyValuePair<ushort, string>(kv.Key, kv.Value.Name);
					index++;
				}
				// Adds one extra final entry, keyed 31000, holding the executing assembly's full
				// name, which is why the array is one longer than the map.
				kvp[index] = new KeyValuePair<ushort, string>(31000, Assembly.GetExecutingAssembly().FullName);
				return kvp;
			}
		}

		public static void LoadSerializableCommands(Assembly asm, ushort startIndex)
		{
			WriteMessage(string.Format("Called LoadSerializableCommands({0}), startIndex:{1}", asm.FullName, startIndex));
			AddSerializableCommands(GetICommandImplementors(asm), startIndex);
		}

		public static void LoadSerializableCommands(Type t, ushort startIndex)
		{
			WriteMessage(string.Format("Called LoadSerializableCommands(Type:{0}), startIndex:{1}", t.FullName, startIndex));
			LoadSerializableCommands(Assembly.GetAssembly(t), startIndex);
		}

		/// <summary>
		/// Numbers types consecutively; three types from 100 get 100, 101 and 102. The code entry
		/// is added before the type check, so when a type is already registered, the first map
		/// keeps the new code and the reverse map does not.
		/// </summary>
		public static void AddSerializableCommands(Type[] types, ushort startIndex)
		{
			foreach (Type type in types)
			{
				if (SerializationTypes.ContainsKey(startIndex))
				{
					throw new Exception("SerMan already has code " + startIndex.ToString());
				}

				SerializationTypes.Add(startIndex, type);

				if (SerializationTypes2TypeCodes.ContainsKey(type))
				{
					throw new Exception("SerMan already has type " + type.Name);
				}

				SerializationTypes2TypeCodes.Add(type, startIndex);
				startIndex++;
			}
		}

		/// <summary>
		/// Reads the framing that SerializeWithNoLength writes. The registered type needs a
		/// parameterless constructor for Activator.CreateInstance.
		/// </summary>
		public static IGameCommand Deserialize(BinaryReader br, out short command)
		{
			command = br.ReadInt16();
			ushort serializationCode = br.ReadUInt16();

			if (serializationCode == ushort.MaxValue) // the null code is 65535
			{
				return null; // meaning there is no content message attached
			}

			if (!SerializationTypes.ContainsKey(serializationCode))
			{
				throw new InvalidDataException(string.Format("Unrecognized type code:{0}", serializationCode));
			}

			IGameCommand instance = (IGameCommand)Activator.CreateInstance(SerializationTypes[serializationCode]);

			instance.Deserialize(br, command);

			return instance;
		}

		public static void SerializeWithNoLength(IGameCommand content, short command, BinaryWriter bw)
		{
			ushort serializationCode;
			if (content == null)
			{
				serializationCode = ushort.MaxValue;
			}
			else
			{
				Type type = content.GetType();
				// Lookup uses the exact runtime type, so a subclass of a registered type needs its
				// own code.
				if (!SerializationTypes2TypeCodes.ContainsKey(type))
				{
					throw new InvalidDataException(string.Format("Unrecognized type:{0}", type));
				}

				serializationCode = SerializationTypes2TypeCodes[type];
			}

			bw.Write(command);
			bw.Write(serializationCode);

			if (content != null)
			{
				content.Serialize(bw, command);
			}
		}

		/// <summary>
		/// Writes a short char count, then each char through BinaryWriter, whose byte width depends
		/// on its encoding. For example, "ab" writes count 2 followed by 'a' and 'b', and an empty
		/// string writes only 0.
		/// </summary>
		public static void SafeWriteString(string s, BinaryWriter bw)
		{
			if (s == null)
			{
				bw.Write((short)-1); // even though 0 could be used, we use -1 to signal a null string, distinguishing from empty string
			}
			else
			{
				char[] arr = s.ToCharArray();
				short len = (short)arr.Length;
				bw.Write(len);
				
				foreach (char c in arr)
				{
					bw.Write(c);
				}
			}
		}

		public static string SafeReadString(BinaryReader br)
		{
			short len = br.ReadInt16();

			if (len == -1)
				return null;

			// Caps reads at 2000 chars so corrupt input can't trigger a huge allocation.
			if (len > 2000)
			{
				throw new Exception("Deserializing too long string!");
			}

			var chars = new char[len];
			for (var i = 0; i < len; ++i)
			{
				chars[i] = br.ReadChar();
			}

			return new string(chars);
		}

		/// <summary>
		/// Places the length of the list first and then each element
		/// </summary>
		/// <param name="uint16s"></param>
		/// <param name="bw"></param>
		public static void WriteUint16List(List<ushort> uint16s, BinaryWriter bw)
		{
			// The count goes out as one byte, so lists over 255 items are refused.
			if (uint16s.Count > byte.MaxValue)
				throw new InvalidDataException(string.Format("Too many list items:{0}", uint16s.Count));
			bw.Write((byte)uint16s.Count);
			foreach (ushort s in uint16s)
				bw.Write(s);
		}

		public static List<ushort> ReadUint16List(BinaryReader br)
		{
			var items = new List<ushort>();
			byte count = br.ReadByte();
			while (count > 0)
			{
				items.Add(br.ReadUInt16());
				count--;
			}
			return items;
		}

		/// <summary>
		/// Places the length of the list first and then each element
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="bw"></param>
		public static void WriteByteList(List<byte> bytes, BinaryWriter bw)
		{
			// The count is a ushort and the items are single bytes, read back in the same order by
			// ReadByteList.
			bw.Write((ushort)bytes.Count);
			for (int i = 0; i < bytes.Count; i++)
			{
				bw.Write(bytes[i]);
			}
		}

		public static List<byte> ReadByteList(BinaryReader br)
		{
			var items = new List<byte>();
			ushort count = br.ReadUInt16();
			while (count > 0)
			{
				items.Add(br.ReadByte());
				count--;
			}
			return items;
		}

        public static void WriteBytes(byte[] bytes, BinaryWriter bw)
        {
            bw.Write((ushort)bytes.Length);
            bw.Write(bytes);
        }

        /// <summary>
        /// BinaryReader.ReadBytes returns fewer bytes than asked if the stream ends early.
        /// </summary>
        public static byte[] ReadBytes(BinaryReader br)
        {
            int length = br.ReadUInt16();
            return br.ReadBytes(length);
        }

		/// <summary>
		/// Layout per file: int byte length, then the name as a BinaryWriter length-prefixed
		/// string, then the bytes; ReadGameFiles reads in the same order.
		/// </summary>
		public static void WriteGameFiles(SortedList<string, byte[]> files, BinaryWriter bw)
		{
			bw.Write(files.Count);

			foreach (KeyValuePair<string, byte[]> fileEntry in files)
			{
				bw.Write(fileEntry.Value.Length);
				bw.Write(fileEntry.Key);
				bw.Write(fileEntry.Value);
			}
		}

		public static SortedList<string, byte[]> ReadGameFiles(BinaryReader br)
		{
			var files = new SortedList<string, byte[]>();
			int remainingCount = br.ReadInt32();
			while (remainingCount > 0)
			{
				int length = br.ReadInt32();
				// SortedList.Add throws if two entries share a name.
				files.Add(br.ReadString(), ReadLengthPrefixedBytes(br, length));
				remainingCount--;
			}
			return files;
		}

		/// <summary>
		/// Copies in chunks of up to 81920 bytes, so a length of 200000 takes at least three reads.
		/// A zero length skips the loop and returns an empty array.
		/// </summary>
		private static byte[] ReadLengthPrefixedBytes(BinaryReader br, int length)
		{
			if (length < 0)
			{
				throw new InvalidDataException(string.Format("Invalid game file length:{0}", length));
			}

			using (var ms = new MemoryStream())
			{
				var buffer = new byte[Math.Min(length, 81920)];
				int remaining = length;
				while (remaining > 0)
				{
					int read = br.Read(buffer, 0, Math.Min(remaining, buffer.Length));
					if (read == 0)
						throw new EndOfStreamException(string.Format("Game file cut short:{0} of {1} bytes", length - remaining, length));
					ms.Write(buffer, 0, read);
					remaining -= read;
				}
				return ms.ToArray();
			}
		}
	}
}
