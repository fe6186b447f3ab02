using System;
using System.IO;
using System.Xml;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Wave.Util;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// This class helps other classes read and write the TCG Client configuration file.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("756283F6-5C20-499c-B867-6F8B49E2BFC1")]
	public class TcgConfiguration : ITcgConfiguration
	{
		private WaveXmlFile xCfgFile = null;
		private string systemCfgPathStr =
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
			+ "\\Northwind Labs\\WaveTcgConfiguration.xml";
		private string userCfgPathStr =
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
			+ "\\Northwind Labs\\WaveTcgConfiguration.xml";
		private string acmXPath = "/Configuration/ACMURL";
		private string ktmXPath = "/Configuration/KTMURL";
		private string ktmClientCertXPath = "/Configuration/ClientCertificateHash";

		/// <summary>
		/// Constructor for the TCG Configuration class.
		/// It will attempt to load the configuration file, or build a default configuration.
		/// </summary>
		public TcgConfiguration()
		{
			try
			{
				// The per-user file takes precedence over the machine-wide file. If neither
				// exists, a default is built from an in-memory writer instead of being read from
				// disk.
				if ( File.Exists( userCfgPathStr ) )
					xCfgFile = new WaveXmlFile( userCfgPathStr ) ;
				else if ( File.Exists( systemCfgPathStr ) )
					xCfgFile = new WaveXmlFile( systemCfgPathStr ) ;
				else
				{
					StringWriter sw = new StringWriter() ;
					XmlTextWriter xmlDefaultCfgFile = new XmlTextWriter( sw ) ;

					xmlDefaultCfgFile.WriteStartDocument() ;
					// Start
					xmlDefaultCfgFile.WriteStartElement( "Configuration" ) ;
					xmlDefaultCfgFile.WriteElementString( "ACMURL",
						"http://acm.example" ) ;
					xmlDefaultCfgFile.WriteElementString( "KTMURL",
						Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ) + "\\Northwind Labs\\WaveKeyArchive.xml" ) ;
					xmlDefaultCfgFile.WriteElementString( "ClientCertificateHash",
						"1234567890" ) ;
					// End
					xmlDefaultCfgFile.WriteEndElement() ;
					// Flush before handing over the StringWriter so it holds every element written
					// above.
					xmlDefaultCfgFile.Flush() ;

					xCfgFile = new WaveXmlFile( sw ) ;
					xmlDefaultCfgFile.Close() ;
				}
			}
			catch ( Exception ex )
			{
				// A failure here is logged and passed on to the caller.
				TCGLog.WriteLogEntry( TCGLogLevel.LOG_ERROR, "Cannot open configuration file: " + ex.ToString(), 0 ) ;
				throw ;
			}
		}

		#region ITcgConfiguration Members

		/// <summary>
		/// The URL to the Key Transfer Manager (KTM).  In the current implementation this may
		/// be either a file path or an HTTP URL.
		/// </summary>
		public String KtmUrl
		{
			get
			{
				// If for some reason we do not have a key archive URL then default to a file.
				string ktmUrl = xCfgFile.ReadXPath( ktmXPath ) ;
				// A missing or empty entry falls back to the same archive path the default
				// configuration uses.
				if ( ktmUrl == null )
				{
					ktmUrl = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData )
						+ "\\Northwind Labs\\WaveKeyArchive.xml" ;
				}
				else if ( ktmUrl.Length == 0 )
				{
					ktmUrl = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData )
						+ "\\Northwind Labs\\WaveKeyArchive.xml" ;
				}
				return ktmUrl ;
			}
			set
			{
				try
				{
					WindowsPrincipal currentWindowsPrincipal = new WindowsPrincipal( WindowsIdentity.GetCurrent() ) ;
					// The value is written only for an authenticated member of the Administrators
					// role. Other callers and any write failure are ignored silently, so callers
					// cannot tell whether the value was stored.
					if( currentWindowsPrincipal.IsInRole( WindowsBuiltInRole.Administrator )
						&& currentWindowsPrincipal.Identity.IsAuthenticated )
					{
						this.xCfgFile.WriteXPath( ktmXPath, value ) ;
					}
				}
				catch ( Exception )
				{
				}
			}
		}

		/// <summary>
		/// The URL for the Client Registration Authority.
		/// </summary>
		public String AcmUrl
		{
			get
			{
				// Unlike KtmUrl, this returns the stored value as is, with no fallback value.
				return xCfgFile.ReadXPath( acmXPath ) ;
			}
			set
			{
				try
				{
					WindowsPrincipal currentWindowsPrincipal = new WindowsPrincipal( WindowsIdentity.GetCurrent() ) ;
					if( currentWindowsPrincipal.IsInRole( WindowsBuiltInRole.Administrator )
						&& currentWindowsPrincipal.Identity.IsAuthenticated )
					{
						this.xCfgFile.WriteXPath( acmXPath, value ) ;
					}
				}
				catch ( Exception )
				{
				}
			}
		}

		/// <summary>
		/// The SHA-1 hash of the Key Transfer Manager's SSL Client Certificate.
		/// This is a way to prevent man-in-the-middle attacks over the SSL connection.
		/// If set, the Client Engine will check to see if the SSL Client Certificate
		/// sent by the Key Transfer Manager when the SSL connection is established
		/// has the same hash as the one listed here.  If the two hashes do not agree, the KTM
		/// will be presumed to be an imposter and the connection will be severed.
		/// </summary>
		public String KtmClientCertificateHash
		{
			get
			{
				return xCfgFile.ReadXPath( ktmClientCertXPath ) ;
			}
			set
			{
				try
				{
					WindowsPrincipal currentWindowsPrincipal = new WindowsPrincipal( WindowsIdentity.GetCurrent() ) ;
					if( currentWindowsPrincipal.IsInRole( WindowsBuiltInRole.Administrator )
						&& currentWindowsPrincipal.Identity.IsAuthenticated )
					{
						this.xCfgFile.WriteXPath( ktmClientCertXPath, value ) ;
					}
				}
				catch ( Exception )
				{
				}
			}
		}
		#endregion

		#region COM Registration and Unregistration

		/// <summary>
		/// Called with the registered type when the assembly is registered for COM; the unregister
		/// counterpart runs on unregistration.
		/// </summary>
		[ComRegisterFunction]
		public static void RegisterTcgClientServices( Type t )
		{

		}

		[ComUnregisterFunction]
		public static void UnRegisterTcgClientServices( Type t )
		{
		}

		#endregion
	}
}
