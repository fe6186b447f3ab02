/*
 * Keeps BrowserTabPage objects in the inherited List and offers add, insert, remove, search and
 * index operations typed to that class.
 */
using System;
using Crownwood.Magic.Collections;
using Wave.UserInterface2.Controls;

namespace Wave.UserInterface2.Collections
{
	public class BrowserTabPageCollection : CollectionWithEvents
	{
		public BrowserTabPage Add(BrowserTabPage value) {
			List.Add(value);
			return value;
		}

		public void AddRange(BrowserTabPage[] values) {
			// Pages are added in array order, and a null array throws at once.
			foreach(BrowserTabPage page in values) 
				Add(page);
		}

		public void Remove(BrowserTabPage value) {
			List.Remove(value);
		}

		public void Insert(int index, BrowserTabPage value) {
			List.Insert(index, value);
		}

		public bool Contains(BrowserTabPage value) {
			return List.Contains(value);
		}

		public BrowserTabPage this[int index] {
			get { return List[index] as BrowserTabPage; }
		}

		public BrowserTabPage this[string title] {
			get {
				// Scans in list order and returns the first page whose Title equals the given
				// string exactly, or null when none matches.
				foreach(BrowserTabPage page in List) {
					if (page.Title == title)
						return page;
				}

				return null;
			}
		}


		public int IndexOf(BrowserTabPage value) 
		{
			return List.IndexOf(value);
		}
	}
}
