using System;
using System.IO;
using System.Xml;

namespace Wave.Util
{
	/// <summary>
	/// An XML document read and written by XPath: loaded from a file (and saved back to it on
	/// every write) or from the XML held by a StringWriter.
	/// </summary>
	public class WaveXmlFile
	{
		private XmlDocument xDoc = new XmlDocument();
		private string fileName;

		public WaveXmlFile(string path)
		{
			xDoc.XmlResolver = null;
			xDoc.Load(path);
			fileName = path;
		}

		public WaveXmlFile(StringWriter sw)
		{
			xDoc.XmlResolver = null;
			xDoc.LoadXml(sw.ToString());
		}

		/// <summary>
		/// Returns the text of the node, or null when there is no such node.
		/// </summary>
		public string ReadXPath(string xPath)
		{
			XmlNode node = xDoc.SelectSingleNode(xPath);
			return node == null ? null : node.InnerText;
		}

		/// <summary>
		/// Sets the text of the node and saves the file it came from.
		/// </summary>
		public void WriteXPath(string xPath, string value)
		{
			xDoc.SelectSingleNode(xPath).InnerText = value;
			if (fileName != null)
				xDoc.Save(fileName);
		}
	}
}
