/*
 * Builds an XML string describing a directory tree. GetFolderStructure replaces the document's
 * root element with one labelled after the last path segment, then LoopNodes recurses through
 * every directory, adding folder elements before file elements at each level. With verbose set,
 * .dll files get an AssemblyInfo child holding the assembly name. The whole document, declaration
 * included, is then saved and read back as a string.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;

namespace FolderstructureReader
{
	public class FolderReaderXML
	{
		/// <summary>
		/// Kept across calls; it holds the xml declaration and at most one root element at a time.
		/// </summary>
		private XmlDocument xmlDoc;
		private XmlElement oElmntRoot;
		
		public FolderReaderXML()
		{
			xmlDoc = new System.Xml.XmlDocument();
			xmlDoc.RemoveAll();
			xmlDoc.AppendChild(xmlDoc.CreateProcessingInstruction("xml", "version='1.0'"));
		}
		
		public string GetFolderStructure(string folderPath, bool verbose)
		{
			// A document holds one root, so the root of an earlier call is removed first.
			if (oElmntRoot != null)
				xmlDoc.RemoveChild(oElmntRoot);
			oElmntRoot = xmlDoc.CreateElement("myRoot");
			
			// Keeps the text after the last backslash, so "C:\data\docs" gives "docs"; with no
			// backslash LastIndexOf returns -1 and the whole path is kept.
			oElmntRoot.SetAttribute("label", folderPath.Substring(folderPath.LastIndexOf("\\")+1));
			oElmntRoot.SetAttribute("description", "This is the root folder");
			xmlDoc.AppendChild(oElmntRoot);
			
			try {
				LoopNodes(oElmntRoot, folderPath, verbose);
			} catch (Exception excep) {
				 throw excep;
			}
			
			string strXml = null;
			
			using (MemoryStream ms = new MemoryStream()) {
				xmlDoc.Save(ms);
				ms.Seek(0, SeekOrigin.Begin);
				byte[] msArray = new byte[ms.Length];
				ms.Read(msArray, 0, (int)ms.Length);
				ms.Flush();
				ms.Close();
				// Save writes UTF-8 (the declaration names no encoding); the reader drops a byte order mark.
				strXml = new StreamReader(new MemoryStream(msArray), Encoding.UTF8).ReadToEnd().Trim();	
			}
			
			return strXml;
		}
		
		private void LoopNodes(XmlElement oElmntParent, string strPath, bool verbose)
		{
			DirectoryInfo objDir = new DirectoryInfo(strPath + "\\");
			
			foreach (DirectoryInfo objSubDir in objDir.GetDirectories())
			{
				XmlElement oElmnt = null;
				oElmnt = xmlDoc.CreateElement("folder");
				oElmnt.SetAttribute("label",objSubDir.Name);
				oElmntParent.AppendChild(oElmnt);
				// Recursion is depth-first, so each folder's full subtree is built before the next
				// sibling folder.
				this.LoopNodes(oElmnt, strPath + "\\" + objSubDir.Name, verbose);
			}
			
			foreach(FileInfo objFile in objDir.GetFiles())
			{
				XmlElement oElmnt = null;
				oElmnt = xmlDoc.CreateElement("file");
				oElmnt.SetAttribute("label", objFile.Name);
				oElmnt.SetAttribute("date", objFile.LastWriteTime.ToString("dd-MM-yyyy HH:mm"));
				
				// The extension test is case-sensitive, so only names ending in exactly ".dll" are
				// inspected.
				if(verbose && objFile.Extension == ".dll"){
					
					XmlElement asblyElmnt = xmlDoc.CreateElement("AssemblyInfo");
					// A .dll that is not a .NET assembly is listed without AssemblyInfo.
					try {
						AssemblyName myAssemblyName = AssemblyName.GetAssemblyName(objFile.FullName);
						
						asblyElmnt.SetAttribute("name", myAssemblyName.ToString());
						oElmnt.AppendChild(asblyElmnt);
					} catch (BadImageFormatException) {
					}
					
				}
				oElmntParent.AppendChild(oElmnt);
			}
		}
	}
}
