/*
 * Coordinates the UI side of the app. It keeps references to the windows, tray and transfer
 * helpers passed to the constructor, and to the mDNS and TCP threads handed over later through
 * SetThreadRefs. It also holds the connected device's identity, its settings and the feature
 * permission flags. UiLoop subscribes to network address changes, then polls every INTERVAL
 * milliseconds for one pending notification, which QueueNotification stores and the loop shows as
 * a toast. A network change rebuilds the listeners on the same ports, while RestartWithNewPort
 * moves both to their next port; either throws until SetThreadRefs has supplied all three threads.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Net.NetworkInformation;
using System.Threading;

namespace TalkMouseUiCore
{
    /// <summary>
    /// WPFの画面制御を行うスレッド。
    /// </summary>
    public class UiHandler 
    {
        /// <summary>
        /// トーストを表示する際のデフォルト表示時間(ms)。
        /// Windowsのトーストには最大表示時間が設定されているため、
        /// この値が0のままの時はデフォルト値で表示する。
        /// </summary>
        static int DEFAULT_TOAST_DURATION_MS = 5000;

        /// <summary>
        /// トーストを表示する際の最大表示時間(ms)。
        /// 最大値を超えた表示時間がセットされた場合は、
        /// この値を表示時間とする。
        /// ※現在は10分(<= 10 * 60 * 1000(ms))
        /// </summary>
        static int MAXIMUM_TOAST_DURATION_MS = 10 * 60 * 1000;

        //プレビュー画像ウィンドウの参照
        public VoicePreview? previewRef;
        //ファイルプレビューウィンドウの参照
        public ImageViewer? imageRef;
        //大きなファイルのプレビューロード時に出すウィンドウの参照
        public ImageLoadingScreen? imageLoadingRef;
        //AIプロンプトウィンドウの参照
        public AiPromptWindow? aiRef;
        //履歴ウィンドウの参照
        public HistoryWindow? historyRef;
        // トレイの参照
        public Tray? trayRef;
        // トレイの根本の虹色参照
        public RainbowBorderAnimation? rainbowAnimRef;
        // CursorInjector案を使った時のやつ ほぼDirectInputのラッパー
        public InputInjector? injectorRef;
        // ファイルダウンローダー
        public FileDownloader? downloaderRef;
        // ファイルムーブ用loadingScreen
        public FileMoveLoadingScreen? fileMoveLoadingRef;
        // ファイルアップローダー
        public FileUploader? uploaderRef;
        //mDNSスレッドの参照
        public MdnsThread? mdnsRef;
        //TCPスレッドの参照
        public TcpThread? tcpRef;
        //ヘルスチェック用のTCPスレッドの参照
        public TcpThread? healthRef;
        //ユーザー設定
        public UserSettingsJson userSettings;

        // 接続中のデバイスのUUID
        private string _connectedDeviceUuid { get; set; }
        // iPhoneかどうか
        private bool _deviceIsIphone { get; set; }
        // AppのVersion(プロトコルDownぜん)
        private string _deviceAppVersion { get; set; }
        // 一定時間で消すかどうか
        private bool willClosePreview;

        /// <summary>
        /// Payload for one toast: two lines of text and whether it uses the reminder scenario.
        /// </summary>
        private class QueuedNotification
        {
            public string title { get; set; } = "";
            public string content { get; set; } = "";
            public bool isReminder { get; set; }

            public QueuedNotification() { }

            public QueuedNotification(string title, string content, bool isReminder)
            {
                this.title = title;
                this.content = content;
                this.isReminder = isReminder;
            }
        }
        /// <summary>
        /// Holds at most one pending notification, so a newer QueueNotification call replaces one
        /// the loop has not yet taken.
        /// </summary>
        private QueuedNotification? queuedNotification;

        // プレビュー自動終了用の時間
        private int previewDuration;

        // PC設定よりDLされて署名確認済み追加機能許可フラグ
        bool[] permissions = new bool[2];
        /// <summary>
        /// Indexes into permissions; ReadBoolFromArray reads the flag for index i from args[i + 1],
        /// so args[0] is never used as a flag.
        /// </summary>
        public static readonly int AI_PERMISSION_INDEX = 0;
        public static readonly int FILE_TRANSFER_PERMISSION_INDEX = 1;

        /// <summary>
        /// Each UiLoop tick sleeps this long, so a queued toast is shown within roughly one
        /// interval.
        /// </summary>
        readonly int INTERVAL = 100; // ui描写の更新間隔

        /// <summary>
        /// IPポートの再起動をしているかどうか。
        /// </summary>
        private bool isRestarting = false;

        /// <summary>
        /// 各スレッドの参照を引数に、コンストラクト。
        /// </summary>
        /// <param name="previewRef">プレビュー画像ウィンドウの参照</param>
        public UiHandler(
            ref VoicePreview previewRef,
            ref ImageViewer imageRef,
            ref AiPromptWindow aiRef,
            ref HistoryWindow historyRef,
            ref Tray trayRef,
            ref RainbowBorderAnimation rainbowAnimRef,
            ref ImageLoadingScreen imageLoadingRef,
            ref InputInjector injectorRef,
            ref FileDownloader downloaderRef,
            ref FileMoveLoadingScreen filemoveLoadingRef,
            ref FileUploader uploaderRef)
        {
            this.previewRef = previewRef;
            this.imageRef = imageRef;
            this.imageLoadingRef = imageLoadingRef;
            this.aiRef = aiRef;
            this.historyRef = historyRef;
            this.trayRef = trayRef;
            this.rainbowAnimRef = rainbowAnimRef;
            this.injectorRef = injectorRef;
            this.downloaderRef = downloaderRef;
            this.fileMoveLoadingRef = filemoveLoadingRef;
            this.uploaderRef = uploaderRef;

            // The network threads are attached later by SetThreadRefs; until then RestartTcp
            // throws.
            this.mdnsRef = null;
            this.tcpRef = null;
            this.healthRef = null;
            this.previewDuration = 0;
            this._connectedDeviceUuid = "";
            this._deviceAppVersion = "";
            this._deviceIsIphone = false;
            this.willClosePreview = false;
            // Defaults stay in place until InitializeUserSettings loads the connected device's
            // settings.
            this.userSettings = new UserSettingsJson();
        }

        /// <summary>
        /// Call only after connectedDeviceUuid is set, because the settings file is chosen by that
        /// UUID; historyRef must already be non-null.
        /// </summary>
        public void InitializeUserSettings()
        {
            // 接続された（この関数が呼ばれる）時に読み込む
            this.userSettings = PathHelper.LoadUserSettings(this._connectedDeviceUuid);

            // そのユーザーのUserSettingを読み込んでからUIに反映
            historyRef!.SetSaveHistoryCheckbox(this.userSettings.isSaveHistory);
        }

        public string connectedDeviceUuid { get { return _connectedDeviceUuid; } set { _connectedDeviceUuid = value; } }
        public bool deviceIsIphone { get { return _deviceIsIphone; } set { _deviceIsIphone = value; } }
        public string deviceAppVersion { get { return _deviceAppVersion; } set { _deviceAppVersion = value; } }

        /// <summary>
        /// このクラスの各スレッドの参照を後から加える。
        /// </summary>
        /// <param name="mdns">mDNSスレッドの参照</param>
        /// <param name="tcp">TCP接続スレッドの参照</param>
        /// <param name="health">ヘルスチェックUDPの参照</param>
        public void SetThreadRefs(ref MdnsThread mdns, ref TcpThread tcp, ref TcpThread health)
        {
            mdnsRef = mdns;
            tcpRef = tcp;
            healthRef = health;
        }

        /// <summary>
        /// ポートの値を+1して再起動。
        /// </summary>
        public void RestartWithNewPort()
        {
            RestartTcp(true);
        }

        /// <summary>
        /// 再起動をかけるが、同じポート値で再起動。
        /// ネットワーク環境が切り替えられた時用。
        /// </summary>
        public void RestartAfterNetworkChange()
        {
            RestartTcp(false);
        }

        private void RestartTcp(bool useNewPorts)
        {
            // All three threads are needed to tear down, rebuild and re-advertise the listeners.
            if (mdnsRef == null || tcpRef == null || healthRef == null)
            {
                throw new Exception("ネットワーク環境は回復できません。");
            }
            // Sets the flag and returns its previous value in one step, so a restart requested
            // while another is running returns at once instead of rebuilding twice.
            if (Interlocked.Exchange(ref isRestarting, true))
            {
                return;
            }

            // ネットワーク関連は接続できるまで待つ
            while (!mdnsRef.IsMdnsReady());
            while (!NetworkInterface.GetIsNetworkAvailable());

            tcpRef.isQuiet = true;

            tcpRef.ForceDisconnect();
            healthRef.ForceDisconnect();
            // Ports change only between the disconnects and InitTcpListener, so the new listeners
            // bind the changed values.
            if (useNewPorts)
            {
                tcpRef.IncrementPort();
                healthRef.IncrementPort();
            }
            tcpRef.InitTcpListener();
            healthRef.InitTcpListener();
            // mDNS reads the ports back after any increment, so the advertised ports match the
            // listeners just created.
            mdnsRef.RestartMdns(tcpRef.GetTcpPort(), healthRef.GetTcpPort());
            // Each TcpListen loop gets its own new thread, so RestartTcp returns as soon as both
            // are started.
            new Thread(new ThreadStart(healthRef.TcpListen)).Start();
            new Thread(new ThreadStart(tcpRef.TcpListen)).Start();

            // Releasing the flag lets the next network change or port bump start another restart.
            isRestarting = false;
        }

        /// <summary>
        /// Launcherから渡された追加機能の可否を読み取り。
        /// トレイの表示に反映する。
        /// 格納順: (PermissionsをJoinで+'|'+)
        /// AI|FILE_TRANSFER
        /// 0x0000:(bool値, 0|1): さらにPermissionsが欲しい場合の後方互換のための空白セット。
        /// </summary>
        /// <param name="args">Launcherから渡された引数配列</param>
        public void RegisterPermissions(String[] args)
        {
            // With args {x, "1", "0"}, the AI flag becomes true and the file transfer flag false.
            permissions[AI_PERMISSION_INDEX] = ReadBoolFromArray(args, AI_PERMISSION_INDEX);
            permissions[FILE_TRANSFER_PERMISSION_INDEX] = ReadBoolFromArray(args, FILE_TRANSFER_PERMISSION_INDEX);
            // Both views re-read the flags only after both are stored; previewRef and trayRef must
            // be non-null.
            previewRef!.UpdatePermissions();
            trayRef!.UpdatePermissions();
        }

        private bool ReadBoolFromArray(String[] args, int index)
        {
            // With only args[0] present (Length 1), both flags come out false, so a missing entry
            // counts as off instead of throwing.
            if (args.Length < index + 2) return false; // 渡された引数より大きいindexが来たら不可
            // Any nonzero integer means true, so "2" also enables a feature; a non-numeric entry
            // makes int.Parse throw a FormatException.
            return Convert.ToBoolean(int.Parse(args[index + 1]));
        }

        /// <summary>
        /// 渡される引数がない時（コンポーネントが単体で呼び出された時のため）など、
        /// 各Permissionを強制オフにする。
        /// </summary>
        public void ClearPermissions()
        {
            for (int i = 0; i < permissions.Length; i++) permissions[i] = false;
        }

        /// <summary>
        /// フリートライアル用のコード 本番にリリースするときは使わないこと
        /// </summary>
        private bool debugOverrideAllPermissionsOn = false;
        public void DebugActivateAllPaidFeatures()
        {
        }
        private bool HasPermission(int index)
        {
            // Only indexes 0 and 1 are valid; any other index throws IndexOutOfRangeException.
            return permissions[index];
        }
        public bool HasAiPermission()
        {
            return HasPermission(AI_PERMISSION_INDEX);
        }
        public bool HasFileTransferPermission()
        {
            return HasPermission(FILE_TRANSFER_PERMISSION_INDEX);
        }

        /// <summary>
        /// プレビュー画像ウィンドウの自動クローズタイマーを起動.
        /// </summary>
        /// <param name="duartionMs">表示時間（ms）</param>
        public void StartPreviewCloseTimer(int duartionMs)
        {
            // Only records the duration and raises willClosePreview; StopPreviewCloseTimer resets
            // them to 0 and false.
            previewDuration = duartionMs;
            willClosePreview = true;
        }

        /// <summary>
        /// プレビュー画像ウィンドウの自動クローズタイマーを封印.
        /// </summary>
        public void StopPreviewCloseTimer()
        {
            previewDuration = 0;
            willClosePreview = false;
        }

        public void QueueNotification(string title, string content, bool isReminder = false)
        {
            // Stores the notification for the UI loop to show on its next tick, replacing any that
            // has not been shown yet.
            queuedNotification = new QueuedNotification(title, content, isReminder);
        }

        private void ShowQueuedNotificationIfExists()
        {
            // The pending notification is taken and cleared in one step, so one queued while this
            // one is shown waits for the next loop tick.
            QueuedNotification? notification = Interlocked.Exchange(ref queuedNotification, null);
            if (notification != null)
            {
                // Clears this app's earlier toasts from the notification history, so only the
                // newest one remains listed.
                ToastNotificationManagerCompat.History.Clear();
                // The single button activates the app in the background with skipTray set to true,
                // instead of bringing a window to the front.
                new ToastContentBuilder()
             .AddText(notification.title)
             .AddText(notification.content)
             .SetToastScenario(notification.isReminder ? ToastScenario.Reminder : ToastScenario.Default)
             .AddButton(new ToastButton()
                  .SetContent("了解")
                  .AddArgument("skipTray", true)
                  .SetBackgroundActivation())
             .Show();
            }
        }

        // ネットワーク環境が変わったかどうか監視する関数、閉じ込めたかった
        /// <summary>
        /// ネットワーク環境が変わった時に、処理を行う。
        /// </summary>
        public void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            // Runs inside the event handler, so the restart's waits for mDNS and the network hold
            // up the thread that raised the event.
            RestartAfterNetworkChange();
        }

        /// <summary>
        /// UI用に機能するループ。以下を行う。
        /// ・ ネットワーク環境の変化を監視
        /// ・ キューされた通知の表示
        /// </summary>
        public void UiLoop()
        {
            // Subscribes each time UiLoop is entered, so calling it twice would restart twice per
            // address change.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(OnNetworkAddressChanged);
            // Never exits, so UiLoop needs a thread of its own.
            while (true)
            {
                ShowQueuedNotificationIfExists();
                Thread.Sleep(INTERVAL);
            }
        }
    }
}
