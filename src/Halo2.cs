using System;
using System.Windows.Forms;
using System.IO;
using System.Collections;

namespace Halo2Map
{
	public class Halo2 
	{
		public Halo2()
		{
		}

		public class Map
		{
			public MapHeader mh;
			public IndexHeader ih;
			public IndexHeader.IndexItem[] ii;
			public FileStream fs;
			public BinaryReader br;
			public BinaryWriter bw;
			public int primaryMagic, secondaryMagic;
			public ArrayList[] referenceOffsetsByRefCount;
			public References.Idents[] id;
			public References.Reflexives[] rf;

			public string FileName = null;
			public int idCount = 1;
			public int refCount = 1;

			/// <summary>
			/// A failure while loading closes the file and is passed on to the caller.
			/// </summary>
			public Map(string filename)
			{
				try
				{
					this.FileName = filename;
					this.mh = new MapHeader();
					this.ih = new IndexHeader();
					this.openMap();
					this.loadMapHeader();
					this.loadIndexHeader();
					this.loadIndexItems();
					this.closeMap();
				}
				catch
				{
					if(this.fs != null)
						this.closeMap();
					throw;
				}
			}

			public void openMap()
			{
				fs = new FileStream(this.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
				br = new BinaryReader(fs);
				bw = new BinaryWriter(fs);
			}

			public void closeMap()
			{
				bw.Close();
				br.Close();
				fs.Close();
			}

			public void loadMapHeader()
			{
				this.br.BaseStream.Position = 0;								
				this.mh.mapHeader 			= new string(br.ReadChars(4));		
				this.mh.mapVersion 			= br.ReadInt32();					
				this.mh.mapDecompLength 	= br.ReadInt32();					
				this.mh.unknown0 			= br.ReadInt32();					
				this.mh.indexOffset 		= br.ReadInt32();					
				this.mh.indexSize 			= br.ReadInt32();					
				this.mh.metaSize 			= br.ReadInt32();					
				this.mh.nonRawSize 			= br.ReadInt32();					
				this.mh.mapCachePath 		= new string(br.ReadChars(256));	
				this.mh.mapBuildDate 		= new string(br.ReadChars(32));		
				this.mh.mapType 			= br.ReadInt32();					
				this.mh.unknown1 			= br.ReadInt32();					
				this.mh.unknown2 			= br.ReadInt32();					
				this.mh.unknown3 			= br.ReadInt32();					
				this.mh.unknown4 			= br.ReadInt32();					
				this.mh.fileStringSize 		= br.ReadInt32();					
				this.mh.fileStringOffset 	= br.ReadInt32();					
				this.mh.unknown5 			= br.ReadInt32();					
				this.mh.scriptReference128Offset= br.ReadInt32();					
				this.mh.scriptReferenceCount= br.ReadInt32();					
				this.mh.scriptReferenceIndexOffset= br.ReadInt32();					
				this.mh.scriptReferenceStringOffset= br.ReadInt32();					
				// Jumps to a fixed position because the bytes between the last script field and
				// offset 408 are not read.
				this.br.BaseStream.Position = 408;

				this.mh.mapName 			= new string(br.ReadChars(36));	
				this.mh.mapScenario 		= new string(br.ReadChars(256));	
				this.mh.unknown7 			= br.ReadInt32();					
				this.mh.fileCount 			= br.ReadInt32();					
				this.mh.fileTableOffset		= br.ReadInt32();
				this.mh.filesIndex 			= br.ReadInt32();					
				this.mh.mapSignature		= br.ReadInt32();			
				this.mh.mapSpace			= new string(br.ReadChars(1320));	
				this.mh.mapFooter			= new string(br.ReadChars(4));	
			}

			public struct MapHeader 
			{
			public string mapHeader;				//4 byte string	This will always be "daeh".  
			public int mapVersion;					//4 byte int	5 for mcc 
			public int mapDecompLength;				//4 byte int	The size of the map file if it were decompressed.

			public int unknown0;					//4 byte int 	?
			public int indexOffset;					//4 byte int	The start of the tagIndex.
			public int indexSize;					//4 byte int	The length of the tagIndex/where it ends.

			public int metaSize;					//4 byte int	Size of meta-data that follows the tagIndex.
			public int nonRawSize;					//4 byte int	Same as metaSize.

			public string mapCachePath;				//256 byte string 	Path of map in Halo 2's build folder. 

			public string mapBuildDate;				//32 byte string	Same as below but formated Y/M/D.
			public int mapType;						//4 byte int	0 for SP, 1 for Shared and 2 for MP.

			public int unknown1;					//4 This seems to be related to a verstion number.
			public int unknown2;					//4 ??? This is always 0.

			public int unknown3;					//4 ??? This is always 0.
			public int unknown4;					//4 I think this is a DLC map thing.
 
			public int fileStringSize;				//4 byte int	Length in bytes of the Filenames section/table.
			public int fileStringOffset;			//4 byte int	Offset to the begining of the Filenames section.

			public int unknown5;					//4	byte int	?

			public int scriptReference128Offset; 				//UNKNOWN
			public int scriptReferenceCount; 					//UNKNOWN     //0.5mb dependency tree
			public int scriptReferenceIndexOffset; 				//UNKNOWN
			public int scriptReferenceStringOffset; 			//UNKNOWN

			public string mapName;					//36 byte string The name of the map.
			public string mapScenario;				//256 byte string  The name of the scenario.

			public int unknown7;					//4 byte int	?
			public int fileCount;					//4 byte int	Count of the Filenames section.
			public int fileTableOffset;				//?
			public int fileTableSize;				//?

			public int filesIndex;
			public int mapSignature;				//4 byte signature before map footer starts.
			public string mapSpace;					//1320 bytes of empty space.
			public string mapFooter;				//4 byte string This will always be "!tde".
			}

			public struct IndexHeader 
			{
			public int indexMagic;					
			public int tagCount;						
			public int itemMagic;
			public int scnrID;						
			public int firstID;						
			public int unknown0;						
			public int itemCount;
			public string tagStart;
				public struct IndexItem
				{
				public string tagClass;						
				public string tagPath;						
				public int tagID;							
				public int metaOffset;
				public int metaSize;						
				}
			}

			public void loadIndexHeader()
			{
				br.BaseStream.Position					= mh.indexOffset;		
				this.ih.indexMagic 						= br.ReadInt32();
				this.ih.tagCount						= br.ReadInt32();
				this.ih.itemMagic 						= br.ReadInt32();											//0x40440000+(primaryMagic/indexMagic/itemMagic)
				this.ih.scnrID							= br.ReadInt32();
				this.ih.firstID							= br.ReadInt32();
				this.ih.unknown0 						= br.ReadInt32();
				this.ih.itemCount						= br.ReadInt32();
				this.ih.tagStart						= new string(br.ReadChars(4));
			}

			public void loadIndexItems()
			{

				// Items start 32 bytes past the index offset, shifted by how far itemMagic lies
				// beyond indexMagic in the map's address space. The bounds test is done in long so
				// a large itemCount cannot overflow before it is compared with the file length.
				long IndexItemOffset = this.mh.indexOffset + 32 + (this.ih.itemMagic - this.ih.indexMagic);
				if(this.ih.itemCount < 0 || IndexItemOffset < 0 || IndexItemOffset + (long)this.ih.itemCount * 16 > this.br.BaseStream.Length)
					throw new InvalidDataException("The tag index lies outside the map file.");
				// One extra slot because every loop in this class starts at index 1; slot 0 is
				// never filled and keeps its default values.
				this.ii = new IndexHeader.IndexItem[this.ih.itemCount + 1];

				this.br.BaseStream.Position = IndexItemOffset;
				// Reads itemCount entries of 16 bytes each: class, ID, offset, size.
				for(int I1=1; I1 <= this.ih.itemCount; I1++)
				{
					// Class codes are stored back to front in the file, so they are flipped to
					// read normally, and every class comparison here depends on that.
					this.ii[I1].tagClass 					= this.strReverse(new string(br.ReadChars(4)));
					this.ii[I1].tagID						= br.ReadInt32();
					this.ii[I1].metaOffset					= br.ReadInt32();
					this.ii[I1].metaSize					= br.ReadInt32();
				}

				// Derived on the assumption that the first tag's meta starts right after the tag
				// index. For example, a stored offset of 0x80000000 with index offset 0x3000 and
				// size 0x1000 gives 0x80000000 - 0x4000.
				this.primaryMagic							= ii[1].metaOffset - (mh.indexOffset + mh.indexSize);
				this.secondaryMagic 						= ih.indexMagic - mh.indexOffset - 32;
				
				for(int I1=1; I1 <= this.ih.itemCount; I1++)
				{
					// Turns each stored meta pointer into a file offset. loadReferences subtracts
					// the same primaryMagic again when it hunts for reflexives.
					this.ii[I1].metaOffset					= this.ii[I1].metaOffset-this.primaryMagic;
				}

				// Paths are null-terminated and laid out in item order, so entry N gets the Nth
				// string. If a string is skipped or split, every path after it lands on the wrong
				// tag.
				this.br.BaseStream.Position = mh.fileTableOffset;
				char c;
				for(int I1 = 1; I1 <= this.ih.itemCount; I1++)
				{
					// The += is needed because tagPath starts out null. An empty string in the
					// file leaves that entry's path null.
					while((c = br.ReadChar()) != '\0') 
						this.ii[I1].tagPath += c;
				}

			}
			
			public string strReverse(string Str2Reverse) 
			{ 
				return Microsoft.VisualBasic.Strings.StrReverse(Str2Reverse); 
			}

			
			/// <summary>
			/// Returns 0 when nothing matches. Index 0 is never a real entry, so 0 doubles as "not
			/// found".
			/// </summary>
			public int findTagOffset(string tagClass, string tagPath)
			{
				int returnNumber = 0;
				for(int I1 = 1; I1 <= this.ih.itemCount; I1++)
				{
					if(this.ii[I1].tagClass == tagClass && this.ii[I1].tagPath == tagPath)
					{
						if(I1 > 0)
						{
							returnNumber = I1;
							break;
						}
					}
				}
				return returnNumber;
			}

			/// <summary>
			/// LoaderType 1 groups tags under their class. LoaderType 2 builds a folder tree from
			/// the path segments, and any other value does nothing. DoEvents keeps the form
			/// responsive while nodes are added.
			/// </summary>
			public void loadTreeView(System.Windows.Forms.TreeView treeView1, int LoaderType)
			{
				treeView1.Sorted = false;
				
				if(LoaderType == 1)
				{
					treeView1.Sorted = false;
					treeView1.Nodes.Clear();
					ArrayList tagClasses = new ArrayList();
					for(int I1=1; I1 <= this.ih.itemCount; I1++)
					{
						if(!tagClasses.Contains(this.ii[I1].tagClass))
						{
							tagClasses.Add(this.ii[I1].tagClass);
							treeView1.Nodes.Add(this.ii[I1].tagClass);
							Application.DoEvents();
						}
						// Nodes are added in the same order as tagClasses, so a class's position
						// in the list equals its node index, but only until Sort runs afterward.
						treeView1.Nodes[tagClasses.IndexOf(this.ii[I1].tagClass)].Nodes.Add(this.ii[I1].tagPath);
					}
					tagClasses = null;
					treeView1.Sort();
				}

				else if(LoaderType == 2)
				{
					treeView1.Sorted = false;
					treeView1.Nodes.Clear();
					ArrayList tagFolders = new ArrayList();
					ArrayList tagFolders1 = new ArrayList();
					ArrayList tagFolders2 = new ArrayList();
					ArrayList tagFolders3 = new ArrayList();
					ArrayList tagFolders4 = new ArrayList();
					ArrayList tagFolders5 = new ArrayList();
					char[] splitter = {'\\'};
					string[] sTagPath = new string[10];

					for(int I1=1; I1 <= this.ih.itemCount; I1++)
					{
						// Each depth pass below splits the path in a try block so that a tag with no
						// path, or with fewer segments, is skipped at that depth.
						try
						{
							sTagPath = (this.ii[I1].tagPath).Split(splitter);
							// Each depth keeps a list of the paths down to that depth, so the same
							// folder name under two parents is added under each. Nodes are keyed
							// by name, and a parent is found by name among its parent's children.
							if(!tagFolders.Contains(sTagPath[0]))
							{
								tagFolders.Add(sTagPath[0]);
								
								try
								{
									treeView1.Nodes.Add(sTagPath[0], sTagPath[0]);
								}
								catch {}

								Application.DoEvents();
							}
						}
						catch {}
					}

					for(int I1=1; I1 <= this.ih.itemCount; I1++)
					{
						try
						{
							sTagPath = (this.ii[I1].tagPath).Split(splitter);
							if(!tagFolders1.Contains(string.Join("\\", sTagPath, 0, 2)))
							{
								tagFolders1.Add(string.Join("\\", sTagPath, 0, 2));

								try
								{
									treeView1.Nodes[sTagPath[0]].Nodes.Add(sTagPath[1], sTagPath[1]);
								}
								catch {}

								Application.DoEvents();
							}
						}
						catch {}
					}
					
					for(int I1=1; I1 <= this.ih.itemCount; I1++)
					{
						try
						{
							sTagPath = (this.ii[I1].tagPath).Split(splitter);
							if(!tagFolders2.Contains(string.Join("\\", sTagPath, 0, 3)))
							{
								tagFolders2.Add(string.Join("\\", sTagPath, 0, 3));
							
								try
								{
									treeView1.Nodes[sTagPath[0]].Nodes[sTagPath[1]].Nodes.Add(sTagPath[2], sTagPath[2]);
								}
								catch {}

								Application.DoEvents();
							}
						}
						catch {}
					}
					
					for(int I1=1; I1 <= this.ih.itemCount; I1++)
					{
						try
						{
							sTagPath = (this.ii[I1].tagPath).Split(splitter);
							if(!tagFolders3.Contains(string.Join("\\", sTagPath, 0, 4)))
							{
								tagFolders3.Add(string.Join("\\", sTagPath, 0, 4));

								try
								{
									treeView1.Nodes[sTagPath[0]].Nodes[sTagPath[1]].Nodes[sTagPath[2]].Nodes.Add(sTagPath[3], sTagPath[3]);
								}
								catch {}

								Application.DoEvents();
							}
						}
						catch {}
					}
					
					for(int I1=1; I1 <= this.ih.itemCount; I1++)
					{
						try
						{
							sTagPath = (this.ii[I1].tagPath).Split(splitter);
							if(!tagFolders4.Contains(string.Join("\\", sTagPath, 0, 5)))
							{
								tagFolders4.Add(string.Join("\\", sTagPath, 0, 5));
							
								try
								{
									treeView1.Nodes[sTagPath[0]].Nodes[sTagPath[1]].Nodes[sTagPath[2]].Nodes[sTagPath[3]].Nodes.Add(sTagPath[4], sTagPath[4]);
								}
								catch {}

								Application.DoEvents();
							}
						}
						catch {}
					}
					tagFolders = null;
					tagFolders1 = null;
					tagFolders2 = null;
					tagFolders3 = null;
					tagFolders4 = null;
					tagFolders5 = null;
					treeView1.Sort();
				}
			}

			/// <summary>
			/// Adds each distinct class once, in the order first seen. Setting Sorted afterward
			/// sorts the combo box items.
			/// </summary>
			public void loadTagClassBox(System.Windows.Forms.ComboBox cb)
			{
				ArrayList tagClasses = new ArrayList();
				for(int I1=1; I1 <= this.ih.itemCount; I1++)
				{
					if(!tagClasses.Contains(this.ii[I1].tagClass))
					{
						tagClasses.Add(this.ii[I1].tagClass);
						cb.Items.Add(this.ii[I1].tagClass);
						Application.DoEvents();
					}
				}

				cb.Sorted = true;
			}

			public struct References
			{ 
	
				public struct Reflexives 
				{
				public long Location;
				public int ChunkCount;
				public long Translation;
				}

				public struct Idents 
				{
				public long OffsetFound;
				public long TagID;
				public string TagClass;
				public string TagPath;
				}
			}

			/// <summary>
			/// Type 1 lists tag references and Type 2 lists reflexive offsets. Both scans step
			/// through the tag's meta every 4 bytes, whatever the field alignment.
			/// </summary>
			public void loadReferences(int tagIndex, System.Windows.Forms.ListBox listBox1, int Type, System.IO.ErrorEventArgs e)
			{
				long MetaOffset = ii[tagIndex].metaOffset;
				long MetaLength = ii[tagIndex].metaSize;

				// Counts start at 1 so that slot 0 stays empty, just as in the index arrays. The
				// arrays are re-created on every call.
				this.id = new References.Idents[2000000];
				this.rf = new References.Reflexives[1000000];
				this.idCount = 1;
				this.refCount = 1;

				BinaryReader brt = new BinaryReader(new FileStream(this.FileName, FileMode.Open, FileAccess.Read, FileShare.Read), System.Text.Encoding.GetEncoding(28591));

				// MetaOffset must be at least 4 because the reflexive scan reads the count 4 bytes
				// before each pointer it finds.
				if(MetaOffset < 4 || MetaLength < 0 || MetaOffset + MetaLength > brt.BaseStream.Length)
				{
					brt.Close();
					MessageBox.Show("Error 2");
					return;
				}

				//=================================Tag Ref findings:

				try
				{
					brt.BaseStream.Position = MetaOffset;
					// Each step reads 8 bytes, so the last one starts 8 before the end of the meta.
					for(int i = 0; i <= MetaLength-8; i+=4)
					{//Code00~Code03 is IndexTagClass | Code04~Code07 is IndexTagID
						brt.BaseStream.Position = MetaOffset+i;
						try
						{
							string cTagClas = new string(brt.ReadChars(4));
							cTagClas = strReverse(cTagClas);//<<Flip it around.
							int cTagID = brt.ReadInt32();

							//======================================================
							for(int ii1 = 0; ii1 <= this.ih.itemCount; ii1++)
							{
								if((cTagID == this.ii[ii1].tagID) && (cTagClas == this.ii[ii1].tagClass))
								{
									this.id[idCount].OffsetFound	= brt.BaseStream.Position-8;
									this.id[idCount].TagClass		= cTagClas;
									this.id[idCount].TagID			= cTagID;
									this.id[idCount].TagPath		= this.ii[ii1].tagPath;
									idCount++;
									break;
								}
								else if((cTagID == -1) && (cTagClas == this.ii[ii1].tagClass))
								{
									this.id[idCount].OffsetFound	= brt.BaseStream.Position-8;
									this.id[idCount].TagClass		= cTagClas;
									this.id[idCount].TagID			= -1;
									this.id[idCount].TagPath		= "Nulled Out";
									idCount++;
									break;
								}
									
								else if((cTagID == this.ii[ii1].tagID) && (cTagClas != this.ii[ii1].tagClass))
								{
									if(this.ii[ii1].tagPath != null)
									{
										this.id[idCount].OffsetFound	= brt.BaseStream.Position-8;
										this.id[idCount].TagID			= cTagID;
										this.id[idCount].TagClass		= this.ii[ii1].tagClass;
										this.id[idCount].TagPath		= this.ii[ii1].tagPath;
										idCount++;
										break;
									}
								}
							}
							//======================================================
						}
						catch {MessageBox.Show("Error 1");break;}
					}
				}
				catch {MessageBox.Show("Error 2");return;}

				//=================================Reflexive findings:
				brt.BaseStream.Position = MetaOffset;
				for(int i = 0; i <= MetaLength-4; i+=4)
				{
					brt.BaseStream.Position = MetaOffset+i;
					// A value becomes a reflexive candidate when, after removing primaryMagic, it
					// points inside this tag's meta. The Int32 value that comes before it is taken
					// as the chunk count.
					long tmpLong= brt.ReadInt32()-primaryMagic;
					if((tmpLong >= MetaOffset) && (tmpLong <= MetaOffset+MetaLength) && (refCount < this.rf.Length))
					{
						brt.BaseStream.Position = MetaOffset+i-4;
						this.rf[refCount].Location	= MetaOffset+i-4;//Address Found in Metadata
						this.rf[refCount].ChunkCount	= brt.ReadInt32();//ChunkCount
						this.rf[refCount].Translation = tmpLong;
						refCount++;
					}
				}

				// After each scan the counters point one past the last item; the decrement leaves
				// them at the number of items found, and the display loops run up to them.
				this.idCount--;
				this.refCount--;
				brt.Close();

				listBox1.Items.Clear();

				if(Type == 1)
				{
					this.referenceOffsetsByRefCount = new ArrayList[1000000];
					for(int I1 = 1; I1 <= this.idCount; I1++)
					{
						listBox1.Items.Add((id[I1].TagClass) + " - " + id[I1].TagPath);
					}
				}
				if(Type == 2)
				{
					for(int I1 = 1; I1 <= this.refCount; I1++)
					{
						listBox1.Items.Add("Offset: 0x" + (rf[I1].Location).ToString("X") + " - Chunk Count: " + rf[I1].ChunkCount + "");
					}
				}
			}
		}
	}
}
