using System;
using System.IO;
using System.Text;

namespace Halo2Map.Tests
{
	/// <summary>
	/// Writes the tests' own map file in the layout Halo2.Map reads: a 2048-byte header, the
	/// null-terminated paths, the tag index, then each tag's meta, the last one ending the file.
	/// </summary>
	public static class TestMap
	{
		public const int Magic = 0x40000000;
		public static readonly string[] Classes = {"weap", "hlmt", "bitm", "weap", "vehi", "scnr"};
		public static readonly string[] Paths =
		{
			@"objects\weapons\rifle\battle_rifle\battle_rifle",
			@"objects\weapons\rifle\battle_rifle\battle_rifle",
			@"objects\weapons\pistol\fp\magnum",
			@"objects\weapons\pistol\magnum\magnum",
			@"objects\vehicles\warthog\fp\warthog",
			@"scenarios\multi\lockout\lockout",
		};
		public static readonly int[] MetaOffsets = new int[Classes.Length + 1];

		public static int ID(int tagIndex)
		{
			return unchecked((int)0xE1740000) + tagIndex;
		}

		/// <summary>
		/// A class code as the int that holds it back to front.
		/// </summary>
		public static int Class(string tagClass)
		{
			return BitConverter.ToInt32(Encoding.ASCII.GetBytes(Microsoft.VisualBasic.Strings.StrReverse(tagClass)), 0);
		}

		/// <summary>
		/// Tag 1 holds four references, the last to the last tag, and two reflexives (counts 3
		/// and 5 at ints 6 and 8), tag 4 one reference, and tag 6, the last, one reference in its
		/// final 8 bytes.
		/// </summary>
		static int[] Meta(int tagIndex, int pointer)
		{
			if(tagIndex == 1)
				return new int[] {Class("hlmt"), ID(2), Class("bitm"), -1, Class("bitm"), ID(3), 3, pointer + 36, 5, pointer + 44, Class("scnr"), ID(6)};
			if(tagIndex == 4)
				return new int[] {Class("bitm"), ID(3)};
			if(tagIndex == 6)
				return new int[] {0, 0, Class("weap"), ID(1)};
			return new int[0];
		}

		public static string Write(string mapName)
		{
			string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".map");
			byte[] paths = Encoding.ASCII.GetBytes(string.Join("\0", Paths) + "\0");
			int indexOffset = 2048 + paths.Length;
			int indexSize = 32 + 16 * Classes.Length;
			using(BinaryWriter bw = new BinaryWriter(File.Create(file)))
			{
				bw.Write(Encoding.ASCII.GetBytes("daeh"));
				bw.BaseStream.Position = 16;
				bw.Write(indexOffset);
				bw.Write(indexSize);
				bw.BaseStream.Position = 408;
				bw.Write(Encoding.ASCII.GetBytes(mapName));
				bw.BaseStream.Position = 708;
				bw.Write(2048);
				bw.BaseStream.Position = 2048;
				bw.Write(paths);
				// indexMagic, tagCount, itemMagic, scnrID, firstID, unknown0, itemCount, tagStart
				foreach(int value in new int[] {0, Classes.Length, 0, 0, 0, 0, Classes.Length, Class("tags")})
					bw.Write(value);
				int[][] metas = new int[Classes.Length + 1][];
				int offset = indexOffset + indexSize;
				for(int I1 = 1; I1 <= Classes.Length; I1++)
				{
					MetaOffsets[I1] = offset;
					metas[I1] = Meta(I1, offset + Magic);
					bw.Write(Class(Classes[I1 - 1]));
					bw.Write(ID(I1));
					bw.Write(offset + Magic);
					bw.Write(metas[I1].Length * 4);
					offset += metas[I1].Length * 4;
				}
				for(int I1 = 1; I1 <= Classes.Length; I1++)
					foreach(int value in metas[I1])
						bw.Write(value);
			}
			return file;
		}
	}
}
