// Stand-in for the third-party UI library's CollectionWithEvents (Crownwood Magic), the base of
// BrowserTabPageCollection. Only the List of CollectionBase is used.
using System.Collections;

namespace Crownwood.Magic.Collections
{
	public class CollectionWithEvents : CollectionBase
	{
	}
}
