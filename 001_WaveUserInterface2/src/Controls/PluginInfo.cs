/*
 * Carries a flat copy of one plugin's identity and localized text for callers of IPluginInfo. The
 * Guid and ClassInterfaceType.None attributes give the class a fixed COM identity and expose its
 * members only through IPluginInfo. Values are copied once at construction, so later changes to
 * the Plugin, including a new Title, are not seen here.
 */
using System;
using Wave.UserInterface2.Controls ;

namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// Summary description for PluginInfo.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("AD459510-3175-4dd4-9C8D-B90C90799394"), 
	System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)] 
	public class PluginInfo : IPluginInfo
	{
		/// <summary>
		/// Starts every string empty and order at -1 for an object filled through its setters.
		/// </summary>
		public PluginInfo()
		{
			_id = string.Empty ;
			_type = string.Empty ;
			_title = string.Empty ;
			_operation = string.Empty ;
			_description1 = string.Empty ;
			_description2 = string.Empty ;
			_order = -1 ;
			_provider = string.Empty ;
			_replaced_by_provider = string.Empty ;
		}
		
		/// <summary>
		/// Text comes from the Plugin's current UI language, or "en" when that language is missing;
		/// replaced_by_provider can be null here, unlike the empty string the default constructor
		/// sets.
		/// </summary>
		public PluginInfo(Plugin p)
		{
			_id = p.Identifier ;
			_type = p.Type ;
			_title = p.Title ;
			_operation = p.Operation ;
			_description1 = p.Description1 ;
			_description2 = p.Description2 ;
			_order = p.Order ;
			_provider = p.Provider ;
			_replaced_by_provider = p.ReplacedByProvider ;
		}
		
		#region IPluginInfo Members
		private string _id, _type, _title, _operation, _description1, _description2 ;
		private int  _order ;
		private string _provider, _replaced_by_provider ;

		/// <summary>
		/// The lowercase names are the IPluginInfo members; each one only stores or returns its
		/// backing field.
		/// </summary>
		public string id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value ;
			}
		}

		public string type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value ;
			}
		}

		public string title
		{
			get
			{
				return _title;
			}
			set
			{
				_title = value ;
			}
		}

		public string operation
		{
			get
			{
				return _operation;
			}
			set
			{
				_operation = value ;
			}
		}

		public string description1
		{
			get
			{
				return _description1;
			}
			set
			{
				_description1 = value ;
			}
		}

		public string description2
		{
			get
			{
				return _description2;
			}
			set
			{
				_description2 = value ;
			}
		}

		public int order
		{
			get
			{
				return _order;
			}
			set
			{
				_order = value ;
			}
		}

		public string provider
		{
			get
			{
				return _provider;
			}
			set
			{
				_provider = value ;
			}
		}

		public string replaced_by_provider
		{
			get
			{
				return _replaced_by_provider;
			}
			set
			{
				_replaced_by_provider = value ;
			}
		}
		#endregion
	}
}
