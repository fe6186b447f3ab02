using System;
using System.Collections;
using System.Windows.Forms;
using Wave.TCG.ClientServices;

namespace Example
{
	/// <summary>Commands for 005's key migration, to the archive file or the key transfer
	/// service that KtmUrl names. The service's credentials dialog is answered with KTM_USER,
	/// KTM_PASSWORD and KTM_DOMAIN when KTM_USER is set.</summary>
	static class MigrationCommands
	{
		internal static bool Run(string[] args)
		{
			using (AnswerCredentials())
				return Command(args);
		}

		static bool Command(string[] args)
		{
			switch (args[0])
			{
				case "migrate":
					// name number
					TcgMigrationProvider migration = new TcgMigrationProvider();
					migration.Migrate(args[1], int.Parse(args[2]));
					Console.WriteLine("migrated " + args[1] + " key " + args[2] + " to " + migration.MigrationAuthorityUrl);
					return true;
				case "import":
				case "import-new-guid":
					// name [number]
					TcgMigrationProvider import = new TcgMigrationProvider();
					if (args[0] == "import" && args.Length > 2)
						import.Import(args[1], int.Parse(args[2]));
					else if (args[0] == "import")
						import.Import(args[1]);
					else if (args.Length > 2)
						import.ImportWithNewGuid(args[1], int.Parse(args[2]));
					else
						import.ImportWithNewGuid(args[1]);
					foreach (int number in new int[] { 1, 2 })
						try
						{
							TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
							csp.LoadKey(args[1], number);
							Console.WriteLine("imported " + csp.Name + " key " + csp.KeyNumber + ", UUID: " + csp.UUID + ", migratory: " + csp.Migratory);
						}
						catch (Exception)
						{
						}
					return true;
				case "migration-backup":
					// name number: prints the KeyData record
					string keyData;
					new TcgMigrationProvider2().Backup(args[1], int.Parse(args[2]), out keyData);
					Console.WriteLine(keyData);
					return true;
				case "migration-restore":
					// KeyData record
					new TcgMigrationProvider2().Restore(args[1]);
					Console.WriteLine("restored");
					return true;
				case "migration-authority":
					// [url]: setting it needs the policy store's "Override Configuration" True
					ITcgMigrationProvider authority = new TcgMigrationProvider();
					Console.WriteLine("Override Configuration: " + TcgPolicyStore.PolicyTable["Override Configuration"]);
					if (args.Length > 1)
						authority.MigrationAuthorityUrl = args[1];
					Console.WriteLine("MigrationAuthorityUrl: " + authority.MigrationAuthorityUrl + ", MigrationAuthorityCN: " + authority.MigrationAuthorityCN);
					return true;
			}
			return false;
		}

		/// <summary>Fills and confirms the key transfer service's credentials dialog when it shows.</summary>
		static Timer AnswerCredentials()
		{
			Timer timer = new Timer();
			timer.Interval = 300;
			timer.Tick += delegate
			{
				foreach (Form form in new ArrayList(Application.OpenForms))
					if (form is CredDlg && form.Visible && Environment.GetEnvironmentVariable("KTM_USER") != null)
					{
						form.Controls["username"].Text = Environment.GetEnvironmentVariable("KTM_USER");
						form.Controls["password"].Text = Environment.GetEnvironmentVariable("KTM_PASSWORD");
						form.Controls["domain"].Text = Environment.GetEnvironmentVariable("KTM_DOMAIN") ?? "";
						Console.WriteLine("credentials dialog \"" + form.Text + "\": answered as " + form.Controls["username"].Text);
						((Button)form.AcceptButton).PerformClick();
					}
			};
			timer.Start();
			return timer;
		}
	}
}
