/*
 * Declares a COM-imported plugin interface that extends IPluginInfo with calls to create, open,
 * count, list, archive and restore DocMgr vaults, which are passed and returned as strings.
 */
namespace Wave.ESC.Common
{    
    using System;
    using System.Runtime.InteropServices;

    #region IDataEncryptionPlugin

    [Guid("EA773276-69B5-467f-85C4-DDAF8C7D2B4E")]
    [ComImport()]
    [CoClass(typeof(DataEncryptionPlugin))]
    public interface IDataEncryptionPlugin : Wave.EmbassySecurityCenter.IPluginInfo
    {
        [DispId(2)]
        string CreateDocMgrVault();
        [DispId(3)]
        bool OpenDocMgrVault(string sVault);
        [DispId(4)]
        int GetNumberOfDocMgrVaults();
        [DispId(5)]
        string GetDocMgrVaultsList();
        [DispId(6)]
        bool ArchiveDocMgrVault(string sVault);
        [DispId(7)]
        bool RestoreDocMgrVault(string sVault);
    }

    #endregion
}
