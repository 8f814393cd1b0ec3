/*
 * Sets up an 800 x 600 host and makes an AutoExpandOver, with a DataGrid as its content, the root
 * visual. It then moves the pointer onto the header and away. After each move it pumps the
 * dispatcher until the popup is open or closed, printing the four popup events and the popup's
 * state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Soldevio.Silverlight.Controls;

// A Silverlight-style app: the host's part is played for one hover over the header.
public static class Program
{
	public static void Main()
	{
		var app = new Application();
		app.Host.Content.ActualWidth = 800;
		app.Host.Content.ActualHeight = 600;
		var control = new AutoExpandOver
		{
			Header = "Orders",
			Content = new DataGrid { ItemsSource = new[] { "Order 1", "Order 2" } },
			PopupEnabled = true,
			OpenDelay = 200,
			CloseDelay = 200,
		};
		app.RootVisual = control;
		// Setting RootVisual has already applied the template, so the control's only visual child
		// is its template root; the casts below take its child 0 as the header and child 1 as the
		// popup.
		var root = VisualTreeHelper.GetChild(control, 0);
		var header = (UIElement)VisualTreeHelper.GetChild(root, 0);
		var popup = (Popup)VisualTreeHelper.GetChild(root, 1);
		control.PopupOpening += (s, e) => Console.WriteLine("PopupOpening");
		control.PopupOpened += (s, e) => Console.WriteLine("PopupOpened, popup open: " + popup.IsOpen);
		control.PopupClosing += (s, e) => Console.WriteLine("PopupClosing");
		control.PopupClosed += (s, e) => Console.WriteLine("PopupClosed, popup open: " + popup.IsOpen);

		Console.WriteLine("pointer onto the header");
		app.Host.MovePointer(header);
		// Pumps for up to two seconds and stops as soon as the popup is open, so a 200 ms
		// OpenDelay fits well inside the limit.
		app.Host.Run(2000, () => popup.IsOpen);
		Console.WriteLine("pointer away");
		app.Host.MovePointer(null);
		// Moving the pointer to null leaves the header and all its ancestors, and the loop stops
		// once the popup has closed.
		app.Host.Run(2000, () => !popup.IsOpen);
		Console.WriteLine("popup open: " + popup.IsOpen);
	}
}
