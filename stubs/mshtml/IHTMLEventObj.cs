// Stand-in for the MSHTML event object interface, the parameter type of
// WebBrowserElementEventHandler; no member of it is used.
namespace mshtml
{
	public interface IHTMLEventObj
	{
	}
}
