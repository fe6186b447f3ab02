// The state of the TPM stand-in, kept in one small file that the managed stand-ins and native
// tcg15 and advapi32 (native/tpm_state.h) share: TPM_STATE_FILE, else $HOME/.tpm-standin/state. One
// "name=value" line each; a missing file or name has the value of a new TPM (Defaults).
// The owner password is kept as the TPM keeps it: its SHA-1 digest (ownerauth, hex).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TrustedPlatformManager
{
	internal class TpmState
	{
		static readonly string[,] Defaults = {
			{ "enabled", "1" }, { "activated", "1" }, { "owned", "0" }, { "ownerauth", "" },
			{ "authsaved", "0" }, { "failures", "0" }, { "lockout", "0" }, { "warning", "1" },
			{ "vendor", "STUB" }, { "version", "1.2" }, { "tssvendor", "STUB" }, { "tssversion", "1.2" },
			{ "fips", "0" } };

		/// <summary>Wrong owner passwords in a row that lock owner commands out.</summary>
		const int MaxFailures = 3;

		readonly Dictionary<string, string> values = new Dictionary<string, string>();

		internal static string FileName
		{
			get
			{
				string file = Environment.GetEnvironmentVariable("TPM_STATE_FILE");
				if (string.IsNullOrEmpty(file))
					file = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".tpm-standin", "state");
				return file;
			}
		}

		internal static TpmState Load()
		{
			TpmState state = new TpmState();
			for (int i = 0; i < Defaults.GetLength(0); i++)
				state.values[Defaults[i, 0]] = Defaults[i, 1];
			Read(FileName, state.values);
			return state;
		}

		/// <summary>Reads the name=value lines of a file, if there is one (also the key store's).</summary>
		internal static void Read(string file, Dictionary<string, string> values)
		{
			if (File.Exists(file))
				foreach (string line in File.ReadAllLines(file))
				{
					int eq = line.IndexOf('=');
					if (eq > 0)
						values[line.Substring(0, eq)] = line.Substring(eq + 1);
				}
		}

		internal string this[string name]
		{
			get { return values[name]; }
			set { values[name] = value; }
		}

		internal bool Is(string name)
		{
			return values[name] == "1";
		}

		internal void Set(string name, bool value)
		{
			values[name] = value ? "1" : "0";
		}

		internal void Save()
		{
			Write(FileName, values);
		}

		internal static void Write(string file, Dictionary<string, string> values)
		{
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, string> pair in values)
				text.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
			File.WriteAllText(file, text.ToString());
		}

		internal static string Digest(string password)
		{
			using (SHA1 sha1 = SHA1.Create())
				return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""))).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>Takes the owner: the owner auth is the password's digest, or a random one that
		/// the stack keeps (authsaved) when no password is given.</summary>
		internal void SetOwner(string password)
		{
			Set("owned", true);
			Set("authsaved", password == null);
			values["ownerauth"] = Digest(password ?? Guid.NewGuid().ToString());
			Save();
		}

		/// <summary>Checks an owner password; wrong ones in a row lock owner commands out.</summary>
		internal bool Authorize(string password)
		{
			bool right = values["ownerauth"] == Digest(password);
			int failures = right ? 0 : int.Parse(values["failures"]) + 1;
			values["failures"] = failures.ToString();
			if (failures >= MaxFailures)
				Set("lockout", true);
			Save();
			return right;
		}
	}
}
