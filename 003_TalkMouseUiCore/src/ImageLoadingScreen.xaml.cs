/*
 * Shows a progress window while images are processed, with an item counter in the form
 * current/total and a bar for how much of the current image has loaded. Callers reset the count,
 * may set the total, then increment once per item and feed loaded sizes. Every UI update goes
 * through Dispatcher.Invoke, so these calls can come from other threads. The window's Close menu
 * item is greyed out. Showing or hiding the window also starts or stops the rainbow border
 * animation owned by the UiHandler, which must first be set with SetUiRef.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TalkMouseUiCore
{
    public partial class ImageLoadingScreen : Window
    {
        private UiHandler uiRef;

        private int total;
        private int current;

        private int currentImageSize;

        private const string BASE_COUNTER_TEXT = " 処理中です...";

        public ImageLoadingScreen()
        {
            InitializeComponent();
            this.uiRef = null;
        }

        [DllImport("user32.dll")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        internal static extern bool EnableMenuItem(IntPtr hMenu, UInt32 uIDEnableItem, UInt32 uEnable);

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native window handle exists only from this point, so the Close item can be
            // greyed here but not in the constructor.
            DisableCloseButton();
        }

        private void DisableCloseButton()
        {
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            IntPtr menu = GetSystemMenu(windowHandle, false);
            const UInt32 SC_CLOSE = 0xF060;
            const UInt32 MF_BYCOMMAND = 0x00000000;
            const UInt32 MF_GRAYED = 0x00000001;
            EnableMenuItem(menu, SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);
        }

        public void SetUiRef(ref UiHandler uiRef)
        {
            this.uiRef = uiRef;
        }

        public void ResetLoadingCount()
        {
            current = 1;
            total = 0;
            UpdateLoadingCounter();
        }

        public void IncrementLoadingCount()
        {
            current++;
            // Once a total is known the counter is capped at it; while total is 0 it keeps rising
            // freely.
            if (current > total && total > 0)
            {
                current = total;
            }
            UpdateLoadingCounter();
        }

        public void SetLoadingTotal(int total)
        {
            this.total = total;
            UpdateLoadingCounter();
        }

        private void UpdateLoadingCounter()
        {
            this.Dispatcher.Invoke(() =>
            {
                // An unknown total (0) shows as "?", so a reset displays "1/?" followed by the
                // suffix text.
                var showTotal = (total > 0) ? total.ToString() : "?";
                CountLabel.Content = $"{current}/{showTotal} {BASE_COUNTER_TEXT}";
            });
        }

        public void ToggleVisibility(bool isShow)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (isShow)
                {
                    this.Show();
                    uiRef.rainbowAnimRef.SpinForever(this, RainbowBorderAnimation.Palette.ElvoVex);
                }
                else
                {
                    uiRef.rainbowAnimRef.StopSpin();
                    this.Hide();
                }
            });
        }

        public void SetCurrentImageSize(int size)
        {
            this.currentImageSize = size;
            UpdateProgressBar(0);
        }

        public void UpdateProgressBar(int loadedSize)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Percentage of the current image loaded, capped at 100: 512 of 2048 gives 25.
                this.CurrentImageProgressBar.Value = Math.Min(100, (double)loadedSize / this.currentImageSize * 100);
            });
        }


        public void FillProgressBar()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.CurrentImageProgressBar.Value = 100;
            });
        }
    }
}
