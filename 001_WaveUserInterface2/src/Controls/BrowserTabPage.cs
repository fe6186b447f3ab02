/*
 * Abstract base for a page hosted in the browser tab control. It stores the page's display data
 * (title, url, hosted control, image list, image index and icon) and raises PropertyChanged with
 * the old value whenever one of these, or Selected, actually changes. Changing Selected also
 * records the previous state in SelectedBefore before notifying. Navigation and application events
 * are raised by subclasses through the protected On methods. StartFocus, SelectedBefore and Shown
 * are plain stores that raise no event.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;

using System.Drawing;
using System.Windows.Forms;

namespace Wave.UserInterface2.Controls
{
	[DefaultProperty("Title")]
	[DefaultEvent("PropertyChanged")]
	[ToolboxItem( false )]
	public abstract class BrowserTabPage : UserControl
	{	
		#region public enums
		public enum Property
		{
			Title,
			Control,
			ImageIndex,
			ImageList,
			Icon,
			Selected,
			Url,
			SelectedBefore
		}
		#endregion

		#region public delegates
		/// <summary>
		/// Handlers get the page, the property that changed and its value before the change; the
		/// new value is read from the page itself.
		/// </summary>
		public delegate void PropChangeHandler(BrowserTabPage page, Property prop, object oldValue);
		#endregion

		#region public events
		[Category("Property Changed")]
		public event PropChangeHandler PropertyChanged;
		[Category("Property Changed")]
		public event EventHandler NextPageSelecting;
		[Category("Property Changed")]
		public event EventHandler PrevPageSelecting;
		[Category("Property Changed")]
		public event EventHandler PageSkipping;
		[Category("Property Changed")]
		public event EventHandler AppCanceling;
		[Category("Property Changed")]
		public event EventHandler AppMinimizing;
		[Category("Property Changed")]
		public event EventHandler AppRestoring;
		#endregion

		#region protected members	
		/// <summary>
		/// Protected so subclasses can assign them directly, which bypasses the setters and raises
		/// no PropertyChanged.
		/// </summary>
		protected string				_title = null;
		protected Control				_control = null;
		protected int					_imageIndex = -1;
		protected ImageList				_imageList = null;
		protected Icon					_icon = null;
		protected bool					_selected = false;
		protected Control				_startFocus = null;
		protected System.Boolean		_shown = false;
		protected string				_name;
		protected string				_url;
		protected bool					_selectedBefore;
		#endregion

		#region constructor
		/// <summary>
		/// These defaults match the DefaultValue attributes on Title, Url, Control, ImageList,
		/// ImageIndex and Icon, so the designer treats a fresh page as unchanged.
		/// </summary>
		public BrowserTabPage() : base()
		{
			InternalConstruct( "Page", null, null, -1, null, "welcomepage" );
		}

		/// <summary>
		/// Resets every field except _shown and _name, which keep their current values.
		/// </summary>
		protected void InternalConstruct( string title, 
										  Control control,
										  ImageList imageList, 
										  int imageIndex, 
										  Icon icon,
										  string url)
		{
			_title = title;
			_control = control;
			_imageIndex = imageIndex;
			_imageList = imageList;
			_icon = icon;
			_url = url;
			_selected = false;
			_startFocus = null;
			_selectedBefore = false;
		}
		#endregion

		#region public properties
		[Localizable( true ), DefaultValue( "Page" )]
		public string Title
		{
			get { return _title; }
			set 
			{ 
				// Setters compare before assigning, so assigning the current value raises no
				// event; string inequality here compares contents.
				if (_title != value)
				{
					string o = _title;
					_title = value;
					OnPropertyChanged( Property.Title, o );
				}
			}
		}

		[Localizable( true ), DefaultValue( "welcomepage" )]
		public string Url
		{
			get { return _url;}
			set
			{
				if (_url != value)
				{
					string o = _url;
					_url = value;
					OnPropertyChanged( Property.Url, o );
				}
			}
		}

		[DefaultValue( null ) ]
		public Control Control
		{
			get { return _control; }
			set 
			{ 
				// Control, ImageList and Icon compare by reference, so an equal but distinct
				// object still counts as a change and raises the event.
				if (_control != value)
				{
					Control o = _control;
					_control = value; 
					OnPropertyChanged( Property.Control, o );
				}
			}
		}
 
		[DefaultValue( -1 )]
		public int ImageIndex
		{
			get { return _imageIndex; }
			set
			{
				if (_imageIndex != value)
				{
					int o = _imageIndex;
					_imageIndex = value;
					OnPropertyChanged( Property.ImageIndex, o );
				}
			}
		}

		[DefaultValue( null )]
		public ImageList ImageList
		{
			get { return _imageList; }
			set
			{
				if (_imageList != value)
				{
					ImageList o = _imageList;
					_imageList = value;
					OnPropertyChanged( Property.ImageList, o );
				}
			}
		}

		[DefaultValue( null )]
		public Icon Icon
		{
			get { return _icon; }
			set
			{
				if (_icon != value)
				{
					Icon o = _icon;
					_icon = value;
					OnPropertyChanged( Property.Icon, o );
				}
			}
		}

		[DefaultValue( false )]
		public bool Selected
		{
			get { return _selected; }
			set
			{
				if (_selected != value)
				{
					bool o = _selected;
					// Runs only when the value really changes, so afterwards SelectedBefore is the
					// opposite of Selected. For example, going from false to true leaves
					// SelectedBefore false, until something sets it directly.
					_selectedBefore = _selected; //save old state
					_selected = value;
					OnPropertyChanged( Property.Selected, o );
				}
			}
		}

		[ DefaultValue( null ) ]
		public Control StartFocus
		{
			get { return _startFocus; }
			set { _startFocus = value; }
		}

		[DefaultValue( false )]
		public bool SelectedBefore
		{
			get { return _selectedBefore; }
			set { _selectedBefore = value; }
		}
		#endregion

		#region public methods
		/// <summary>
		/// Public and virtual, so code outside the page can raise the event too. An override that
		/// skips the base call stops PropertyChanged from reaching subscribers.
		/// </summary>
		public virtual void OnPropertyChanged(Property prop, object oldValue)
		{
			if (PropertyChanged != null) 
				PropertyChanged( this, prop, oldValue );
		}
		#endregion

		#region protected/internal methods
		/// <summary>
		/// Internal, so only code in the same assembly can set it; this class only stores the flag.
		/// </summary>
		internal bool Shown
		{
			get { return _shown; }
			set { _shown = value; }
		}

		/// <summary>
		/// Each raiser checks for subscribers first, because invoking a null event delegate would
		/// throw.
		/// </summary>
		protected virtual void OnPageSkipping(EventArgs e)
		{
			if (PageSkipping != null)
				PageSkipping(this, e);
		}

		protected virtual void OnNextPageSelecting(EventArgs e)
		{
			if (NextPageSelecting != null)
				NextPageSelecting(this, e);
		}

		protected virtual void OnPrevPageSelecting(EventArgs e)
		{
			if (PrevPageSelecting != null)
				PrevPageSelecting(this, e);
		}

		protected virtual void OnAppCanceling(EventArgs e)
		{
			if (AppCanceling != null)
				AppCanceling(this, e);
		}

		protected virtual void OnAppMinimizing(EventArgs e)
		{
			if (AppMinimizing != null)
				AppMinimizing(this, e);
		}

		protected virtual void OnAppRestoring(EventArgs e)
		{
			if (AppRestoring != null)
				AppRestoring(this, e);
		}
		#endregion
	}
}
