using System.Threading;

namespace TalkMouseUiCore
{
    /// <summary>
    /// コアの起動。各ウィンドウとスレッドを作ってつなぎ、バックグラウンドで動かす。
    /// </summary>
    public static class Main
    {
        public static UiHandler? uiHandler;

        /// <summary>
        /// UIスレッドから呼ぶこと。
        /// </summary>
        /// <param name="isStandalone">Launcherを通さずに起動された時（有料機能は全てオフ）</param>
        public static void Start(bool isStandalone)
        {
            var splash = new SplashScreen();
            splash.ToggleSplashScreen(true);

            var preview = new VoicePreview();
            var image = new ImageViewer();
            var ai = new AiPromptWindow();
            var history = new HistoryWindow();
            var tray = new Tray();
            var rainbowAnim = new RainbowBorderAnimation();
            var imageLoading = new ImageLoadingScreen();
            var injector = new InputInjector();
            var downloader = new FileDownloader();
            var fileMoveLoading = new FileMoveLoadingScreen();
            var uploader = new FileUploader();

            var ui = new UiHandler(ref preview, ref image, ref ai, ref history, ref tray, ref rainbowAnim,
                ref imageLoading, ref injector, ref downloader, ref fileMoveLoading, ref uploader);
            uiHandler = ui;
            preview.SetUiRef(ref ui);
            ai.SetUiRef(ref ui);
            history.SetUiRef(ref ui);
            tray.SetUiRef(ref ui);
            imageLoading.SetUiRef(ref ui);
            downloader.SetUiRef(ref ui);
            fileMoveLoading.SetUiRef(ref ui);
            uploader.SetUiRef(ref ui);

            // 許可はLauncherから渡された引数のみ（args[0]は実行ファイル）
            if (isStandalone)
            {
                ui.ClearPermissions();
            }
            else
            {
                ui.RegisterPermissions(Environment.GetCommandLineArgs());
            }

            var tcp = new TcpThread(ref ui, TcpThread.INITIAL_PORT);
            var health = new TcpThread(ref ui, TcpThread.INITIAL_PORT + 1, false);
            var mdns = new MdnsThread(tcp.GetTcpPort(), health.GetTcpPort(), ref ui);
            ui.SetThreadRefs(ref mdns, ref tcp, ref health);
            tray.SetTcpRef(ref tcp);

            StartBackground(mdns.ThreadProc);
            StartBackground(tcp.ThreadProc);
            StartBackground(health.ThreadProc);
            StartBackground(ui.UiLoop);

            splash.ToggleSplashScreen(false);
            splash.ShowSettingNotification();
        }

        private static void StartBackground(ThreadStart proc)
        {
            new Thread(proc) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 終了時にmDNSの広告を取り下げる（失敗しても無視）。
        /// </summary>
        public static void AttemptMdnsClose()
        {
            try
            {
                var mdns = uiHandler?.mdnsRef;
                if (mdns != null && mdns.IsMdnsReady())
                {
                    mdns.StopMdns();
                }
            }
            catch (Exception)
            {
                // 終了中なので何もしない
            }
        }
    }
}
