/*
 * Shows a progress window while downloaded files are moved into a destination folder one at a
 * time, then reports success in a message box. Start drives the whole run: it resets and sets the
 * counters, shows the window with a spinning border, and for each file updates the labels before
 * calling the move. The counters are fields that UpdateLoadingCounter reads on the dispatcher
 * thread. SetUiRef must be called before Start or ToggleVisibility, because both read uiRef, which
 * the constructor leaves null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace TalkMouseUiCore
{
    /// <summary>
    /// FileMoveLoadingScreen.xaml の相互作用ロジック
    /// </summary>
    public partial class FileMoveLoadingScreen : Window
    {
        private UiHandler uiRef;
        /// <summary>
        /// total is the file count, and 0 means not yet known, which the label shows as "?".
        /// current counts the files started so far.
        /// </summary>
        private int total;
        private int current;
        private int currentImageSize;
        private const string WINDOW_TITLE = "トークマウス・ファイル受付";
        private const string BASE_LOADING_TEXT = " 処理中です...";

        [DllImport("user32.dll", SetLastError = false)]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        public FileMoveLoadingScreen()
        {
            InitializeComponent();
            uiRef = null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The native window handle exists only once the source is initialized, so the close
            // button is disabled here and not in the constructor.
            DisableCloseButton();
        }

        private void DisableCloseButton()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // bRevert false returns the window's own system menu so it can be changed. Greying
            // SC_CLOSE in it also disables the title-bar close button.
            IntPtr menu = GetSystemMenu(hwnd, false);
            const uint MF_BYCOMMAND = 0x00000000;
            const uint MF_GRAYED = 0x00000001;
            const uint SC_CLOSE = 0xF060;
            EnableMenuItem(menu, SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);  // 無効化
        }

        public void SetUiRef(ref UiHandler uiRef)
        {
            this.uiRef = uiRef;
        }

        public async Task Start(string destination, List<FileDownloader.FileDownloadInfo> toMove)
        {
            await ResetLoadingCount();

            await SetLoadingTotal(toMove.Count);

            ToggleVisibility(true);

            for (int i = 0; i<toMove.Count; i++)
            {
                // The file name is shown before its move starts, so the label names the file being
                // moved.
                await IncrementLoadingCount(toMove[i].name);

                PathHelper.MoveDownloadedFile(destination, uiRef.connectedDeviceUuid, toMove[i].uuid, toMove[i].name);
            }

            ToggleVisibility(false);

            Dispatcher.Invoke(() => {
                MessageHelper.ShowInfo(this, "全ファイルを保存できました。", WINDOW_TITLE);
            });
        }

        public async Task ResetLoadingCount()
        {
            current = 0;
            total = 0;

            await UpdateLoadingCounter("");
        }

        public async Task IncrementLoadingCount(string fileName)
        {
            current++;

            // Once the total is known, current never exceeds it: with total 3, a fourth call keeps
            // 3. With total 0 the count keeps rising and shows as n/?.
            if (current > total && total > 0) { current = total; }

            await UpdateLoadingCounter(fileName);
        }

        public async Task SetLoadingTotal(int total)
        {
            this.total = total;

            await UpdateLoadingCounter("");
        }

        private async Task UpdateLoadingCounter(string fileName = "")
        {
            await Dispatcher.InvokeAsync(() =>
            {
                string totalString = (total > 0) ? total.ToString() : "?";
                if (fileName.Length > 0)
                {
                    FileNameLabel.Text = $"{fileName} {BASE_LOADING_TEXT}";
                }
                
                CountLabel.Content = $"{current}/{totalString}";
                // Percent is current over total, capped at 100: 2 of 4 gives 50.
                MoveProgressBar.Value = Math.Min(100, (double)current / total * 100);
            });
        }

        public void ToggleVisibility(bool isShow)
        {
            Dispatcher.Invoke(() =>
            {
                // Showing starts the border animation, and hiding stops it before the window goes
                // away.
                if (isShow) { Show(); uiRef.rainbowAnimRef.SpinForever(this, RainbowBorderAnimation.Palette.ElvoVex); }
                else { uiRef.rainbowAnimRef.StopSpin(); Hide(); }
            }
            );
        }
    }
}
