/*
 * Keeps Policy objects in insertion order and looks them up by value name with a case-sensitive
 * linear scan; the first match wins and a missing name yields null.
 */
using System;
using System.Collections;

namespace Wave.ESC.Policy
{
	public class PolicyCollection : CollectionBase
	{

		internal PolicyCollection() : base()
		{
			
		}

		public Policy this[String index]
		{
			get
			{
				return Find(index);
			}
		}

		public void Add(Policy p)
		{
			InnerList.Add(p);
		}

		public Policy Find(string key)
		{
			foreach(Policy p in InnerList)
			{
				if(p.Key == key)
				{
					return p;
				}
			}
			return null;
		}
	}
}
