/*
 * Merges an old XML settings file with a newer one. Open loads both documents and inspects the new
 * one to decide its layout and read the target version. ChangeDataSourceVersions then rewrites the
 * version inside matching entries of the old document and, for connection files, appends new-file
 * entries whose xsi:type the old file lacks, saving the result under a third name. FNewVersion,
 * set by SetFileType, is the shared value that AdjustVersion writes in. Calls must go Open, then
 * ChangeDataSourceVersions, then Close.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
namespace XmlMerger
{
	public class BdpXmlMerger
	{
		private const string Version	= ",Version=";
		private const string Version2	= ", Version=";
		private const string XsiType	= "xsi:type";
		/// <summary>
		/// Set by SetFileType from the new file's first recognized entry; it defaults to
		/// connectionFile when no entry is recognized.
		/// </summary>
		private BdpXmlFileTypes			fileType;
		private string					FExistingFile;
		private string					FNewFile;
		/// <summary>
		/// Both readers stay open after loading and are released only by Close.
		/// </summary>
		private XmlTextReader			reader;
		private XmlTextReader			newReader;
		private XmlDocument				doc;
		private XmlDocument				newDoc;
		/// <summary>
		/// Version text taken from the new file; it is null until SetFileType finds one, and Open
		/// fails while it stays null.
		/// </summary>
		private string					FNewVersion;

		public BdpXmlMerger(string existingfile,string newfile)
		{
			FExistingFile = existingfile;
			FNewFile = newfile;
		}

		public BdpXmlFileTypes		FileType
		{
			get {return fileType;}
		}

		public bool Open(out string Message)
		{
			Message = null;
			if (!File.Exists(FExistingFile))
			{
				Message = FExistingFile + " not found";
				return false;
			}
			else if (!File.Exists(FNewFile))
			{
				Message = FNewFile + " not found";
				return false;
			}
			try
			{
			    reader = new XmlTextReader(FExistingFile);
			    // Clearing the resolver keeps loading from fetching external DTDs or entities.
			    reader.XmlResolver = null;
			    doc = new XmlDocument();
			    doc.Load(reader);
			    newReader = new XmlTextReader(FNewFile);
			    newReader.XmlResolver = null;
			    newDoc = new XmlDocument();
			    newDoc.Load(newReader);
			}
			catch (Exception ex)
			{
				Message = ex.Message;
				return false;
			}
			// SetFileType reads newDoc, so it runs only after both loads succeed.
			if (!SetFileType())
			{
				Message = "Unable to find Assembly Version in " + FNewFile;
				return false;
			}
			return true;
		}

		public void Close()
		{
			// Assumes Open got past both reader constructions; Program calls this only after Open
			// succeeds.
			reader.Close();
			newReader.Close();
		}

		/// <summary>
		/// Returns where the version value starts, or a negative value when neither key is
		/// present. The search ignores case because both sides are lowercased.
		/// </summary>
		protected int GetVersionPosition(string ConnectionString)
		{
			// The compact key is tried first; for "Asm,Version=1.0" the comma is at 3, so 3 + 9 =
			// 12, the index of "1".
			int i      = ConnectionString.ToLower().IndexOf(Version.ToLower());
			if (i >= 0)
				return i + Version.Length;
			i = ConnectionString.ToLower().IndexOf(Version2.ToLower());
			if (i > 0)
				return i + Version2.Length;
			return i;
		}


		protected string GetVersion(string ConnectionString)
		{
			int i      = GetVersionPosition(ConnectionString);
			if (i >= 0)
			{
				string s   = ConnectionString.Substring(i);
				// The value ends at the next comma or, when none follows, at the end of the
				// string; "Asm, Version=1.0, Culture=x" yields "1.0".
				int    p   = s.IndexOf(",");
				if (p > 0)
				  s = s.Substring(0,p);
				return s;
			}
			return null;
		}

		protected string AdjustVersion(string ConnectionString)
		{
			int i      = GetVersionPosition(ConnectionString);
			if (i >= 0)
			{
				// Keeps everything up to the value, inserts FNewVersion, then skips the old
				// value's length; with FNewVersion "2.0", "Asm, Version=1.0, Culture=x" becomes
				// "Asm, Version=2.0, Culture=x".
				string s   = ConnectionString.Substring(0,i) + FNewVersion;
				ConnectionString = s + ConnectionString.Substring(i + GetVersion(ConnectionString).Length);
			}
			return ConnectionString;
		}

		protected bool SetFileType()
		{
			// Only the first child named provider or bdpConnectionString decides the result, since
			// both branches break; with neither, the type stays connectionFile and the version
			// stays null.
			fileType = BdpXmlFileTypes.connectionFile;
			XmlElement docElement = newDoc.DocumentElement;
			XmlNodeList docNodes = docElement.ChildNodes;
			FNewVersion = null;
			for (int i=0; i < docNodes.Count; i++)
			{
				XmlNode dataSourceNode = docNodes.Item(i);
				if (dataSourceNode.Name.ToLower() == Program.ProviderConst.ToLower())
				{
					fileType = BdpXmlFileTypes.dataSourceFile;
					// Data source files carry the version inside this attribute's connection
					// string.
					XmlAttribute attr = dataSourceNode.Attributes[Program.ConnectionStringType];
					if (attr != null)
					    FNewVersion = GetVersion(attr.InnerText);
					break;
				}
				if (dataSourceNode.Name.ToLower() == Program.bdpConnectionString.ToLower())
				{
					// Connection files carry it in the text of the entry's Assembly child; an
					// entry with no such child leaves the version null.
					foreach (XmlNode aNode in dataSourceNode.ChildNodes)
					   if (aNode.Name.ToLower() == Program.AssemblyConst.ToLower())
					   {
						   FNewVersion = GetVersion(aNode.InnerText);
						   break;
					   }
					break;
				}
			}
			return (FNewVersion != null);
		}

		/// <summary>
		/// Copies into the old file each new-file entry whose xsi:type is not already in drivers.
		/// The first child of the old root serves as the element shell, so its name and attributes
		/// carry over to the added entries; the xsi:type is added where the shell has none.
		/// </summary>
		protected void AddNewDrivers(string NodeName,StringCollection drivers,XmlNode cloneNode,XmlElement ExistingNodes)
		{
			XmlElement docElement = newDoc.DocumentElement;
			XmlNodeList nodes     = docElement.ChildNodes;
			for (int i=0; i < nodes.Count; i++)
			{
				XmlNode aNode = nodes.Item(i);
				if (aNode.Name.ToLower() == NodeName.ToLower())
				{
					XmlAttribute attr = aNode.Attributes[XsiType];
					// drivers holds the xsi:type values of old entries that had an Assembly child,
					// so only types missing there are copied.
					if (drivers.IndexOf(attr.Value) < 0)
					{
						// Deep-cloning the shell and then replacing its inner XML keeps the new
						// node owned by the old document.
						XmlNode newNode = cloneNode.Clone();
						newNode.InnerXml = aNode.InnerXml;
						if (newNode.Attributes[XsiType] == null)
						   newNode.Attributes.Append((XmlAttribute)doc.ImportNode(attr,true));
						// Also overwrites any type the shell already carried from the first old
						// entry.
						newNode.Attributes[XsiType].InnerText = attr.InnerText;
						ExistingNodes.AppendChild(newNode);
					}
				}
			}
		}

		/// <summary>
		/// Rewrites versions in the old document in place and then saves it to MergedFile, so the old
		/// file on disk is left untouched.
		/// </summary>
		public void ChangeDataSourceVersions(string NodeName,string AttrName,string MergedFile)
		{
			XmlElement docElement = doc.DocumentElement;
			StringCollection drivers = new StringCollection();
			XmlNodeList docNodes = docElement.ChildNodes;
			// Whatever the first child of the old root is becomes the shell for added entries.
			XmlNode aCloneNode = null;
			for (int i=0; i < docNodes.Count; i++)
			{
				XmlNode aNode = docNodes.Item(i);
				if (aCloneNode == null)
				  aCloneNode = aNode;
				if (aNode.Name.ToLower() == NodeName.ToLower())
				{
					if (fileType == BdpXmlFileTypes.connectionFile)
					{
						// Connection files store the version in the Assembly child's text; the
						// entry's xsi:type is recorded only when that child exists.
						foreach (XmlNode pNode in aNode.ChildNodes)
						   if (pNode.Name.ToLower() == Program.AssemblyConst.ToLower())
						   {
							   pNode.InnerText = AdjustVersion(pNode.InnerText);
							   XmlAttribute attr = aNode.Attributes[XsiType];
							   if (attr != null)
							       drivers.Add(attr.Value);
							   break;
						   }
					}
					else
					{
						// Data source files store the version in the AttrName attribute; entries
						// without it are left as they are.
						XmlAttribute attr = aNode.Attributes[AttrName];
						if (attr != null)
						   attr.InnerText = AdjustVersion(attr.InnerText);
					}
				}
			}
			// Appending after the loop keeps the live child list from growing while it is walked;
			// data source files never get added entries.
			if ((fileType == BdpXmlFileTypes.connectionFile) && (aCloneNode != null))
			   AddNewDrivers(NodeName,drivers,aCloneNode,docElement);
			doc.Save(MergedFile);
		}
	}
}
