/*
 * Shows Windows Forms message boxes from a WPF app. ShowInfo, ShowWarning and ShowNonblockingError
 * hand off to ShowMessageNonblocking, which returns at once and shows the box on a new STA thread.
 * With a parent window, the box is owned by that window's handle. Without one, a transparent
 * topmost helper window is created to own it, then closed once the box is dismissed. ShowError and
 * IsYes instead block the caller until the user answers.
 */
using System.Threading.Tasks;
using System.Windows;
using WF = System.Windows.Forms;

namespace TalkMouseUiCore
{
    internal class MessageHelper
    {
        public static void ShowInfo(Window? parent, string content, string title = "")
        {
            ShowMessageNonblocking(parent, content, title, WF.MessageBoxIcon.Information);
        }

        public static void ShowWarning(Window? parent, string content, string title = "")
        {
            ShowMessageNonblocking(parent, content, title, WF.MessageBoxIcon.Warning);
        }

        public static void ShowNonblockingError(Window? parent, string content, string title = "")
        {
            ShowMessageNonblocking(parent, content, title, WF.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Blocks the caller. DefaultDesktopOnly shows the box on the active desktop with no owner
        /// window, and no default title is substituted here.
        /// </summary>
        public static void ShowError(string content, string title = "")
        {
            WF.MessageBox.Show(content, title, WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Error, WF.MessageBoxDefaultButton.Button1, WF.MessageBoxOptions.DefaultDesktopOnly);
        }

        private static void ShowMessageNonblocking(Window? parent, string content, string title, WF.MessageBoxIcon icon)
        {
            // The handle is read on the caller's thread, before the new thread starts, so only the
            // raw handle is shared with that thread.
            nint? hWnd = (parent != null) ? new System.Windows.Interop.WindowInteropHelper(parent).Handle : null;

            // An async void local function, so the thread ends at the first await even though the
            // message box may still be open.
            async void DisplayMessageSafe()
            {
                //not particularly elegant but this doesn't need to be pretty
                if (hWnd == null)
                {
                    await ShowMessageOnTopWithNewParent(content, title, icon);
                }
                else
                {
                    ShowMessageOnTopInterior(hWnd.Value, content, title, icon);
                }
            }

            System.Threading.Thread thrMsg = new System.Threading.Thread(DisplayMessageSafe);
            // STA is set before Start because it cannot be changed once the thread runs, and both
            // WPF windows and message boxes need an STA thread.
            thrMsg.SetApartmentState(System.Threading.ApartmentState.STA);
            thrMsg.Start();
        }

        private static void ShowMessageOnTopInterior(nint hWnd, string content, string title, WF.MessageBoxIcon icon)
        {
            // An empty title falls back to the fixed application title, so both nonblocking paths
            // always show a caption.
            if (title.Length == 0)
            {
                title = "トークマウス";
            }
            System.Windows.Forms.NativeWindow nativeWindow = new System.Windows.Forms.NativeWindow();
            // Wraps the existing handle as an IWin32Window so the message box is owned by, and
            // stays above, that window.
            nativeWindow.AssignHandle(hWnd);
            System.Windows.Forms.MessageBox.Show(nativeWindow, content, title, System.Windows.Forms.MessageBoxButtons.OK, icon, System.Windows.Forms.MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Blocks until answered and returns true only for Yes; closing the box counts as No.
        /// </summary>
        public static bool IsYes(string content, string title = "トークマウス")
        {
            return WF.MessageBox.Show(content, title, WF.MessageBoxButtons.YesNo, WF.MessageBoxIcon.Question, WF.MessageBoxDefaultButton.Button1) == WF.DialogResult.Yes;
        }

        private static Window CreateParentWindow()
        {
            // Transparent, borderless, hidden from the taskbar and topmost, so the helper window
            // is invisible but keeps the message box in front.
            Window parentWindow = new Window
            {
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                Topmost = true
            };

            parentWindow.Show();
            parentWindow.Activate();

            return parentWindow;
        }

        private static Task ShowMessageOnTopWithNewParent(string content, string title, WF.MessageBoxIcon icon)
        {
            var parentWindow = CreateParentWindow();
            var closedEvent = new TaskCompletionSource<object?>();
            // The handler is attached before Close, so the returned task completes once the window
            // closes.
            parentWindow.Closed += (s, e) => closedEvent.SetResult(null);

            // This call blocks until the user dismisses the box; only then is the helper window
            // closed.
            ShowMessageOnTopInterior(new System.Windows.Interop.WindowInteropHelper(parentWindow).Handle, content, title, icon);
            parentWindow.Close();

            return closedEvent.Task;
        }
    }
}
