// Stand-in for the host program's plug-in interface (Wave.EmbassySecurityCenter): every plug-in
// tells the host whether its page is to be hidden. Its one member takes dispatch id 1, so the
// plug-ins' own interfaces number theirs from 2.
using System.Runtime.InteropServices;

namespace Wave.EmbassySecurityCenter
{
	public interface IPluginInfo
	{
		[DispId(1)]
		bool HidePlugin();
	}
}
