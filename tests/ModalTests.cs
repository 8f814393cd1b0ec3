/*
 * xUnit tests of AutoExpandOver with MakeModal on. In this mode the open popup's child is a Canvas
 * holding an overlay first and the content element second. The tests check the overlay's size and
 * offset, closing by a click or by the pointer on the overlay, and an invalid DataGrid holding the
 * popup open. They also check that the popup opens without an overlay when the control is outside
 * the root visual.
 */
using System.Windows;
using System.Windows.Controls;
using Xunit;

namespace Soldevio.Silverlight.Controls.Tests
{
	public class ModalTests
	{
		private static FrameworkElement Overlay(TestControl control)
		{
			// Child 0 of the popup's Canvas is the overlay, and child 1 is the content element.
			return (FrameworkElement)((Canvas)control.Popup.Child).Children[0];
		}

		[Fact]
		public void Overlay_CoversTheWholeHost()
		{
			var control = new TestControl { MakeModal = true, Margin = new Thickness(40, 30, 0, 0) };
			TestHost.Show(control);
			control.OpenPopup(false);
			var overlay = Overlay(control);
			Assert.Equal(800, overlay.Width);
			Assert.Equal(600, overlay.Height);
			// The stub's TransformToVisual sums the Margins up to the root, giving the control an
			// offset of 40, 30. The overlay is shifted back by -40, -30, so it starts at the
			// host's corner.
			Assert.Equal(-40, overlay.RenderTransform.Matrix.OffsetX);
			Assert.Equal(-30, overlay.RenderTransform.Matrix.OffsetY);
		}

		[Fact]
		public void OutsideClick_ClosesWithCloseOnClick_AndPutsTheChildBack()
		{
			var control = new TestControl { MakeModal = true };
			var host = TestHost.Show(control);
			var content = control.Part("ContentElement1");
			control.OpenPopup(false);
			host.Click(Overlay(control));
			Assert.True(control.Popup.IsOpen);
			control.CloseOnClick = true;
			// Click returns true, so a handler on the DataGrid's path marked the click handled,
			// and a click inside the content leaves the popup open.
			Assert.True(host.Click(control.DataGrid));
			Assert.True(control.Popup.IsOpen);
			host.Click(Overlay(control));
			Assert.False(control.Popup.IsOpen);
			// After closing, the popup's child is the content element itself again, and the next
			// open wraps that same element in the Canvas once more.
			Assert.Same(content, control.Popup.Child);
			control.OpenPopup(false);
			Assert.Same(content, ((Canvas)control.Popup.Child).Children[1]);
		}

		[Fact]
		public void PointerOntoTheOverlay_ClosesThePopupAfterCloseDelay()
		{
			var control = new TestControl { MakeModal = true };
			var host = TestHost.Show(control);
			control.OpenPopup(false);
			host.MovePointer(Overlay(control));
			Assert.True(TestHost.Wait(() => !control.Popup.IsOpen));
		}

		[Fact]
		public void InvalidDataGrid_KeepsThePopupOpen_UntilItsRowsAreValid()
		{
			var row = new Row { Error = "Quantity is required" };
			var control = new TestControl { MakeModal = true, CloseOnClick = true, ValidateChildGrid = true };
			control.DataGrid.ItemsSource = new[] { row };
			control.Field.Name = "ContentArea1";
			var host = TestHost.Show(control);
			control.OpenPopup(false);
			// While the row has an Error, CommitEdit leaves the grid invalid. Neither the overlay
			// click nor focus on ContentArea1 closes the popup until the Error is cleared.
			host.Click(Overlay(control));
			Assert.True(control.Popup.IsOpen);
			control.Field.Focus();
			Assert.True(control.Popup.IsOpen);
			row.Error = null;
			host.Click(Overlay(control));
			Assert.False(control.Popup.IsOpen);
		}

		[Fact]
		public void WithoutTheRootTransform_ThePopupOpensWithoutOverlay_AndRaisesPopupOpened()
		{
			// The control is never placed in this RootVisual, so the stub's TransformToVisual
			// throws for it. The popup still opens, with the content element as its child instead
			// of a Canvas, and both opening events are raised.
			TestHost.Show(new Grid());
			var control = new TestControl { MakeModal = true };
			control.ApplyTemplate();
			control.OpenPopup(false);
			Assert.True(control.Popup.IsOpen);
			Assert.Same(control.Part("ContentElement1"), control.Popup.Child);
			Assert.Equal(new[] { "Opening", "Opened" }, control.Events);
		}
	}
}
