/*
 * Tests TcgPolicyStore.PolicyTable against a policy XML file written under CommonApplicationData.
 * The table is flattened into name=value pairs joined with semicolons and compared per row.
 * Dispose removes the policy folder so no row sees another's file.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgPolicyStoreTests : IDisposable
	{
		static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Vendor");

		public void Dispose()
		{
			if (Directory.Exists(Dir))
				Directory.Delete(Dir, true);
		}

		[Theory]
		[InlineData(null, "Override Configuration=False")]
		[InlineData("", "")]
		[InlineData("<Policy><Name>pcaURL</Name><Setting>http://127.0.0.1/</Setting></Policy><Policy><Name>A</Name><Setting>1</Setting></Policy><Policy><Name>A</Name><Setting>2</Setting></Policy>", "pcaURL=http://127.0.0.1/;A=1,2")]
		[InlineData("<Policy><Name>A</Name><Setting>1</Setting></Policy><Policy><Name>B</Name></Policy>", "")]
		public void ReadsThePolicyTable(string policies, string expected)
		{
			// A null row writes no file, and the table then holds the single default Override
			// Configuration=False.
			if (policies != null)
			{
				Directory.CreateDirectory(Dir);
				File.WriteAllText(Path.Combine(Dir, "VendorTcgPolicyStore.xml"), "<PolicyStore>" + policies + "</PolicyStore>");
			}
			// NameValueCollection joins the values of a repeated name with commas, which gives
			// A=1,2. A Policy without a Setting leaves the whole table empty, even the valid A
			// before it.
			NameValueCollection table = TcgPolicyStore.PolicyTable;
			string[] pairs = new string[table.Count];
			for (int i = 0; i < table.Count; i++)
				pairs[i] = table.GetKey(i) + "=" + table[i];
			Assert.Equal(expected, string.Join(";", pairs));
		}
	}
}
