/*
 * Loads name/setting policy pairs from a fixed XML file under the machine-wide application data
 * folder and returns them as a collection, without letting exceptions reach callers.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Xml;

namespace Wave.TCG.ClientServices
{
	public class TcgPolicyStore
	{
		/// <summary>
		/// Reads the policy table from the policy store.
		/// </summary>
		public static System.Collections.Specialized.NameValueCollection PolicyTable
		{
			get
			{
				//Reads a policy store.
				
				String fileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Example Vendor\VendorTcgPolicyStore.xml";
				String selection = @"/PolicyStore/Policy";
				XmlDocument xDoc;
				XmlNodeList nList;
				NameValueCollection nv;

				try
				{
					// A missing file yields one entry with Override Configuration set to False. An
					// empty or unreadable store yields an empty collection instead.
					if(!File.Exists(fileName))
					{
						nv = new NameValueCollection(1);
                        nv.Add("Override Configuration", "False");
                        return nv;
					}

					xDoc = new XmlDocument();
					xDoc.XmlResolver = null;
					xDoc.Load(fileName);

					nList = xDoc.SelectNodes(selection);
					if(nList == null || nList.Count <= 0)
					{
						return new NameValueCollection(1);
					}
				
					nv = new NameValueCollection(nList.Count);
					// Each /PolicyStore/Policy node adds its Name and Setting text, and a repeated
					// name adds a further value under that key. A node lacking either child
					// throws, so the catch returns an empty collection.
					foreach(XmlNode node in nList)
					{
						XmlNode nName = node.SelectSingleNode("Name");
						XmlNode nSetting = node.SelectSingleNode("Setting");
						nv.Add(nName.InnerText, nSetting.InnerText);
					}
					return nv;
				}
				catch(System.Exception exp)
				{
					TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "Cannot open policy store" + exp.Message);
					return new NameValueCollection(1);
				}

			}
		}		
	}
}
