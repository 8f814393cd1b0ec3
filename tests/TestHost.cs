using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Xunit;

// The host, the focus and the dispatcher loop are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Soldevio.Silverlight.Controls.Tests
{
	// An AutoExpandOver with PopupEnabled, short delays, a DataGrid and a ContentControl as content,
	// that records its popup events and hands out its template's parts.
	public class TestControl : AutoExpandOver
	{
		public readonly List<string> Events = new List<string>();
		public readonly DataGrid DataGrid = new DataGrid();
		public readonly ContentControl Field = new ContentControl();

		public TestControl()
		{
			PopupEnabled = true;
			OpenDelay = 100;
			CloseDelay = 100;
			Content = new Grid { Children = { DataGrid, Field } };
			PopupOpening += (s, e) => Events.Add("Opening");
			PopupOpened += (s, e) => Events.Add("Opened");
			PopupClosing += (s, e) => Events.Add("Closing");
			PopupClosed += (s, e) => Events.Add("Closed");
		}

		public Popup Popup
		{
			get { return (Popup)Part("PopupElement1"); }
		}

		public FrameworkElement Part(string name)
		{
			return (FrameworkElement)GetTemplateChild(name);
		}
	}

	public class Row : IDataErrorInfo
	{
		public string Error { get; set; }

		public string this[string column]
		{
			get { return Error; }
		}
	}

	public static class TestHost
	{
		// Makes root the RootVisual of a new 800 x 600 plug-in.
		public static SilverlightHost Show(UIElement root)
		{
			var app = new Application();
			app.Host.Content.ActualWidth = 800;
			app.Host.Content.ActualHeight = 600;
			app.RootVisual = root;
			return app.Host;
		}

		// Pumps the dispatcher until the condition holds, or for a generous time-out.
		public static bool Wait(Func<bool> condition)
		{
			return Application.Current.Host.Run(5000, condition);
		}

		// Pumps the dispatcher for a few times the delays, for what must not happen.
		public static void Idle()
		{
			Application.Current.Host.Run(400, null);
		}
	}
}
