/*
 * Declares a COM interface with one method that returns a partner URL string.
 */
namespace Wave.ESC.Common
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("04B2A5EF-1069-45bb-9CF3-5E1C05FFEEC9")]
    public interface IWaveScrambls
    {
        [DispId(1)]
        string OEMPartnerURL();
    }
}
