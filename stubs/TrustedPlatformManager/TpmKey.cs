// A key in the key store of the TCG CSP stand-in (native/advapi32.c describes the layout), as the
// TPM stand-in's own components make and use it. The RSA key pair is kept by
// RSACryptoServiceProvider under the same container, store and key number.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TrustedPlatformManager
{
	internal class TpmKey
	{
		internal string Container;
		internal bool Machine;
		internal int Number;
		internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

		static string Store(bool machine)
		{
			return Path.Combine(TpmState.FileName + ".keys", machine ? "machine" : "user");
		}

		string FileName
		{
			get { return Path.Combine(Store(Machine), Container, Number.ToString()); }
		}

		/// <summary>The keys of the machine store, then of the user store.</summary>
		internal static List<TpmKey> All()
		{
			List<TpmKey> keys = new List<TpmKey>();
			foreach (bool machine in new bool[] { true, false })
				if (Directory.Exists(Store(machine)))
					foreach (string file in Directory.GetFiles(Store(machine), "?", SearchOption.AllDirectories))
					{
						TpmKey key = new TpmKey();
						key.Machine = machine;
						key.Container = Path.GetFileName(Path.GetDirectoryName(file));
						key.Number = int.Parse(Path.GetFileName(file));
						TpmState.Read(file, key.Values);
						keys.Add(key);
					}
			return keys;
		}

		/// <summary>The key with this UUID in the machine or the user store, or null.</summary>
		internal static TpmKey Find(Guid uuid)
		{
			foreach (TpmKey key in All())
				if (key.Values["uuid"] == uuid.ToString("N"))
					return key;
			return null;
		}

		/// <summary>Makes a new container holding this key; false when the container exists.</summary>
		internal bool Create()
		{
			if (Directory.Exists(Path.GetDirectoryName(FileName)))
				return false;
			TpmState.Write(FileName, Values);
			return true;
		}

		internal bool Exists
		{
			get { return File.Exists(FileName); }
		}

		/// <summary>Writes the key, also into a container that holds the other key number.</summary>
		internal void Save()
		{
			TpmState.Write(FileName, Values);
		}

		/// <summary>Removes the key, and its container when that is left empty.</summary>
		internal void Delete()
		{
			File.Delete(FileName);
			if (Directory.GetFiles(Path.GetDirectoryName(FileName)).Length == 0)
				Directory.Delete(Path.GetDirectoryName(FileName));
		}

		/// <summary>The key pair, made with the key's length when first used.</summary>
		internal RSACryptoServiceProvider Open()
		{
			CspParameters csp = new CspParameters(1, null, Container);
			csp.KeyNumber = Number;
			if (Machine)
				csp.Flags = CspProviderFlags.UseMachineKeyStore;
			return new RSACryptoServiceProvider(int.Parse(Values["length"]), csp);
		}
	}
}
