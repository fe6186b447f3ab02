/*
 * Declares a COM interface that shows TPM ownership dialogs and reports whether the operating
 * system manages the TPM, each call returning a bool.
 */
namespace Wave.ESC.Common
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("C20347D3-275B-4558-B99E-F3E5E965481E")]
    public interface IWaveTPM
    {
        [DispId(1)]
        bool ShowTakeOwnershipDialog();
        [DispId(2)]
        bool ShowChangeOwnershipDialog();
        [DispId(3)]
        bool IsManagedByOperatingSystem();
        [DispId(4)]
        bool ShowChangeOwnershipFromOSDialog();
    }
}
