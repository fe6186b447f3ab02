using System;
using System.Runtime.InteropServices;

namespace Example
{
	/// <summary>
	/// Does the host program's part: creates the parts' COM classes and calls them, one command
	/// per job, and prints what comes back. Usage: mono Example.exe command [arguments]
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("usage: Example.exe command [arguments]; the commands are listed in README.md");
				return 2;
			}
			try
			{
				if (UserInterfaceCommands.Run(args) || PolicyCommands.Run(args) || PasswordVaultCommands.Run(args) || DataEncryptionCommands.Run(args)
					|| TpmCommands.Run(args) || KeyCommands.Run(args) || IdentityCommands.Run(args) || MigrationCommands.Run(args))
					return 0;
				Console.WriteLine("unknown command: " + args[0]);
				return 2;
			}
			catch (COMException e)
			{
				// What a COM server's failure looks like to the host: its HRESULT and message.
				Console.WriteLine("failed: " + e.ErrorCode + " " + e.Message);
				return 1;
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e);
				return 1;
			}
		}
	}
}
