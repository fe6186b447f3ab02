/*
 * Design-time support for BrowserTabControl: its tab pages are reported as associated components,
 * the grid is hidden, and left-button clicks that reach the designer are first offered to
 * whichever BrowserTabControl is the primary selection.
 */
using System.ComponentModel.Design;

using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Windows.Forms.Design;


namespace Wave.UserInterface2.Controls
{
	public class BrowserTabControlDesigner : ParentControlDesigner
	{
		private ISelectionService _selectionService = null;

		public override ICollection AssociatedComponents 
		{
			get 
			{
				if (Control is BrowserTabControl)
				{
					BrowserTabControl ctrl = (BrowserTabControl)Control;
					return ctrl.TabPages;
				}
				return base.AssociatedComponents;
			}
		}

		public ISelectionService SelectionService
		{
			get
			{
				if (_selectionService == null) 
					_selectionService = (ISelectionService)GetService(typeof(ISelectionService));
				return _selectionService;
			}
		}

		protected override bool DrawGrid
		{
			get
			{
				return false;
			}
		}

		protected override void WndProc(ref Message msg) 
		{
			if (msg.Msg == 0x0201) //WM_LBUTTONDOWN
			{
				BrowserTabControl ctrl = SelectionService.PrimarySelection as BrowserTabControl;
				if (ctrl != null)
				{
					// The click position is packed into LParam, with x in the low 16 bits and y in
					// the high 16. Casting each part to short keeps negative coordinates, so
					// 0xFFFF becomes -1.
					Point pos = new Point( (short)((int)msg.LParam & 0xFFFF), (short)(((int)msg.LParam >> 16) & 0xFFFF) );
					ctrl.ExternalMouseTest(msg.HWnd, pos);
				}
			}
			else if (msg.Msg == 0x0203) //WM_LBUTTONDBLCLK
			{
				BrowserTabControl ctrl = SelectionService.PrimarySelection as BrowserTabControl;
				if (ctrl != null)
				{
					Point pos = new Point( (short)((int)msg.LParam & 0xFFFF), (short)(((int)msg.LParam >> 16) & 0xFFFF) );
					// If the control claims the double-click, the message is swallowed and the
					// base designer never sees it.
					if (ctrl.WantDoubleClick( msg.HWnd, pos ))
						return;
				}
			}
			
			base.WndProc(ref msg);
			return;
		}

	}
}
