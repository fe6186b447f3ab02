// Stand-in for the migration tickets of the TPM's migration component (MigrationManager COM
// component): the migration keys that CManagerClass.SetMigrationKeyWithURL authorized.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace MigrationManager
{
	public interface IMigrationTicket
	{
		string PublicKey { get; }
	}

	public class CMigrationTicket : IMigrationTicket
	{
		internal readonly RSAParameters Key;

		internal CMigrationTicket(RSAParameters key)
		{
			Key = key;
		}

		/// <summary>The migration key's modulus in base 64.</summary>
		public string PublicKey
		{
			get { return Convert.ToBase64String(Key.Modulus); }
		}
	}

	public interface IMigrationTicketCollection
	{
		int Count { get; }
		IMigrationTicketEnum Enum();
	}

	public interface IMigrationTicketEnum
	{
		object Next();
	}

	internal class MigrationTicketCollection : IMigrationTicketCollection
	{
		readonly List<CMigrationTicket> tickets;

		internal MigrationTicketCollection(List<CMigrationTicket> tickets)
		{
			this.tickets = tickets;
		}

		public int Count
		{
			get { return tickets.Count; }
		}

		public IMigrationTicketEnum Enum()
		{
			return new ItemEnum(tickets);
		}
	}
}
