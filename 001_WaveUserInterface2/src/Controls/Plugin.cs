/*
 * Reads a plugin's plugin.xml, validates it against the SecuritySetupPlugin schema, and exposes
 * its metadata and text for each language. The constructor fixes the UI language and the plugin's
 * data folder. If plugin.xml exists, ValidateAndDeserializePlugin then fills the scalar fields and
 * a table of Locale entries keyed by language code. The localized getters look up the current
 * language and fall back to the "en" entry when it is missing. PluginInfo copies these values, and
 * ControlTabPage loads the assembly whose path WelcomeFile returns.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Xml;
using System.Threading;
using System.IO;
using System.Xml.Schema;

namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// Summary description for Plugin.
	/// </summary>
	public class Plugin
	{
		/// <summary>
		/// Set from the container element's text; any text other than the Windows Forms one gives
		/// INTERNET_EXPLORER.
		/// </summary>
		public enum ContainerType { INTERNET_EXPLORER = 0, MICROSOFT_DOTNET_CONTROL };
		public bool excluded ;
		private System.Drawing.Icon large_icon, small_icon;
		private string path, file, current_lang ;
		private string identifier ;
		private string tempdir ;
		private Version version ;
		private ContainerType container ;
		private int order ;
		private string type ;
		private string provider ;
		private string replaced_by_provider ;
		/// <summary>
		/// Holds the text of one locale element; only Title can change after construction.
		/// </summary>
		private class Locale
		{
			private string welcome_file, code, title, operation ;
			private string description1, description2 ;
			public Locale(string welcome, string code, string title, 
				          string operation, string description1, string description2)
			{
				this.welcome_file = welcome ;
				this.code = code ;
				this.title = title ;
				this.operation = operation ;
				this.description1 = description1 ;
				this.description2 = description2 ;
			}
			public string WelcomeFile
			{
				get
				{
					return welcome_file ;
				}
			}
			public string Title
			{
				get
				{
					return title ;
				}
				set
				{
					title = value;
				}
			}
			public string Operation
			{
				get
				{
					return operation ;
				}
			}
			public string Description1
			{
				get
				{
					return description1 ;
				}
			}
			public string Description2
			{
				get
				{
					return description2 ;
				}
			}
		} 
		/// <summary>
		/// Maps each locale's code attribute to its Locale; stays empty when plugin.xml is absent.
		/// </summary>
		private Hashtable locales ;
		
		public Plugin(string location, string name)
		{
			excluded = false ;
			locales = new Hashtable() ;
			
			current_lang = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName ;
			// WelcomeFile joins this folder, not the folder holding plugin.xml, with the locale's
			// welcome file name.
			path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) ;
			path += "\\Example Vendor\\EMBASSY Security Setup\\plugins\\" + name ;
			
			// Chinese and Portuguese use the full culture name, such as "zh-CN" or "pt-BR", so
			// their locale codes must carry the region, while other languages use the two-letter
			// code.
			if("zh" == current_lang || "pt" == current_lang)
			{
				current_lang = System.Threading.Thread.CurrentThread.CurrentUICulture.Name ;
			}
			
			// Pre-condition: The Plugin XML file is VALID!
			large_icon = null ;
			small_icon = null ;
			file = location + "\\plugin.xml" ;
			
			// Without plugin.xml the fields keep their defaults and the localized getters find no
			// entry.
			if(File.Exists(file))
			{
				ValidateAndDeserializePlugin(file) ;
			}
		}
		private void ValidateAndDeserializePlugin(string pluginXml)
		{
			XmlDocument doc = new XmlDocument() ;
			XmlReaderSettings settings = new XmlReaderSettings() ;
			settings.IgnoreWhitespace = true ;
			
			XmlSchemaSet xsd = new XmlSchemaSet() ;

			// The schema is looked for first under the working directory, then under the Program
			// Files common schemas folder; if neither exists, an exception is raised before the
			// plugin file is read.
			string schema_path = Environment.CurrentDirectory  + "\\schemas\\SecuritySetupPlugin.xsd";
			if(!File.Exists(schema_path))
			{
				schema_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Example Vendor\\Common\\schemas\\SecuritySetupPlugin.xsd";
			}
			if(!File.Exists(schema_path))
			{
				throw new Exception("SecuritySetupPlugin Schema Not Found!") ;
			}
			xsd.Add(null, schema_path);
			settings.Schemas.Add(xsd);
			settings.ValidationType = ValidationType.Schema;
			// Because the handler throws, Load stops at the first reported schema error, so the
			// reads below rely on a valid document.
			settings.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);
			
			using(XmlReader reader = XmlReader.Create(pluginXml, settings))
			{
				doc.Load(reader);
			}
			XmlNamespaceManager xnm = new XmlNamespaceManager(doc.NameTable);
			// The esc prefix must name the namespace the plugin documents use, or every query
			// below returns nothing.
			xnm.AddNamespace("esc", "http://www.vendor.example/2004/schemas/esc");

			// Read version
			XmlNode version_node = doc.SelectSingleNode("//esc:version", xnm);
			// Version, order, identifier, type, provider and container are dereferenced without
			// null checks, so each must be present; order must parse as an Int32.
			version = new Version(version_node.InnerText) ;

			// Read order
			XmlNode order_node = doc.SelectSingleNode("//esc:order", xnm);
			order = System.Convert.ToInt32(order_node.InnerText) ;

			// Read identifier
			XmlNode identifier_node = doc.SelectSingleNode("//esc:identifier", xnm);
			identifier = identifier_node.InnerText ;

			// Read type
			XmlNode type_node = doc.SelectSingleNode("//esc:type", xnm);
			type = type_node.InnerText ;

			// Read provider.
			XmlNode provider_node = doc.SelectSingleNode("//esc:provider", xnm);
			provider = provider_node.InnerText ;


			// Read replaced-by-provider.
			XmlNode replaced_by_provider_node = doc.SelectSingleNode("//esc:replaced-by-provider", xnm);
			// replaced-by-provider is optional and stays null when absent.
			if(replaced_by_provider_node != null)
			{
				replaced_by_provider = replaced_by_provider_node.InnerText ;
			}
			
			// Read container
			XmlNode container_node = doc.SelectSingleNode("//esc:container", xnm);
			if(container_node.InnerText == "Microsoft Windows Forms Control")
			{
				container = Plugin.ContainerType.MICROSOFT_DOTNET_CONTROL ;
			}
			else
			{
				container = Plugin.ContainerType.INTERNET_EXPLORER ;
			}
			
			// For each element in locale.
			XmlNodeList locale_list = doc.SelectNodes("//esc:locale", xnm); 
			string lang ;
			XmlNode welcome_html_file_node, title_node, operation_node, description1_node, description2_node;
			foreach (XmlNode locale_node in locale_list)
			{
				lang = locale_node.Attributes["code"].InnerText ;
				
				welcome_html_file_node = locale_node.SelectSingleNode("./esc:welcome-file", xnm);
				
				title_node = locale_node.SelectSingleNode("./esc:title", xnm);

				operation_node =  locale_node.SelectSingleNode("./esc:operation", xnm);
				
				description1_node =  locale_node.SelectSingleNode("./esc:description1", xnm);
				
				description2_node =  locale_node.SelectSingleNode("./esc:description2", xnm);

				// Every locale needs all five child elements; a code repeated in two locales makes
				// Hashtable.Add throw ArgumentException.
				locales.Add(locale_node.Attributes["code"].InnerText, 
					    new Plugin.Locale( welcome_html_file_node.InnerText,
					lang,
					title_node.InnerText,
					operation_node.InnerText, 
					description1_node.InnerText, 
					description2_node.InnerText)) ;
			} // foreach
		}
		/// <summary>
		/// Turns each validation event the reader reports into an exception carrying its message.
		/// </summary>
		public void ValidationHandler(Object sender, ValidationEventArgs args)
		{
			throw new Exception(args.Message) ;
		}
		public Icon BigIcon
		{
			get
			{
				return large_icon ;
			}
		}
		public Icon SmallIcon
		{
			get
			{
				return small_icon ;
			}
		}
		public string WelcomeFile
		{
			get
			{
				Locale l ;
				try
				{
					// A missing language gives null from the Hashtable and a
					// NullReferenceException on l.WelcomeFile, which the catch turns into a retry
					// with "en"; with current_lang "de" and only "en" and "fr" entries, the
					// English file is returned. If "en" is also absent, the catch block throws.
					l = locales[current_lang] as Locale ;
					return path + "\\" + l.WelcomeFile ;
				}
				catch
				{
					l = locales["en"] as Locale ;
					return path + "\\" + l.WelcomeFile ;
				}
			}
		}
		/// <summary>
		/// Same lookup and fallback as WelcomeFile; the setter changes the title in whichever
		/// locale the getter reads.
		/// </summary>
		public string Title
		{
			get
			{
				try
				{
					Locale l = locales[current_lang] as Locale ;
					return l.Title ;
				}
				catch
				{
				
					Locale l = locales["en"] as Locale ;
					return l.Title ;
				}
			}
			set
			{
				try
				{
					Locale l = locales[current_lang] as Locale ;
					l.Title  = value ;
				}
				catch
				{
				
					Locale l = locales["en"] as Locale ;
					l.Title  = value ;
				}
			}
		}
		/// <summary>
		/// Operation and both descriptions use the same current-language lookup with the "en"
		/// fallback.
		/// </summary>
		public string Operation
		{
			get
			{
				try
				{
					Locale l = locales[current_lang] as Locale ;
					return l.Operation ;
				}
				catch
				{
				
					Locale l = locales["en"] as Locale ;
					return l.Operation ;
				}
			}	
		}
		public string Description1
		{
			get
			{
				try
				{
					Locale l = locales[current_lang] as Locale ;
					return l.Description1 ;
				}
				catch
				{
				
					Locale l = locales["en"] as Locale ;
					return l.Description1 ;
				}
			}	
		}
		public string Description2
		{
			get
			{
				try
				{
					Locale l = locales[current_lang] as Locale ;
					return l.Description2 ;
				}
				catch
				{
				
					Locale l = locales["en"] as Locale ;
					return l.Description2 ;
				}
			}	
		}
		public int Order
		{
			get
			{
				return order ;
			}
		}
		public string Identifier
		{
			get
			{
				return identifier ;
			}
		}
		public Version Version
		{
			get
			{
				return version ;
			}
		}
		public ContainerType Container
		{
			get
			{
				return container;
			}
		}
		public string Type
		{
			get
			{
				return type ;
			}
		}
		public string Provider
		{
			get
			{
				return provider ;
			}
		}
		public bool Excluded
		{
			get
			{
				return excluded ;
			}
			set
			{
				excluded = value ;
			}
		}
		/// <summary>
		/// Null when plugin.xml had no replaced-by-provider element.
		/// </summary>
		public string ReplacedByProvider
		{
			get
			{
				return replaced_by_provider ;
			}
		}
	}
}
