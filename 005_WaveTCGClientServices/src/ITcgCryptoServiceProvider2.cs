using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for generating a TPM key in a named container and loading it
	/// </summary>
	[Guid("B60CCACA-0E1A-450F-A8AD-31EE0A934D8D")]
	public interface ITcgCryptoServiceProvider2
	{
		void GenerateKey(string keyName, byte[] keyUuid, int keySize, int keyUsage, int storageType, bool migratable, bool passwordProtect);
		void LoadKey(string keyName, int keyNumber);
		bool IsKeyLoaded();
		Guid UUID { get; }
		string Name { get; }
		int KeyNumber { get; }
		bool Migratory { get; }
	}
}
