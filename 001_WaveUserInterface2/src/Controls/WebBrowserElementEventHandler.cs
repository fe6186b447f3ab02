/*
 * Declares a delegate that receives a sender and an MSHTML event object.
 */
using mshtml;

namespace Wave.UserInterface2.Controls
{
	public delegate void WebBrowserElementEventHandler(object sender, IHTMLEventObj e);

}
