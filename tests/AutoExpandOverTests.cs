/*
 * xUnit tests of AutoExpandOver's popup. Each test shows a TestControl in a fresh TestHost and
 * drives it through the host's pointer moves, clicks and focus, then pumps the dispatcher.
 * TestHost.Wait waits for a state, and TestHost.Idle pumps for several delays to check that a
 * state does not change. The control's Events list is compared to check which popup events were
 * raised and in what order.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Xunit;

namespace Soldevio.Silverlight.Controls.Tests
{
	public class AutoExpandOverTests
	{
		[Fact]
		public void RootVisual_AppliesTheTemplate_CollapsedAndPresentingTheHeader()
		{
			var template = new DataTemplate();
			var control = new TestControl { Header = "Orders", HeaderTemplate = template };
			TestHost.Show(control);
			Assert.IsType<Grid>(control.Part("RootElement1"));
			var header = (ContentPresenter)control.Part("HeaderElement1");
			Assert.Equal("Orders", header.Content);
			Assert.Same(template, header.ContentTemplate);
			Assert.Same(control.Content, ((ContentPresenter)control.Part("ContentElement1")).Content);
			Assert.False(control.Popup.IsOpen);
		}

		[Fact]
		public void Hover_OpensThePopupAfterOpenDelay()
		{
			var control = new TestControl();
			var host = TestHost.Show(control);
			var clock = Stopwatch.StartNew();
			host.MovePointer(control.Part("HeaderElement1"));
			Assert.True(TestHost.Wait(() => control.Popup.IsOpen));
			// TestControl sets OpenDelay to 100, and this check allows the popup to open up to 10
			// ms short of that.
			Assert.True(clock.ElapsedMilliseconds >= 90);
			Assert.Equal(new[] { "Opening", "Opened" }, control.Events);
		}

		[Fact]
		public void Leave_ClosesThePopupAfterCloseDelay_ButMovingIntoTheContentKeepsItOpen()
		{
			var control = new TestControl();
			var host = TestHost.Show(control);
			host.MovePointer(control.Part("HeaderElement1"));
			Assert.True(TestHost.Wait(() => control.Popup.IsOpen));
			// The DataGrid sits inside the popup's content, so this move leaves the header. Idle
			// then pumps 400 ms, four times CloseDelay, and the popup must still be open.
			host.MovePointer(control.DataGrid);
			TestHost.Idle();
			Assert.True(control.Popup.IsOpen);
			// Only leaving the content as well starts the close, and exactly one Closing and one
			// Closed follow the earlier Opening and Opened.
			host.MovePointer(null);
			Assert.True(TestHost.Wait(() => !control.Popup.IsOpen));
			Assert.Equal(new[] { "Opening", "Opened", "Closing", "Closed" }, control.Events);
		}

		[Fact]
		public void Focus_OpensThePopup_AndHoldOpenWhenFocusedKeepsItOpenUntilFocusLeaves()
		{
			var control = new TestControl { HoldOpenWhenFocused = true };
			var outside = new ContentControl();
			var host = TestHost.Show(new Grid { Children = { control, outside } });
			// Focus alone opens the popup, with no wait, because no delay is pumped before the
			// check.
			control.DataGrid.Focus();
			Assert.True(control.Popup.IsOpen);
			// Focus moves to another element inside the control, so with HoldOpenWhenFocused the
			// hover out and away below does not close the popup.
			control.Field.Focus();
			host.MovePointer(control.DataGrid);
			host.MovePointer(null);
			TestHost.Idle();
			Assert.True(control.Popup.IsOpen);
			// Once focus is on an element outside the control, the same hover out does close the
			// popup after CloseDelay.
			outside.Focus();
			host.MovePointer(control.DataGrid);
			host.MovePointer(null);
			Assert.True(TestHost.Wait(() => !control.Popup.IsOpen));
		}

		[Fact]
		public void FocusOnContentArea1_ClosesThePopup()
		{
			var control = new TestControl();
			// A focused element named ContentArea1 inside the content closes the popup, unlike the
			// unnamed Field in the test above.
			control.Field.Name = "ContentArea1";
			TestHost.Show(control);
			control.DataGrid.Focus();
			Assert.True(control.Popup.IsOpen);
			control.Field.Focus();
			Assert.False(control.Popup.IsOpen);
		}

		[Fact]
		public void Click_OpensThePopupOnlyWithOpenOnClick()
		{
			var control = new TestControl();
			var host = TestHost.Show(control);
			// Without OpenOnClick a click on the header leaves the popup shut, and the same click
			// opens it once the flag is on.
			host.Click(control.Part("HeaderElement1"));
			Assert.False(control.Popup.IsOpen);
			control.OpenOnClick = true;
			host.Click(control.Part("HeaderElement1"));
			Assert.True(control.Popup.IsOpen);
		}

		[Fact]
		public void OpenAndClose_DoNothingWhilePopupEnabledIsOff()
		{
			var control = new TestControl { PopupEnabled = false };
			TestHost.Show(control);
			control.OpenPopup(false);
			Assert.False(control.Popup.IsOpen);
			// With PopupEnabled off, ClosePopup returns false and neither call raises any popup
			// event.
			Assert.False(control.ClosePopup(false));
			Assert.Empty(control.Events);
		}

		[Fact]
		public void ClosePopup_SaysWhetherItClosedThePopup()
		{
			var control = new TestControl();
			var host = TestHost.Show(control);
			host.MovePointer(control.Part("HeaderElement1"));
			control.OpenPopup(true);
			// While the pointer is over the header, the call with true returns false and leaves
			// the popup open; the call with false closes it and returns true.
			Assert.False(control.ClosePopup(true));
			Assert.True(control.Popup.IsOpen);
			Assert.True(control.ClosePopup(false));
			Assert.False(control.Popup.IsOpen);
		}

		[Fact]
		public void TemplateAppliedAgain_DetachesTheHandlersThatTheOldFlagsAttached()
		{
			var control = new TestControl();
			var host = TestHost.Show(control);
			// Set as a style or a binding sets it, past the property's setter.
			control.SetValue(AutoExpandOver.OpenOnHoverProperty, false);
			control.OpenOnFocus = false;
			// Both flags are now false, so applying the template again attaches no hover or focus
			// handlers and must drop the old ones. The opened popup then stays open after the
			// pointer passes over the header and away.
			control.OnApplyTemplate();
			control.OpenPopup(false);
			host.MovePointer(control.Part("HeaderElement1"));
			host.MovePointer(null);
			TestHost.Idle();
			Assert.True(control.Popup.IsOpen);
		}
	}
}
