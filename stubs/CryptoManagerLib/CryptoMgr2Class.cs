// Stand-in for the TPM software stack's crypto manager (CryptoManagerLib COM component): makes
// identity keys in the key store of the TCG CSP stand-in (TpmKey) and quotes the TPM stand-in's
// PCRs with a key as TPM_Quote2 does. Both need the owner password of an owned, enabled, active
// TPM. The stand-in TPM measures nothing: its PCRs hold zeros.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TrustedPlatformManager;

namespace CryptoManagerLib
{
	public enum CRYPTO_MANAGER_ERRORS
	{
		E_BAD_PARAMETER			= unchecked((int)0x80040301),
		E_KEY_AUTH_FAIL			= unchecked((int)0x80040302),
		E_TPM_INVALID_STATE		= unchecked((int)0x80040303),
		E_POPUP_CANCEL			= unchecked((int)0x80040304)
	}

	public class CryptoMgr2Class
	{
		const int NTE_EXISTS = unchecked((int)0x8009000F);
		const int NTE_BAD_KEYSET = unchecked((int)0x80090016);
		const string SrkUuid = "00000000000000000000000000000001";

		/// <summary>Makes a 2048-bit identity key, key 2 of a new machine container named keyName
		/// (else for its UUID), and returns the name; its key file records the public modulus. The
		/// CA's modulus would bind the identity request, which this call does not hand back.</summary>
		public string GenerateKey(string ownerPassword, byte[] caModulus, string keyName)
		{
			Authorize(ownerPassword);
			Guid uuid = Guid.NewGuid();
			TpmKey key = new TpmKey();
			key.Container = keyName ?? uuid.ToString();
			key.Machine = true;
			key.Number = 2;
			// As the CSP keeps an identity key: a signing key (usage 1) with the DER scheme (sig 3)
			key.Values["usage"] = "1";
			key.Values["flags"] = "0";
			key.Values["enc"] = "1";
			key.Values["sig"] = "3";
			key.Values["length"] = "2048";
			key.Values["storage"] = "2";
			key.Values["uuid"] = uuid.ToString("N");
			key.Values["parent"] = SrkUuid;
			if (!key.Create())
				throw new COMException("The key container exists.", NTE_EXISTS);
			using (RSACryptoServiceProvider rsa = key.Open()) // generates and keeps the key pair
				key.Values["modulus"] = Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
			key.Save();
			return key.Container;
		}

		/// <summary>Signs TPM_QUOTE_INFO2 and TPM_CAP_VERSION_INFO (tbqData) with the key whose UUID
		/// keyUuid holds as text; xData is the 20-byte nonce, pcrs the PCR selection bitmap.</summary>
		public void Quote2(string ownerPassword, byte[] keyUuid, byte[] xData, byte[] pcrs, out byte[] tbqData, out byte[] quote, out byte[] composite, out byte[] versionInfo)
		{
			if (keyUuid == null || xData == null || xData.Length != 20 || pcrs == null)
				throw new COMException("The key, nonce or PCR selection is not valid.", (int)CRYPTO_MANAGER_ERRORS.E_BAD_PARAMETER);
			TpmState state = Authorize(ownerPassword);
			TpmKey key = TpmKey.Find(new Guid(Encoding.ASCII.GetString(keyUuid)));
			if (key == null)
				throw new COMException("The key is not in the key store.", NTE_BAD_KEYSET);

			// TPM_PCR_SELECTION, then TPM_PCR_COMPOSITE with the selected PCRs' values
			MemoryStream selection = new MemoryStream();
			Put(selection, pcrs.Length, 2);
			selection.Write(pcrs, 0, pcrs.Length);
			int selected = 0;
			for (int i = 0; i < pcrs.Length * 8; i++)
				if ((pcrs[i / 8] & (1 << (i % 8))) != 0)
					selected++;
			MemoryStream pcrComposite = new MemoryStream();
			selection.WriteTo(pcrComposite);
			Put(pcrComposite, selected * 20, 4);
			pcrComposite.Write(new byte[selected * 20], 0, selected * 20);
			composite = pcrComposite.ToArray();

			// TPM_CAP_VERSION_INFO: tag, version, spec level, errata, vendor id, no vendor data
			MemoryStream version = new MemoryStream();
			Put(version, 0x0030, 2);
			string[] numbers = state["version"].Split('.');
			for (int i = 0; i < 4; i++)
				version.WriteByte(i < numbers.Length ? byte.Parse(numbers[i]) : (byte)0);
			Put(version, 2, 2);
			version.WriteByte(0);
			version.Write(Encoding.ASCII.GetBytes(state["vendor"].PadRight(4).Substring(0, 4)), 0, 4);
			Put(version, 0, 2);
			versionInfo = version.ToArray();

			// TPM_QUOTE_INFO2: tag, "QUT2", nonce, TPM_PCR_INFO_SHORT (selection, locality 0, composite hash)
			MemoryStream info = new MemoryStream();
			Put(info, 0x0036, 2);
			info.Write(Encoding.ASCII.GetBytes("QUT2"), 0, 4);
			info.Write(xData, 0, 20);
			selection.WriteTo(info);
			info.WriteByte(1);
			using (SHA1 sha1 = SHA1.Create())
				info.Write(sha1.ComputeHash(composite), 0, 20);
			info.Write(versionInfo, 0, versionInfo.Length);
			tbqData = info.ToArray();

			using (RSACryptoServiceProvider rsa = key.Open())
				quote = rsa.SignData(tbqData, "SHA1");
		}

		internal static TpmState Authorize(string ownerPassword)
		{
			TpmState state = TpmState.Load();
			if (!state.Is("activated") || CPlatformManagerExClass.CheckOwner(state) != 0)
				throw new COMException("The TPM is not owned, enabled and active.", (int)CRYPTO_MANAGER_ERRORS.E_TPM_INVALID_STATE);
			if (!state.Authorize(ownerPassword))
				throw new COMException("The owner password is wrong.", (int)CRYPTO_MANAGER_ERRORS.E_KEY_AUTH_FAIL);
			return state;
		}

		/// <summary>Writes a TPM number: size bytes, most significant first.</summary>
		internal static void Put(MemoryStream stream, int value, int size)
		{
			for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
				stream.WriteByte((byte)(value >> shift));
		}
	}
}
