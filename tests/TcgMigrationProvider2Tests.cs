/*
 * Checks that TcgMigrationProvider2 backs up a non-migratable machine key of the inherited
 * container Name as a string record and restores it from that record. Each test creates the key
 * with the inherited NewKey and backs it up as key number 2. It then either deletes the key and
 * restores, or edits the record's XML to show that the restore reads its fields by element name
 * and refuses a record whose SrkPub or Blob was changed.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgMigrationProvider2Tests : MigrationFile
	{
		[Fact]
		public void BacksUpAndRestoresAKey()
		{
			Guid uuid = NewKey(false);
			TcgMigrationProvider2 provider = new TcgMigrationProvider2();
			string keyData;
			provider.Backup(Name, 2, out keyData);
			DeleteKey();
			provider.Restore(keyData);
			Assert.Equal(uuid, LoadedUuid());
			// Restoring again while the restored key is present is expected to succeed, since any
			// exception here fails the test.
			provider.Restore(keyData);
		}

		[Fact]
		public void BackupTakesKeyNumberOneOrTwo()
		{
			string keyData;
			COMException e = Assert.Throws<COMException>(() => new TcgMigrationProvider2().Backup(Name, 3, out keyData));
			Assert.Equal(-10054, e.ErrorCode);
			Assert.StartsWith("Invalid key number", e.Message);
		}

		[Theory]
		[InlineData(null, null)]
		[InlineData("SrkPub", "The SRK in the data to be restored does not match the current SRK.")]
		[InlineData("Blob", "There exists a key with the same UUID.")]
		public void RestoreReadsTheRecordByNameAndRefusesAnotherKey(string changed, string error)
		{
			NewKey(false);
			TcgMigrationProvider2 provider = new TcgMigrationProvider2();
			string keyData;
			provider.Backup(Name, 2, out keyData);
			XmlDocument record = new XmlDocument();
			record.LoadXml(keyData);
			XmlElement root = record.DocumentElement;
			// Moving each child, from last to first, to the end reverses the order: A,B,C becomes
			// A,C,B and then C,B,A. A restore that read the fields by position would fail, and the
			// extra Other element must be ignored.
			for (int i = root.ChildNodes.Count - 1; i >= 0; i--)
				root.AppendChild(root.ChildNodes[i]);
			root.AppendChild(record.CreateElement("Other")).InnerText = "ignored";
			if (changed == null)
			{
				DeleteKey();
				provider.Restore(record.OuterXml);
				// A fresh backup of the restored key must reproduce the original record exactly,
				// so nothing was lost or altered on the way.
				Assert.Equal(keyData, Backup(provider));
				return;
			}
			// Eight zero bytes replace the named field while the key is still in place, so each
			// row gets its own error text.
			root[changed].InnerText = Convert.ToBase64String(new byte[8]);
			COMException e = Assert.Throws<COMException>(() => provider.Restore(record.OuterXml));
			Assert.Equal(-10054, e.ErrorCode);
			Assert.Equal("Failed to restore the key: " + error, e.Message);
		}

		string Backup(TcgMigrationProvider2 provider)
		{
			string keyData;
			provider.Backup(Name, 2, out keyData);
			return keyData;
		}
	}
}
