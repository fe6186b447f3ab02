/*
 * Declares read-write properties describing a plugin entry: identifiers, display text, an integer
 * order and provider names, with a fixed Guid attribute giving the interface a stable COM
 * identity.
 */
namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// Summary description for IPluginInfo.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("46790236-F3FE-469c-94EB-0900E4D76D07")]
	public interface IPluginInfo
	{

		string id
		{  
			get;set;	
		}
		string type
		{  
			get;set;	
		}
		string title
		{  
			get;set;	
		}
		string operation
		{  
			get;set;	
		}
		string description1
		{  
			get;set;	
		}
		string description2
		{  
			get;set;	
		}
		int    order
		{  
			get;set;	
		}
		string provider
		{  
			get;set;	
		}
		string replaced_by_provider
		{  
			get;set;	
		}
	}
}
