using System ;

namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// Dotted version number that can be compared part by part.
	/// </summary>
	public class Version
	{
		/// <summary>
		/// Holds the raw text; it is only split and parsed when compared, so a malformed string is
		/// accepted here and fails later.
		/// </summary>
		private string _version_string;

		#region Constructors
		public Version(string s)
		{
			_version_string = s ;
		}

		#endregion

		#region Properties
		private string Value
		{
			get
			{
				return _version_string ;
			}
		}
		#endregion

		#region Overrides
		/// <summary>
		/// Worked example: "1.2" &gt; "1.1.9" is true because 2 &gt; 1 decides at the second part;
		/// "1.0" &gt; "1" is false since the missing part counts as 0 and all parts tie.
		/// </summary>
		public static bool operator >(Version v1, Version v2)
		{
			string version1 = v1.Value ;
			string version2 = v2.Value ;

			string[] v1parts, v2parts ;
			v1parts = version1.Split(new char[]{'.'}) ;
			v2parts = version2.Split(new char[]{'.'}) ;
			
			// Compare the parts. Handle unequal string length by making the shorter
			// string to have 0s in all the missing parts with respect to the longer
			// string.
			
			int count = (v1parts.Length >= v2parts.Length) ? v1parts.Length : v2parts.Length ;
			uint n1, n2 ;
			for(int i=0; i<count; i++)
			{
				if(i <= v1parts.GetUpperBound(0))
				{
					// Each part must parse as an unsigned 32-bit number; an empty part such as in
					// "1..2" makes Convert throw a FormatException.
					n1 = System.Convert.ToUInt32(v1parts[i]) ;
				}
				else
				{
					// v1parts is smaller and ran out of parts to compare.
					n1 = 0 ;
				}
				if(i <= v2parts.GetUpperBound(0))
				{
					n2 = System.Convert.ToUInt32(v2parts[i]) ;
				}
				else
				{
					// v2parts is smaller and ran out of parts to compare.
					n2 = 0 ;
				}
				if(n1 > n2)
				{
					return true ;
				}
				else if(n1 < n2)
				{
					return false ;
				}
			}
			
			// All the parts of v1 and v2 are equal, return false.
			return false ;
		}
		/// <summary>
		/// Mirror of operator &gt;, with the comparisons swapped; equal versions give false for
		/// both, so neither operator means "or equal".
		/// </summary>
		public static bool operator <(Version v1, Version v2)
		{
			string version1 = v1.Value ;
			string version2 = v2.Value ;

			string[] v1parts, v2parts ;
			v1parts = version1.Split(new char[]{'.'}) ;
			v2parts = version2.Split(new char[]{'.'}) ;
			
			// Compare the parts. Handle unequal string length by making the shorter
			// string to have 0s in all the missing parts with respect to the longer
			// string.
			
			int count = (v1parts.Length >= v2parts.Length) ? v1parts.Length : v2parts.Length ;
			uint n1, n2 ;
			for(int i=0; i<count; i++)
			{
				if(i <= v1parts.GetUpperBound(0))
				{
					n1 = System.Convert.ToUInt32(v1parts[i]) ;
				}
				else
				{
					// v1parts is smaller and ran out of parts to compare.
					n1 = 0 ;
				}
				if(i <= v2parts.GetUpperBound(0))
				{
					n2 = System.Convert.ToUInt32(v2parts[i]) ;
				}
				else
				{
					// v2parts is smaller and ran out of parts to compare.
					n2 = 0 ;
				}
				if(n1 < n2)
				{
					return true ;
				}
				else if(n1 > n2)
				{
					return false ;
				}
			}
			
			// All the parts of v1 and v2 are equal, return false.
			return false ;
		}
		#endregion
	}
	
}
