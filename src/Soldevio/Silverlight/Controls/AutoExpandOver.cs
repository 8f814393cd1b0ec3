/*
 * A header control whose popup opens on hover, focus or click, and closes on hover-out, on a click
 * outside it, or when a child named ContentArea1 gets focus. Hover changes restart a one-shot
 * threading timer. Its callback runs off the UI thread, so it reads plain flag fields and sends
 * OpenPopup or ClosePopup to the dispatcher. OnApplyTemplate must run before any open, because
 * OpenPopup reads PopupElement without a null check. In modal mode the popup's child is moved into
 * a wrapper canvas, behind which sits a transparent overlay the size of the application. Closing
 * can first require that every DataGrid under the popup child commits valid edits.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Colors=System.Windows.Media.Colors;

namespace Soldevio.Silverlight.Controls
{
	[TemplatePart(Name = "RootElement1", Type = typeof(Panel))]
	[TemplatePart(Name = "HeaderElement1", Type = typeof(FrameworkElement))]
	[TemplatePart(Name = "ContentElement1", Type = typeof(FrameworkElement))]
	[TemplatePart(Name = "PopupElement1", Type = typeof(Popup))]
	[TemplateVisualState(Name = "Expanded", GroupName = "CommonStates")]
	[TemplateVisualState(Name = "Collapsed", GroupName = "CommonStates")]
	public class AutoExpandOver : ContentControl
	{
		public AutoExpandOver()
		{
			this.DefaultStyleKey = typeof(AutoExpandOver);
			// Created disabled, with Infinite as both due time and period. Only the hover handlers
			// start it.
			_popTimer = new Timer(this.PopupTimer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
			// The template parts get these same handlers through AttachEvents, so a bubbling
			// GotFocus can reach root_GotFocus once per part and again for the control.
			this.GotFocus += this.root_GotFocus;
			this.LostFocus += this.root_LostFocus;
			this.MouseLeftButtonDown += this.AutoExpandOver_MouseLeftButtonDown;
		}

		/// <summary>
		/// These fields start true, matching the metadata defaults of OpenOnFocus, OpenOnHover and
		/// CloseOnHover. PopupTimer_Elapsed reads them on the timer thread.
		/// </summary>
		private bool _firstFocus = true;
		private bool _openOnFocus = true;
		private bool _openOnHover = true;
		private bool _closeOnHover = true;
		private bool _holdOpenWhenFocused = true;
		public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(Object), typeof(AutoExpandOver), null);
		public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(AutoExpandOver), null);
		/// <summary>
		/// Registered with null metadata, so OpenDelay, CloseDelay and PopupEnabled default to 0, 0
		/// and false. Until PopupEnabled is set, OpenPopup and ClosePopup do nothing. A delay of 0
		/// makes the timer fire at once.
		/// </summary>
		public static readonly DependencyProperty OpenDelayProperty = DependencyProperty.Register("OpenDelay", typeof(int), typeof(AutoExpandOver), null);
		public static readonly DependencyProperty ValidateChildGridProperty = DependencyProperty.Register("ValidateChildGrid", typeof(bool), typeof(AutoExpandOver), null);
		public static readonly DependencyProperty MakeModalProperty = DependencyProperty.Register("MakeModal", typeof(bool), typeof(AutoExpandOver), null);
		public static readonly DependencyProperty PopupEnabledProperty = DependencyProperty.Register("PopupEnabled", typeof(bool), typeof(AutoExpandOver), null);
		public static readonly DependencyProperty CloseDelayProperty = DependencyProperty.Register("CloseDelay", typeof(int), typeof(AutoExpandOver), null);
		public static readonly DependencyProperty OpenOnClickProperty = DependencyProperty.Register("OpenOnClick", typeof(bool), typeof(AutoExpandOver), null);
		public static readonly DependencyProperty CloseOnClickProperty = DependencyProperty.Register("CloseOnClick", typeof(bool), typeof(AutoExpandOver), null);
		/// <summary>
		/// The callback copies each new value into its field. AttachEvents reads the fields only
		/// when the template is applied, so later changes don't rewire the parts.
		/// </summary>
		public static readonly DependencyProperty OpenOnFocusProperty = DependencyProperty.Register("OpenOnFocus", typeof(bool), typeof(AutoExpandOver), new PropertyMetadata(true, (d, e) => ((AutoExpandOver)d)._openOnFocus = (bool)e.NewValue));
		public static readonly DependencyProperty OpenOnHoverProperty = DependencyProperty.Register("OpenOnHover", typeof(bool), typeof(AutoExpandOver), new PropertyMetadata(true, (d, e) => ((AutoExpandOver)d)._openOnHover = (bool)e.NewValue));
		public static readonly DependencyProperty CloseOnHoverProperty = DependencyProperty.Register("CloseOnHover", typeof(bool), typeof(AutoExpandOver), new PropertyMetadata(true, (d, e) => ((AutoExpandOver)d)._closeOnHover = (bool)e.NewValue));
		public static readonly DependencyProperty HoldOpenWhenFocusedProperty = DependencyProperty.Register("HoldOpenWhenFocused", typeof(bool), typeof(AutoExpandOver), null);
		/// <summary>
		/// These must match the TemplatePart and TemplateVisualState names declared on the class.
		/// </summary>
		private const string RootElementPart = "RootElement1";
		private const string HeaderElementPart = "HeaderElement1";
		private const string ContentElementPart = "ContentElement1";
		private const string PopupElementPart = "PopupElement1";
		private const string CommonStateGroup = "CommonStates";
		private const string CollapsedState = "Collapsed";
		private const string ExpandedState = "Expanded";

		private bool _hasFocus;
		private bool _isMouseOver;
		private Timer _popTimer;
		private Panel _rootElement;
		private FrameworkElement _headerElement;
		private FrameworkElement _contentElement;
		private Popup _popupElement;
		private bool _makeModal;

		/// <summary>
		/// A non-null PopupChildCanvas marks the modal wrapper as installed. PopupChild holds the
		/// popup's own content while it is wrapped.
		/// </summary>
		private Canvas OutsidePopupCanvas { get; set; }

		private Canvas PopupChildCanvas { get; set; }

		private FrameworkElement PopupChild { get; set; }

		private Panel RootElement
		{
			get
			{
				return _rootElement;
			}
			set
			{
				_rootElement = value;
			}
		}

		private FrameworkElement HeaderElement
		{
			get
			{
				return _headerElement;
			}
			set
			{
				// Detaching from the old part first keeps a reapplied template from leaving
				// handlers on discarded elements.
				if (_headerElement != null)
				{
					DetachEvents(_headerElement);
				}
				_headerElement = value;
				if (_headerElement != null)
				{
					AttachEvents(_headerElement);
				}
			}
		}

		private FrameworkElement ContentElement
		{
			get
			{
				return _contentElement;
			}
			set
			{
				if (_contentElement != null)
				{
					DetachEvents(_contentElement);
				}
				_contentElement = value;
				if (_contentElement != null)
				{
					AttachEvents(_contentElement);
				}
			}
		}

		private Popup PopupElement
		{
			get
			{
				return _popupElement;
			}
			set
			{
				_popupElement = value;
			}
		}

		private bool HasFocus
		{
			get
			{
				return _hasFocus;
			}
			set
			{
				// Only a false-to-true change opens the popup, without validation and only if
				// OpenOnFocus is set. FirstFocus then goes false, and it goes true on any false
				// assignment.
				if (_hasFocus != value)
				{
					_hasFocus = value;
					if (_hasFocus)
					{
						if (_openOnFocus)
						{
							OpenPopup(false);
						}
						FirstFocus = !_hasFocus;
					}
				}
				_hasFocus = value;
				if (!_hasFocus)
				{
					FirstFocus = true;
				}
			}
		}

		private bool FirstFocus
		{
			get
			{
				return _firstFocus;
			}
			set
			{
				_firstFocus = value;
			}
		}

		private bool IsMouseOver
		{
			get
			{
				// Reports false whenever OpenOnHover is off, even with the pointer over the
				// control, so the timer callback and ClosePopup treat the pointer as outside.
				return _openOnHover && _isMouseOver;
			}
			set
			{
				_isMouseOver = value;
			}
		}

		public Object Header
		{
			get
			{
				return this.GetValue(HeaderProperty);
			}
			set
			{
				this.SetValue(HeaderProperty, value);
			}
		}

		public DataTemplate HeaderTemplate
		{
			get
			{
				return (DataTemplate)this.GetValue(HeaderTemplateProperty);
			}
			set
			{
				this.SetValue(HeaderTemplateProperty, value);
			}
		}

		public int OpenDelay
		{
			get
			{
				return (int)this.GetValue(OpenDelayProperty);
			}
			set
			{
				this.SetValue(OpenDelayProperty, value);
			}
		}

		public bool ValidateChildGrid
		{
			get
			{
				return (bool)this.GetValue(ValidateChildGridProperty);
			}
			set
			{
				this.SetValue(ValidateChildGridProperty, value);
			}
		}

		public bool MakeModal
		{
			get
			{
				return (bool)this.GetValue(MakeModalProperty);
			}
			set
			{
				this.SetValue(MakeModalProperty, value);
				// Unlike OpenOnHover, OpenOnFocus and CloseOnHover, this field copy only follows this setter.
				_makeModal = value;
			}
		}

		public bool PopupEnabled
		{
			get
			{
				return (bool)this.GetValue(PopupEnabledProperty);
			}
			set
			{
				this.SetValue(PopupEnabledProperty, value);
			}
		}

		public int CloseDelay
		{
			get
			{
				return (int)this.GetValue(CloseDelayProperty);
			}
			set
			{
				this.SetValue(CloseDelayProperty, value);
			}
		}

		public bool OpenOnClick
		{
			get
			{
				return (bool)this.GetValue(OpenOnClickProperty);
			}
			set
			{
				this.SetValue(OpenOnClickProperty, value);
			}
		}

		public bool CloseOnClick
		{
			get
			{
				return (bool)this.GetValue(CloseOnClickProperty);
			}
			set
			{
				this.SetValue(CloseOnClickProperty, value);
			}
		}

		public bool OpenOnFocus
		{
			get
			{
				return (bool)this.GetValue(OpenOnFocusProperty);
			}
			set
			{
				this.SetValue(OpenOnFocusProperty, value);
			}
		}

		public bool OpenOnHover
		{
			get
			{
				return (bool)this.GetValue(OpenOnHoverProperty);
			}
			set
			{
				this.SetValue(OpenOnHoverProperty, value);
			}
		}

		public bool CloseOnHover
		{
			get
			{
				return (bool)this.GetValue(CloseOnHoverProperty);
			}
			set
			{
				this.SetValue(CloseOnHoverProperty, value);
			}
		}

		public bool HoldOpenWhenFocused
		{
			get
			{
				return (bool)this.GetValue(HoldOpenWhenFocusedProperty);
			}
			set
			{
				this.SetValue(HoldOpenWhenFocusedProperty, value);
				_holdOpenWhenFocused = value;
			}
		}

		public event EventHandler PopupClosing;

		public event EventHandler PopupClosed;

		public event EventHandler PopupOpening;

		public event EventHandler PopupOpened;

		/// <summary>
		/// Raised on the calling thread. Timer-driven opens and closes go through the dispatcher,
		/// so these fire on the UI thread.
		/// </summary>
		private void OnPopupClosing()
		{
			if (PopupClosing != null)
			{
				PopupClosing(this, new EventArgs());
			}
		}

		private void OnPopupClosed()
		{
			if (PopupClosed != null)
			{
				PopupClosed(this, new EventArgs());
			}
		}

		private void OnPopupOpening()
		{
			if (PopupOpening != null)
			{
				PopupOpening(this, new EventArgs());
			}
		}

		private void OnPopupOpened()
		{
			if (PopupOpened != null)
			{
				PopupOpened(this, new EventArgs());
			}
		}

		private void DetachEvents(FrameworkElement element)
		{
			// Removes every handler that AttachEvents may have added, whatever OpenOnHover and
			// OpenOnFocus say now.
			element.MouseEnter -= root_MouseEnter;
			element.MouseLeave -= root_MouseLeave;
			element.GotFocus -= root_GotFocus;
			element.LostFocus -= root_LostFocus;
		}

		private void AttachEvents(FrameworkElement element)
		{
			// Subscriptions depend on the flags at call time, while DetachEvents removes all four
			// regardless.
			if (_openOnHover)
			{
				element.MouseEnter += root_MouseEnter;
				element.MouseLeave += root_MouseLeave;
			}
			if (_openOnFocus)
			{
				element.GotFocus += root_GotFocus;
				element.LostFocus += root_LostFocus;
			}
		}

		private void AutoExpandOver_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Calls without validation, so the popup opens without hover or focus, subject only to
			// PopupEnabled.
			if (this.OpenOnClick)
			{
				this.OpenPopup(false);
			}
		}

		/// <summary>
		/// A depth-first walk of the visual tree. BeginEdit then CommitEdit makes each DataGrid
		/// validate its pending edit. The walk does not stop at the first invalid grid, so every
		/// grid is committed, and it recurses into the grids too. Returns true at once when
		/// ValidateChildGrid is false.
		/// </summary>
		protected bool ChildIsValid(DependencyObject myVisual)
		{
			bool isValid = true;
			if (this.ValidateChildGrid)
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(myVisual, i);
					DataGrid childDataGrid = child as DataGrid;
					if (childDataGrid != null)
					{
						childDataGrid.BeginEdit();
						childDataGrid.CommitEdit();
						if (!childDataGrid.IsValid)
						{
							isValid = false;
						}
					}
					if (!this.ChildIsValid(child))
					{
						isValid = false;
					}
				}
			}
			return isValid;
		}

		private void OutsidePopupCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Both checks run before a non-validating close, so hover state doesn't matter here.
			if (this.CloseOnClick)
			{
				if (this.ChildIsValid(this.PopupChild))
				{
					this.ClosePopup(false);
				}
			}
		}

		private void ContentElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Marks presses inside the popup content as handled, so handlers above it that respect
			// Handled ignore them.
			e.Handled = true;
		}

		private void root_MouseEnter(object sender, MouseEventArgs e)
		{
			this.IsMouseOver = true;
			// Restarting with OpenDelay also cancels a pending close from an earlier leave.
			if (_openOnHover)
			{
				// One-shot timer: a period of Timeout.Infinite disables repeats, so each enter or
				// leave restarts the countdown from scratch.
				_popTimer.Change(OpenDelay, Timeout.Infinite);
			}
		}

		private void root_MouseLeave(object sender, MouseEventArgs e)
		{
			this.IsMouseOver = false;
			// When CanCloseOnLeave is false, an open countdown left running still fires later. The
			// callback then calls ClosePopup(true), which checks CanCloseOnLeave again and leaves
			// the popup open.
			if (CanCloseOnLeave())
			{
				_popTimer.Change(CloseDelay, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Closing on leave needs CloseOnHover; when HoldOpenWhenFocused is set it additionally
		/// requires that the control does not have focus.
		/// </summary>
		private bool CanCloseOnLeave()
		{
			if (_closeOnHover)
			{
				// Example: with CloseOnHover, focus and HoldOpenWhenFocused all true, this returns
				// false and the popup stays open.
				if (!HasFocus || !HoldOpenWhenFocused)
				{
					return true;
				}
			}
			return false;
		}

		private void root_GotFocus(object sender, RoutedEventArgs e)
		{
			this.HasFocus = true;
			// A focused ContentControl named "ContentArea1" inside this control closes the popup,
			// provided child grids validate. GotFocus bubbles through the parts to the control, so
			// only the control's own handler closes it, once.
			if (sender == this && e.OriginalSource is ContentControl && !(e.OriginalSource is AutoExpandOver))
			{
				ContentControl content = e.OriginalSource as ContentControl;
				if (content.Name == "ContentArea1")
				{
					if (this.ChildIsValid(this.PopupChild))
					{
						this.ClosePopup(false);
					}
				}
			}
		}

		private void root_LostFocus(object sender, RoutedEventArgs e)
		{
			// Focus still counts as held when the newly focused element's Parent chain reaches
			// RootElement.
			object focusedElement = FocusManager.GetFocusedElement();
			if (!this.IsRelated(focusedElement, this.RootElement))
			{
				this.HasFocus = false;
			}
		}

		private void PopupTimer_Elapsed(object state)
		{
			// Close takes precedence: the return keeps an open from being queued in the same tick.
			// Both calls validate, so they recheck hover and focus on the UI thread.
			if (this.RootElement != null)
			{
				if (_closeOnHover && !this.IsMouseOver)
				{
					this.RootElement.Dispatcher.BeginInvoke(() => { ClosePopup(true); });
					return;
				}
				if (_openOnHover && this.IsMouseOver)
				{
					this.RootElement.Dispatcher.BeginInvoke(() => { OpenPopup(true); });
				}
			}
		}

		private bool IsRelated(object child, object parent)
		{
			// Compares by reference along the logical Parent chain. If RootElement is null, any
			// chain that ends in null matches, so HasFocus is never cleared.
			return child == parent || (child is FrameworkElement && this.IsRelated((child as FrameworkElement).Parent, parent));
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// The as casts leave a field null when a part is missing or has the wrong type. The
			// HeaderElement and ContentElement setters wire the hover and focus handlers.
			this.RootElement = base.GetTemplateChild(AutoExpandOver.RootElementPart) as Panel;
			this.HeaderElement = base.GetTemplateChild(AutoExpandOver.HeaderElementPart) as FrameworkElement;
			this.ContentElement = base.GetTemplateChild(AutoExpandOver.ContentElementPart) as FrameworkElement;
			this.PopupElement = base.GetTemplateChild(AutoExpandOver.PopupElementPart) as Popup;
		}

		public bool ClosePopup(bool validate)
		{
			bool closed = false;
			if (this.PopupEnabled)
			{
				// With validate false the close is forced. With validate true it needs
				// CanCloseOnLeave and no pointer over the control. The popup is hidden through the
				// Collapsed state, and IsOpen is left untouched.
				if ((CanCloseOnLeave() && !IsMouseOver) || !validate)
				{
					this.OnPopupClosing();
					VisualStateManager.GoToState(this, AutoExpandOver.CollapsedState, true);
					if (this.PopupChildCanvas != null)
					{
						// Reverses the modal setup. The child leaves the wrapper canvas before it
						// becomes Popup.Child again, since an element can have only one parent.
						this.PopupChildCanvas.Children.Remove(this.OutsidePopupCanvas);
						this.PopupChildCanvas.Children.Remove(this.PopupChild);
						this.PopupElement.Child = this.PopupChild;
						this.OutsidePopupCanvas.MouseLeftButtonDown -= this.OutsidePopupCanvas_MouseLeftButtonDown;
						this.PopupChild.MouseLeftButtonDown -= this.ContentElement_MouseLeftButtonDown;
						this.OutsidePopupCanvas = null;
						this.PopupChildCanvas = null;
					}
					this.OnPopupClosed();
					closed = true;
				}
			}
			// Says whether the popup was closed.
			return closed;
		}

		public void OpenPopup(bool validate)
		{
			// Reads PopupElement without a null check, so a template with PopupElement1 must be
			// applied. An already open popup is skipped.
			if (this.PopupEnabled && !this.PopupElement.IsOpen)
			{
				// Timer-driven opens pass validate true, so they need focus or hover still in
				// place when they run.
				if (this.HasFocus || this.IsMouseOver || !validate)
				{
					this.PopupChild = this.PopupElement.Child as FrameworkElement;
					this.OnPopupOpening();
					VisualStateManager.GoToState(this, AutoExpandOver.ExpandedState, true);
					if (this.MakeModal && this.PopupChildCanvas == null)
					{
						MatrixTransform currentTransform = null;
						try
						{
							// Maps RootElement to the application root. A failure, such as the
							// element not being in the tree, is swallowed and leaves null.
							currentTransform = this.RootElement.TransformToVisual(null) as MatrixTransform;
						}
						catch
						{
						}
						if (currentTransform == null)
						{
							// The popup is open without the modal overlay.
							this.OnPopupOpened();
							return;
						}
						this.PopupChildCanvas = new Canvas();
						this.PopupElement.Child = this.PopupChildCanvas;
						this.OutsidePopupCanvas = new Canvas();
						// The popup draws relative to RootElement, so the overlay gets the inverse
						// transform. Example: a root translated to (100,50) gets an overlay offset
						// of (-100,-50), putting its corner at the application's origin.
						this.OutsidePopupCanvas.Width = Application.Current.Host.Content.ActualWidth;
						this.OutsidePopupCanvas.Height = Application.Current.Host.Content.ActualHeight;
						Matrix invertedMatrix;
						currentTransform.Matrix.Invert(out invertedMatrix);
						currentTransform.Matrix = invertedMatrix;
						this.OutsidePopupCanvas.RenderTransform = currentTransform;
						// A transparent brush, unlike a null background, lets the overlay receive
						// mouse input.
						this.OutsidePopupCanvas.Background = new SolidColorBrush(Colors.Transparent);
						this.OutsidePopupCanvas.MouseLeftButtonDown += this.OutsidePopupCanvas_MouseLeftButtonDown;
						// Wired crosswise: entering the overlay means the pointer left the popup
						// content, so it counts as a leave and starts the close countdown.
						this.OutsidePopupCanvas.MouseEnter += this.root_MouseLeave;
						this.OutsidePopupCanvas.MouseLeave += this.root_MouseEnter;
						this.PopupChildCanvas.Children.Add(this.OutsidePopupCanvas);
						this.PopupChildCanvas.Children.Add(this.PopupChild);
						try
						{
							this.PopupChild.MouseLeftButtonDown += this.ContentElement_MouseLeftButtonDown;
						}
						catch
						{
						}
					}
					this.OnPopupOpened();
				}
			}
		}
	}
}
