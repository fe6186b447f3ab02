/*
 * Fixed-GUID interface exposing the help-path lookup that Common implements.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.SecurityCenter
{
    [Guid("5586F6B0-4663-41af-B2E1-951923B4283F")]
	public interface IEmbassySecurityCenterCommon
	{
		string GetHelpFileName();
	}
}
