// A stand-in for the Silverlight runtime, the host: only what the library, its template, the example
// and the tests call, from System.Windows, System.Windows.Threading and System.Windows.Input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
	public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

	public class DependencyPropertyChangedEventArgs : EventArgs
	{
		public object NewValue { get; internal set; }
	}

	public class PropertyMetadata
	{
		internal readonly object DefaultValue;
		internal readonly PropertyChangedCallback Changed;

		public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
		{
			DefaultValue = defaultValue;
			Changed = propertyChangedCallback;
		}
	}

	public class DependencyProperty
	{
		private static readonly ConcurrentBag<DependencyProperty> registered = new ConcurrentBag<DependencyProperty>();

		internal string Name { get; private set; }

		internal Type OwnerType { get; private set; }

		internal object DefaultValue { get; private set; }

		internal PropertyMetadata Metadata { get; private set; }

		public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
		{
			var property = new DependencyProperty { Name = name, OwnerType = ownerType, Metadata = typeMetadata };
			property.DefaultValue = typeMetadata != null ? typeMetadata.DefaultValue : propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
			registered.Add(property);
			return property;
		}

		internal static DependencyProperty Find(Type type, string name)
		{
			return registered.First(p => p.Name == name && p.OwnerType.IsAssignableFrom(type));
		}
	}

	public class DependencyObject
	{
		private static readonly Dispatcher dispatcher = new Dispatcher();
		private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

		public Dispatcher Dispatcher
		{
			get { return dispatcher; }
		}

		public object GetValue(DependencyProperty dp)
		{
			object value;
			return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
		}

		public void SetValue(DependencyProperty dp, object value)
		{
			values[dp] = value;
			// The callback runs on every SetValue, even when the value is unchanged, and the args
			// carry no OldValue, unlike Silverlight, which calls it only when the effective value
			// changes.
			if (dp.Metadata != null && dp.Metadata.Changed != null) dp.Metadata.Changed(this, new DependencyPropertyChangedEventArgs { NewValue = value });
		}

		internal static void SetProperty(object target, string name, object value)
		{
			var property = target.GetType().GetProperty(name);
			property.SetValue(target, value is string && property.PropertyType.IsValueType ? Convert.ChangeType(value, property.PropertyType) : value);
		}
	}

	public class UIElement : DependencyObject
	{
		internal UIElement ParentNode;

		public event EventHandler<MouseEventArgs> MouseEnter;

		public event EventHandler<MouseEventArgs> MouseLeave;

		public event EventHandler<MouseButtonEventArgs> MouseLeftButtonDown;

		public event EventHandler<RoutedEventArgs> GotFocus;

		public event EventHandler<RoutedEventArgs> LostFocus;

		public MatrixTransform RenderTransform { get; set; }

		internal virtual IList<UIElement> VisualChildren
		{
			get { return One(null); }
		}

		internal static IList<UIElement> One(UIElement element)
		{
			return element == null ? new UIElement[0] : new[] { element };
		}

		// The element and its ancestors, innermost first; empty for null.
		internal static List<UIElement> Path(UIElement element)
		{
			var path = new List<UIElement>();
			for (; element != null; element = element.ParentNode)
			{
				path.Add(element);
			}
			return path;
		}

		// Only the host (null) is supported: the offset is the sum of the Margins up to the root.
		public MatrixTransform TransformToVisual(UIElement visual)
		{
			var path = Path(this);
			if (Application.Current == null || path.Last() != Application.Current.RootVisual)
			{
				throw new ArgumentException("The element is not in the RootVisual's tree.");
			}
			var matrix = new Matrix { M11 = 1, M22 = 1 };
			foreach (FrameworkElement element in path)
			{
				matrix.OffsetX += element.Margin.Left;
				matrix.OffsetY += element.Margin.Top;
			}
			return new MatrixTransform { Matrix = matrix };
		}

		internal void RaiseHover(bool enter)
		{
			var handler = enter ? MouseEnter : MouseLeave;
			if (handler != null) handler(this, new MouseEventArgs { OriginalSource = this });
		}

		internal void RaiseFocus(bool got)
		{
			var args = new RoutedEventArgs { OriginalSource = this };
			foreach (var element in Path(this))
			{
				var handler = got ? element.GotFocus : element.LostFocus;
				if (handler != null) handler(element, args);
			}
		}

		internal bool RaiseClick()
		{
			var args = new MouseButtonEventArgs { OriginalSource = this };
			foreach (var element in Path(this).TakeWhile(e => !args.Handled))
			{
				if (element.MouseLeftButtonDown != null) element.MouseLeftButtonDown(element, args);
			}
			return args.Handled;
		}
	}

	public class FrameworkElement : UIElement
	{
		public string Name { get; set; }

		public double Width { get; set; }

		public double Height { get; set; }

		public Thickness Margin { get; set; }

		public DependencyObject Parent
		{
			get { return ParentNode; }
		}

		internal void Adopt(UIElement old, UIElement child)
		{
			if (old != null) old.ParentNode = null;
			if (child != null) child.ParentNode = this;
		}
	}

	public struct Thickness
	{
		public Thickness(double left, double top, double right, double bottom) : this()
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public double Left { get; set; }

		public double Top { get; set; }

		public double Right { get; set; }

		public double Bottom { get; set; }
	}

	public class RoutedEventArgs : EventArgs
	{
		public object OriginalSource { get; internal set; }
	}

	public class DataTemplate
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class TemplatePartAttribute : Attribute
	{
		public string Name { get; set; }

		public Type Type { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class TemplateVisualStateAttribute : Attribute
	{
		public string Name { get; set; }

		public string GroupName { get; set; }
	}

	public static class VisualStateManager
	{
		// Enters a state of the control's template: its key frame values are set on their targets.
		public static bool GoToState(Control control, string stateName, bool useTransitions)
		{
			List<Tuple<string, string, string>> frames;
			if (!control.States.TryGetValue(stateName, out frames)) return false;
			foreach (var frame in frames)
			{
				DependencyObject.SetProperty(control.Parts[frame.Item1], frame.Item2, frame.Item3);
			}
			return true;
		}
	}

	public class Application
	{
		private UIElement rootVisual;

		public Application()
		{
			Current = this;
			Host = new SilverlightHost();
		}

		public static Application Current { get; private set; }

		public SilverlightHost Host { get; private set; }

		// Setting it applies the templates of the controls in the tree, as the first layout pass does.
		public UIElement RootVisual
		{
			get { return rootVisual; }
			set
			{
				rootVisual = value;
				ApplyTemplates(value);
			}
		}

		private static void ApplyTemplates(UIElement element)
		{
			var control = element as Control;
			if (control != null) control.ApplyTemplate();
			foreach (var child in element.VisualChildren.ToList())
			{
				ApplyTemplates(child);
			}
		}
	}

	// The plug-in's host: its size, the user's pointer and clicks, and the dispatcher loop.
	public class SilverlightHost
	{
		private UIElement pointerOver;

		public SilverlightHost()
		{
			Content = new HostContent();
		}

		public HostContent Content { get; private set; }

		// The pointer moves onto element (null: off everything): MouseLeave on the elements it leaves,
		// then MouseEnter on those it enters, each element and its ancestors.
		public void MovePointer(UIElement element)
		{
			var left = UIElement.Path(pointerOver);
			var entered = UIElement.Path(element);
			pointerOver = element;
			foreach (var e in left.Except(entered)) e.RaiseHover(false);
			foreach (var e in entered.Except(left)) e.RaiseHover(true);
		}

		// A left click: MouseLeftButtonDown bubbles from element until it is handled; says whether it was.
		public bool Click(UIElement element)
		{
			return element.RaiseClick();
		}

		// The dispatcher loop: runs the actions queued by BeginInvoke on this thread until the condition
		// holds (true) or the milliseconds are up (false).
		public bool Run(int milliseconds, Func<bool> until)
		{
			var clock = Stopwatch.StartNew();
			while (true)
			{
				Dispatcher.RunQueued();
				if (until != null && until()) return true;
				if (clock.ElapsedMilliseconds >= milliseconds) return false;
				Thread.Sleep(5);
			}
		}
	}

	public class HostContent
	{
		public double ActualWidth { get; set; }

		public double ActualHeight { get; set; }
	}
}

namespace System.Windows.Threading
{
	public class Dispatcher
	{
		private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

		/// <summary>
		/// Queued actions run only while SilverlightHost.Run pumps the one static queue, unlike
		/// Silverlight, whose UI thread runs BeginInvoke work on its own.
		/// </summary>
		public void BeginInvoke(Action action)
		{
			queue.Enqueue(action);
		}

		internal static void RunQueued()
		{
			Action action;
			while (queue.TryDequeue(out action))
			{
				action();
			}
		}
	}
}

namespace System.Windows.Input
{
	public class MouseEventArgs : RoutedEventArgs
	{
	}

	public class MouseButtonEventArgs : MouseEventArgs
	{
		public bool Handled { get; set; }
	}

	public static class FocusManager
	{
		internal static UIElement Focused;

		public static object GetFocusedElement()
		{
			return Focused;
		}
	}
}
