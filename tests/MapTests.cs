/*
 * Builds a small map file once, opens it with Halo2.Map and checks what the reader returns: the
 * header name, the tag index entries, the class and folder trees, the class box, tag lookup, and
 * the reference and reflexive lists for a tag's meta. The tree tests flatten a TreeView into
 * indented text so a whole tree compares as one string. The last test drives MainForm and checks
 * that selecting a node in either tree view leads to the expected listing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Halo2Map.Tests
{
	public class MapTests
	{
		/// <summary>
		/// Written once when the class loads and shared by every test, each of which opens its own
		/// Map on it.
		/// </summary>
		static readonly string MapFile = TestMap.Write("lockout");

		/// <summary>
		/// Walks depth-first, putting each node's text on its own line and indenting its children
		/// two spaces more, so a root with one child gives "a\n  b\n".
		/// </summary>
		static string Dump(TreeNodeCollection nodes, string indent)
		{
			string text = "";
			foreach(TreeNode node in nodes)
				text += indent + node.Text + "\n" + Dump(node.Nodes, indent + "  ");
			return text;
		}

		/// <summary>
		/// Per the expected strings below, LoaderType 1 groups paths under their class and 2 builds
		/// a folder tree from path segments.
		/// </summary>
		static string Tree(int LoaderType)
		{
			Halo2.Map map = new Halo2.Map(MapFile);
			TreeView tree = new TreeView();
			map.loadTreeView(tree, LoaderType);
			return Dump(tree.Nodes, "");
		}

		static string[] Items(System.Collections.IEnumerable items)
		{
			return items.Cast<object>().Select(item => item.ToString()).ToArray();
		}

		[Fact]
		public void OpeningAMapReadsItsNameAndTags()
		{
			Halo2.Map map = new Halo2.Map(MapFile);

			Assert.Equal("lockout", map.mh.mapName.TrimEnd('\0'));
			Assert.Equal(TestMap.Classes.Length, map.ih.itemCount);
			// Tag entries and MetaOffsets are read with one-based indexes, while Classes and Paths
			// are zero-based, hence I1 - 1.
			for(int I1 = 1; I1 <= TestMap.Classes.Length; I1++)
			{
				Assert.Equal(TestMap.Classes[I1 - 1], map.ii[I1].tagClass);
				Assert.Equal(TestMap.ID(I1), map.ii[I1].tagID);
				Assert.Equal(TestMap.Paths[I1 - 1], map.ii[I1].tagPath);
				Assert.Equal(TestMap.MetaOffsets[I1], map.ii[I1].metaOffset);
			}

			// A map cut off after its header has no tag index to read.
			string truncated = Path.GetTempFileName();
			// Keeping only 2048 bytes ends the stream before the tag index, so construction throws
			// instead of returning a partial map.
			File.WriteAllBytes(truncated, File.ReadAllBytes(MapFile).Take(2048).ToArray());
			Assert.Throws<EndOfStreamException>(() => new Halo2.Map(truncated));
		}

		[Fact]
		public void TreeByClassListsEachPathUnderItsClass()
		{
			Assert.Equal(
				"bitm\n  objects\\weapons\\pistol\\fp\\magnum\n" +
				"hlmt\n  objects\\weapons\\rifle\\battle_rifle\\battle_rifle\n" +
				"scnr\n  scenarios\\multi\\lockout\\lockout\n" +
				"vehi\n  objects\\vehicles\\warthog\\fp\\warthog\n" +
				"weap\n  objects\\weapons\\pistol\\magnum\\magnum\n  objects\\weapons\\rifle\\battle_rifle\\battle_rifle\n",
				Tree(1));
		}

		[Fact]
		public void FolderTreePutsEverySegmentUnderItsOwnParent()
		{
			Assert.Equal(
				"objects\n" +
				"  vehicles\n    warthog\n      fp\n        warthog\n" +
				"  weapons\n    pistol\n      fp\n        magnum\n      magnum\n        magnum\n" +
				"    rifle\n      battle_rifle\n        battle_rifle\n" +
				"scenarios\n  multi\n    lockout\n      lockout\n",
				Tree(2));
		}

		[Fact]
		public void ClassBoxListsEachClassOnceSorted()
		{
			Halo2.Map map = new Halo2.Map(MapFile);
			ComboBox comboBox = new ComboBox();

			map.loadTagClassBox(comboBox);

			Assert.Equal(new[] {"bitm", "hlmt", "scnr", "vehi", "weap"}, Items(comboBox.Items));
		}

		[Fact]
		public void FindTagOffsetGivesTheIndexOfClassAndPathOrZero()
		{
			Halo2.Map map = new Halo2.Map(MapFile);

			// Paths[1] belongs to the second tag, so the result is its one-based index 2, and the
			// same path under another class finds nothing and gives 0.
			Assert.Equal(2, map.findTagOffset("hlmt", TestMap.Paths[1]));
			Assert.Equal(0, map.findTagOffset("bitm", TestMap.Paths[1]));
		}

		[Fact]
		public void TagReferencesListEveryReferenceInTheMeta()
		{
			Halo2.Map map = new Halo2.Map(MapFile);
			ListBox listBox = new ListBox();

			// Mode 1 lists tag references, and each call replaces the earlier items, as the single
			// item after the next call shows.
			map.loadReferences(1, listBox, 1, null);
			Assert.Equal(new[] {"hlmt - " + TestMap.Paths[1], "bitm - Nulled Out", "bitm - " + TestMap.Paths[2], "scnr - " + TestMap.Paths[5]}, Items(listBox.Items));

			map.loadReferences(4, listBox, 1, null);
			Assert.Equal(new[] {"bitm - " + TestMap.Paths[2]}, Items(listBox.Items));

			// The last tag's meta ends the file, with a reference in its final 8 bytes.
			map.loadReferences(6, listBox, 1, null);
			Assert.Equal(new[] {"weap - " + TestMap.Paths[0]}, Items(listBox.Items));
		}

		[Fact]
		public void ReflexivesListEveryChunkCountWhereItSits()
		{
			Halo2.Map map = new Halo2.Map(MapFile);
			ListBox listBox = new ListBox();

			// Mode 2 lists reflexives with their absolute file offsets in hex, and these two sit 8
			// bytes apart in the first tag's meta.
			map.loadReferences(1, listBox, 2, null);

			Assert.Equal(new[]
			{
				"Offset: 0x" + (TestMap.MetaOffsets[1] + 24).ToString("X") + " - Chunk Count: 3",
				"Offset: 0x" + (TestMap.MetaOffsets[1] + 32).ToString("X") + " - Chunk Count: 5",
			}, Items(listBox.Items));
		}

		[Fact]
		public void MainFormListsTheTagSelectedInEitherTree()
		{
			MainForm form = new MainForm();
			form.Show();
			// A second map's classes replace the first one's.
			form.openMap(MapFile);
			// The box still holds 5 classes after the second open, not 10.
			form.openMap(MapFile);
			Assert.Equal("lockout", form.Text);
			Assert.Equal(5, form.comboBox1.Items.Count);

			// Class view: the class is the parent node, the path the node's text.
			form.treeView1.SelectedNode = form.treeView1.Nodes[4].Nodes[1];
			Assert.Equal(4, form.listBox1.Items.Count);
			// Checking the box lists the selected tag again, now as its two reflexives, without
			// reselecting the node.
			form.reflexives.Checked = true;
			Assert.Equal(2, form.listBox1.Items.Count);

			// Folder view: the path is the node's full path, the class the one chosen. The node
			// selected before the tree was loaded again is passed over.
			form.folderView.Checked = true;
			form.reflexives.Checked = false;
			form.comboBox1.SelectedItem = "weap";
			// With the default backslash separator, this node's full path is
			// objects\weapons\pistol\magnum\magnum, which together with weap names a tag whose
			// only reference is the bitmap.
			form.treeView1.SelectedNode = form.treeView1.Nodes[0].Nodes[1].Nodes[0].Nodes[1].Nodes[0];
			Assert.Equal(new[] {"bitm - " + TestMap.Paths[2]}, Items(form.listBox1.Items));
		}
	}
}
