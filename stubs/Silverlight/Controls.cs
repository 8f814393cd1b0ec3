// A stand-in for the Silverlight runtime, the host: only what the library, its template, the example
// and the tests call, from System.Windows.Controls and System.Windows.Controls.Primitives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows.Controls
{
	public class Control : FrameworkElement
	{
		internal readonly Dictionary<string, FrameworkElement> Parts = new Dictionary<string, FrameworkElement>();
		internal readonly Dictionary<string, List<Tuple<string, string, string>>> States = new Dictionary<string, List<Tuple<string, string, string>>>();
		private FrameworkElement templateRoot;

		protected object DefaultStyleKey { get; set; }

		internal override IList<UIElement> VisualChildren
		{
			get { return One(templateRoot); }
		}

		/// <summary>
		/// Here Focus always takes focus and returns true, with no check of IsTabStop, visibility
		/// or the tree, unlike Silverlight, where Focus returns false when the control cannot
		/// receive focus.
		/// </summary>
		public bool Focus()
		{
			var old = FocusManager.Focused;
			if (old == this) return true;
			FocusManager.Focused = this;
			if (old != null) old.RaiseFocus(false);
			RaiseFocus(true);
			return true;
		}

		// Builds the template of the default style for DefaultStyleKey, from themes/generic.xaml embedded
		// in that type's assembly, then calls OnApplyTemplate.
		public bool ApplyTemplate()
		{
			var key = DefaultStyleKey as Type;
			if (templateRoot != null || key == null) return false;
			XDocument generic;
			using (var stream = key.Assembly.GetManifestResourceStream("themes/generic.xaml"))
			{
				generic = XDocument.Load(stream);
			}
			var style = generic.Root.Elements().FirstOrDefault(s => ((string)s.Attribute("TargetType")).Split(':').Last() == key.Name);
			if (style == null) return false;
			templateRoot = Build(style.Descendants().First(e => e.Name.LocalName == "ControlTemplate").Elements().First());
			templateRoot.ParentNode = this;
			OnApplyTemplate();
			return true;
		}

		public virtual void OnApplyTemplate()
		{
		}

		protected DependencyObject GetTemplateChild(string childName)
		{
			FrameworkElement part;
			return Parts.TryGetValue(childName, out part) ? part : null;
		}

		private FrameworkElement Build(XElement xaml)
		{
			var element = (FrameworkElement)Activator.CreateInstance(typeof(Control).Assembly.GetTypes().Single(t => t.Name == xaml.Name.LocalName));
			foreach (var attribute in xaml.Attributes().Where(a => !a.IsNamespaceDeclaration))
			{
				var value = attribute.Value;
				SetProperty(element, attribute.Name.LocalName, value.StartsWith("{TemplateBinding ") ? GetValue(DependencyProperty.Find(GetType(), value.Substring(17).TrimEnd('}'))) : value);
			}
			if (element.Name != null) Parts[element.Name] = element;
			foreach (var child in xaml.Elements())
			{
				if (child.Name.LocalName == "VisualStateManager.VisualStateGroups")
				{
					foreach (var state in child.Descendants().Where(e => e.Name.LocalName == "VisualState"))
					{
						States[state.Attributes().First(a => a.Name.LocalName == "Name").Value] = state.Descendants()
							.Where(e => e.Name.LocalName == "ObjectAnimationUsingKeyFrames")
							.Select(a => Tuple.Create((string)a.Attribute("Storyboard.TargetName"), (string)a.Attribute("Storyboard.TargetProperty"), (string)a.Elements().Last().Attribute("Value")))
							.ToList();
					}
				}
				else if (element is Panel)
				{
					((Panel)element).Children.Add(Build(child));
				}
				else if (element is Popup)
				{
					((Popup)element).Child = Build(child);
				}
				else
				{
					((ContentPresenter)element).Content = Build(child);
				}
			}
			return element;
		}
	}

	public class ContentControl : Control
	{
		public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), null);

		public object Content
		{
			get { return GetValue(ContentProperty); }
			set { SetValue(ContentProperty, value); }
		}
	}

	public class ContentPresenter : FrameworkElement
	{
		private object content;

		public object Content
		{
			get { return content; }
			set
			{
				Adopt(content as UIElement, value as UIElement);
				content = value;
			}
		}

		public DataTemplate ContentTemplate { get; set; }

		internal override IList<UIElement> VisualChildren
		{
			get { return One(content as UIElement); }
		}
	}

	public class Panel : FrameworkElement
	{
		public Panel()
		{
			Children = new UIElementCollection(this);
		}

		public UIElementCollection Children { get; private set; }

		public Brush Background { get; set; }

		internal override IList<UIElement> VisualChildren
		{
			get { return Children; }
		}
	}

	public class UIElementCollection : Collection<UIElement>
	{
		private readonly FrameworkElement owner;

		internal UIElementCollection(FrameworkElement owner)
		{
			this.owner = owner;
		}

		protected override void InsertItem(int index, UIElement item)
		{
			owner.Adopt(null, item);
			base.InsertItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			owner.Adopt(this[index], null);
			base.RemoveItem(index);
		}
	}

	public class Canvas : Panel
	{
	}

	public class Grid : Panel
	{
	}

	public class DataGrid : Control
	{
		public DataGrid()
		{
			IsValid = true;
		}

		public IEnumerable ItemsSource { get; set; }

		public bool IsValid { get; private set; }

		/// <summary>
		/// Always returns true without putting any cell into edit mode, unlike the Silverlight
		/// DataGrid, which starts an edit of the current cell.
		/// </summary>
		public bool BeginEdit()
		{
			return true;
		}

		// Commits the rows: the grid is valid when no IDataErrorInfo item among them has an Error.
		public bool CommitEdit()
		{
			IsValid = ItemsSource == null || ItemsSource.OfType<IDataErrorInfo>().All(item => string.IsNullOrEmpty(item.Error));
			return IsValid;
		}
	}
}

namespace System.Windows.Controls.Primitives
{
	public class Popup : FrameworkElement
	{
		private UIElement child;

		/// <summary>
		/// A plain property here: setting it shows nothing and raises no Opened or Closed event,
		/// unlike Silverlight's Popup, where IsOpen is a dependency property that raises those
		/// events.
		/// </summary>
		public bool IsOpen { get; set; }

		public UIElement Child
		{
			get { return child; }
			set
			{
				Adopt(child, value);
				child = value;
			}
		}

		internal override IList<UIElement> VisualChildren
		{
			get { return One(child); }
		}
	}
}
