/*
 * Builds a window with a File menu, two pairs of radio buttons, a class combo box, a tag tree and
 * a list, then hands them to Halo2.Map to fill. Opening a map loads the tree and the combo box.
 * Selecting a leaf node, or switching the list type, lists that tag's references or reflexives.
 * treeType and listType follow the radio buttons as 1 or 2 and are passed to every map call that
 * loads a view.
 */
using System;
using System.Windows.Forms;

namespace Halo2Map
{
	/// <summary>
	/// The main form: opens a map and joins the tag tree, the class combo box and the list to
	/// Halo2.Map.
	/// </summary>
	public class MainForm : Form
	{
		public Halo2.Map map = null;
		public TreeView treeView1 = new TreeView();
		public ComboBox comboBox1 = new ComboBox();
		public ListBox listBox1 = new ListBox();
		public RadioButton classView = new RadioButton();
		public RadioButton folderView = new RadioButton();
		public RadioButton tagReferences = new RadioButton();
		public RadioButton reflexives = new RadioButton();
		public int treeType = 1;
		public int listType = 1;

		public MainForm()
		{
			this.Text = "Halo2Map";
			this.Size = new System.Drawing.Size(800, 600);

			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem file = new ToolStripMenuItem("&File");
			file.DropDownItems.Add("&Open...", null, new EventHandler(this.open_Click));
			menu.Items.Add(file);

			// Each pair of radio buttons sits in a panel of its own so that the pairs are
			// checked apart.
			this.classView.Text = "Tags by class";
			this.classView.Checked = true;
			this.folderView.Text = "Tags by folder";
			this.tagReferences.Text = "Tag references";
			this.tagReferences.AutoSize = true;
			this.tagReferences.Checked = true;
			this.reflexives.Text = "Reflexives";
			FlowLayoutPanel treeTypes = new FlowLayoutPanel();
			treeTypes.AutoSize = true;
			treeTypes.Controls.AddRange(new Control[] {this.classView, this.folderView});
			FlowLayoutPanel listTypes = new FlowLayoutPanel();
			listTypes.AutoSize = true;
			listTypes.Controls.AddRange(new Control[] {this.tagReferences, this.reflexives});
			this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
			FlowLayoutPanel top = new FlowLayoutPanel();
			top.Dock = DockStyle.Top;
			top.AutoSize = true;
			top.Controls.AddRange(new Control[] {treeTypes, this.comboBox1, listTypes});

			this.treeView1.Dock = DockStyle.Left;
			this.treeView1.Width = 400;
			this.listBox1.Dock = DockStyle.Fill;

			// Docking runs from the last-added control to the first. So the menu takes the very
			// top, the top panel sits under it, the tree takes the left, and the list fills what
			// remains.
			this.Controls.Add(this.listBox1);
			this.Controls.Add(this.treeView1);
			this.Controls.Add(top);
			this.Controls.Add(menu);
			this.MainMenuStrip = menu;

			// Only one button of each pair is wired. Toggling a pair raises CheckedChanged on both
			// buttons, so wiring both would run each handler twice.
			this.folderView.CheckedChanged += new EventHandler(this.treeType_Changed);
			this.reflexives.CheckedChanged += new EventHandler(this.listType_Changed);
			this.treeView1.AfterSelect += new TreeViewEventHandler(this.treeView1_AfterSelect);
		}

		private void open_Click(object sender, EventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			if(ofd.ShowDialog() == DialogResult.OK)
				this.openMap(ofd.FileName);
		}

		public void openMap(string path)
		{
			try
			{
				// If the constructor throws, the field is never reassigned. The previous map and
				// its views stay in place.
				this.map = new Halo2.Map(path);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message);
				return;
			}
			this.map.loadTreeView(this.treeView1, this.treeType);
			this.comboBox1.Items.Clear();
			this.map.loadTagClassBox(this.comboBox1);
			// The list is emptied because its entries came from a tag of the previous map.
			this.listBox1.Items.Clear();
			// The name field is padded with null characters, which are trimmed before it becomes
			// the title.
			this.Text = this.map.mh.mapName.TrimEnd('\0');
		}

		private void treeType_Changed(object sender, EventArgs e)
		{
			this.treeType = this.folderView.Checked ? 2 : 1;
			if(this.map != null)
				this.map.loadTreeView(this.treeView1, this.treeType);
		}

		private void listType_Changed(object sender, EventArgs e)
		{
			this.listType = this.reflexives.Checked ? 2 : 1;
			this.loadTag(this.treeView1.SelectedNode);
		}

		private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
		{
			this.loadTag(e.Node);
		}

		/// <summary>
		/// Lists the references or reflexives of the tag behind a node that has no child nodes.
		/// A node still selected from before the tree was loaded again belongs to no tree.
		/// </summary>
		public void loadTag(TreeNode node)
		{
			// Only leaf nodes name a tag. A stale node left from a reloaded tree has no TreeView
			// and is ignored.
			if(node == null || node.TreeView == null || node.Nodes.Count > 0)
				return;
			string tagClass, tagPath;
			// In class view a leaf's parent node holds the class. In folder view the class comes
			// from the combo box, and the path is the node texts joined by the tree's path
			// separator.
			if(this.treeType == 1)
			{
				tagClass = node.Parent.Text;
				tagPath = node.Text;
			}
			else
			{
				tagClass = (string)this.comboBox1.SelectedItem;
				tagPath = node.FullPath;
			}
			int tagIndex = this.map.findTagOffset(tagClass, tagPath);
			this.map.loadReferences(tagIndex, this.listBox1, this.listType, null);
		}
	}
}
