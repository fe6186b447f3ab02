/*
 * Declares a COM interface whose methods each return a bool telling whether one named tab should
 * be hidden.
 */
namespace Wave.ESC.Common
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("361F6ED9-578F-4c62-8E70-C674E7254F57")]
    public interface IWaveApplicationsPlugin
    {
        /// <summary>
        /// Late-bound callers invoke by DispId, so renumbering breaks them.
        /// </summary>
        [DispId(1)]
        bool HidePasswordsTab();
        [DispId(2)]
        bool HideSettingsTab();
        [DispId(3)]
        bool HideScramblsTab();
        [DispId(4)]
        bool HideDocumentManagerTab();
        [DispId(5)]
        bool HideEFSTab();
    }
}
