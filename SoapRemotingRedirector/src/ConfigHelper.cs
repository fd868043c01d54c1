using System;
using System.Xml;

namespace SoapRemotingRedirector
{
	public class ConfigHelper
	{
		/// <summary>
		/// Gets a node from a specific configuration file
		/// </summary>
		/// <param name="configFile">Config file path</param>
		/// <param name="nodeName">node name to locate</param>
		public static XmlNode GetNode(string configFile, string nodeName)
		{
			XmlDocument doc = new XmlDocument();
			// Disabling the resolver stops the load from fetching external DTDs or entities named
			// in the config file.
			doc.XmlResolver = null;
			doc.Load(configFile);
			return GetNode(doc, nodeName);
		}

		/// <summary>
		/// Gets a node from a specific configfile
		/// </summary>
		/// <param name="doc">The XmlDocument to climb</param>
		/// <param name="nodeName">node name to locate</param>
		public static XmlNode GetNode(XmlDocument doc, string nodeName)
		{
			return LoopThroughChildren(doc.DocumentElement, nodeName);
		}

		/// <summary>
		/// Recursivly loops through the children of a node until a node is either not found or found
		/// </summary>
		/// <param name="root">root node to search</param>
		/// <param name="nodeName">name to look for</param>
		/// <returns>An XmlNode or null</returns>
		private static XmlNode LoopThroughChildren(XmlNode root, string nodeName)
		{
			XmlNode foundNode = null;

			// The search is depth-first in document order, so the first matching element wins, and
			// the root element itself is never compared. Comments and text nodes are skipped. A
			// null root throws.
			foreach (XmlNode node in root.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					// The match is on local name with an ordinal, case-sensitive comparison, so
					// any namespace prefix is ignored.
					if (node.LocalName.Equals(nodeName))
						return node;
					
					foundNode = LoopThroughChildren(node, nodeName);

					// Stop at the first hit in a subtree, so later siblings cannot override it.
					if (foundNode != null)						
						break;					
				}
			}

			return foundNode;
		}
	}
}
