/*
 * Keeps a tray icon and a status window that hides instead of closing, and shows the device
 * connection state sent in by other threads. The UiHandler and TcpThread are passed in after
 * construction through SetUiRef and SetTcpRef. The update methods read uiRef, so SetUiRef must run
 * before any connection or permission update arrives. Every UI change is run on the window's
 * dispatcher. GenerateQrCode turns the TXT record of a DNS-SD service profile into a flat JSON
 * object and displays it as a QR code.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Makaretu.Dns;
using Microsoft.Win32;
using QRCoder;
using System.ComponentModel;
using static System.Reflection.Assembly;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;

namespace TalkMouseUiCore
{
    public partial class Tray : Window
    {
        /// <summary>
        /// Lives for the whole process: clicking it reopens the window, and it is hidden just
        /// before the process exits.
        /// </summary>
        private NotifyIcon trayIcon;
        private TcpThread? tcpRef;
        private UiHandler? uiRef;
        private const string CONNECTED = "接続中";
        private const string DISCONNECTED = "未接続";
        private const string NO_DEVICE = "デバイスを接続してください";
        private const string DISCONNECTED_TOOLTIP = "デバイスを接続してください";
        private const string REQUIRES_PAYMENT = "この機能は有料です";

        public Tray()
        {
            this.InitializeComponent();
            tcpRef = null;

            this.trayIcon = new NotifyIcon();
            // The icon file is loaded from the application's startup folder; the empty middle
            // segment adds nothing to the path.
            trayIcon.Icon = new Icon(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "", "icon.ico"));
            trayIcon.Visible = true;
            trayIcon.Text = "トークマウス";

            // Both buttons start with the disconnected tooltip until UpdateConnectionStatus
            // reports a connection.
            PromptButton.ToolTip = DISCONNECTED_TOOLTIP;
            HistoryButton.ToolTip = DISCONNECTED_TOOLTIP;
            VersionLabel.Content = "v" + GetExecutingAssembly().GetName().Version.ToString();

            this.trayIcon.Click += (s, e) => { this.ShowWindow(); };
        }

        public void SetUiRef(ref UiHandler uiRef)
        {
            this.uiRef = uiRef;
        }

        public void SetTcpRef(ref TcpThread tcpRef)
        {
            this.tcpRef = tcpRef;
        }

        public void SetConnectedDeviceName(string name)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // An empty name shows the NO_DEVICE placeholder; a null name would throw here.
                if (name.Length == 0)
                {
                    ConnectedDeviceName.Content = NO_DEVICE;
                }
                else
                {
                    ConnectedDeviceName.Content = name;
                }
            }));
        }

        public void ShowWindow()
        {
            // Showing, then restoring Normal, brings a minimized window back at full size, and
            // Activate puts it in front.
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive so ShowWindow can show it again;
            // the process ends only through QuitButton_Click.
            e.Cancel = true;
            this.Hide();
        }

        public void UpdateConnectionStatus(bool isConnected)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if(isConnected)
                {
                    ConnectionStatusLabel.Content = CONNECTED;
                    DisconnectButton.IsEnabled = true;
                    // The prompt button needs both a connection and AI permission; without
                    // permission it stays disabled and shows REQUIRES_PAYMENT.
                    PromptButton.IsEnabled = uiRef!.HasAiPermission();
                    PromptButton.ToolTip = uiRef!.HasAiPermission() ? null : REQUIRES_PAYMENT;
                    HistoryButton.IsEnabled = true;
                    HistoryButton.ToolTip = null;   // default
                }
                else
                {
                    // On disconnect the uploader window is hidden as well.
                    uiRef!.uploaderRef.ToggleVisibility(false);
                    ConnectionStatusLabel.Content = DISCONNECTED;
                    DisconnectButton.IsEnabled = false;
                    PromptButton.IsEnabled = false;
                    HistoryButton.IsEnabled = false;
                    PromptButton.ToolTip = DISCONNECTED_TOOLTIP;
                    HistoryButton.ToolTip = DISCONNECTED_TOOLTIP;
                }
            }));
        }

        public void UpdatePermissions()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // Only the prompt button is refreshed, so the history button keeps the state the
                // last connection update gave it.
                PromptButton.IsEnabled = uiRef!.HasAiPermission();
                PromptButton.ToolTip = uiRef!.HasAiPermission() ? null : REQUIRES_PAYMENT;
            }));
        }

        public void GenerateQrCode(ServiceProfile profile)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                string jsonData = TxtToJson(profile);

                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // ECC level Q lets the code be read with about a quarter of its data damaged;
                // GetGraphic(20) draws each module 20 pixels wide.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(jsonData, QRCodeGenerator.ECCLevel.Q);
                PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);
                byte[] qrCodeAsPngByteArr = qrCode.GetGraphic(20);
                
                QrCodeDisplay.Source = BytesToImageSource(qrCodeAsPngByteArr);
            }));
        }

        internal static ImageSource BytesToImageSource(byte[] bytes)
        {
            BitmapImage image = new BitmapImage();
            MemoryStream stream = new MemoryStream(bytes);
            image.BeginInit();
            image.StreamSource = stream;
            image.EndInit();
            return image;
        }

        /// <summary>
        /// Reads the TXT record at Resources index 1 and builds JSON text by hand, splitting each
        /// string at '='. For example, "a=1" and "b=2" give {"a": "1","b": "2"}. The Length &gt; 1
        /// check puts a comma before every entry except the first.
        /// </summary>
        private string TxtToJson(ServiceProfile profile)
        {
            string json = "{";
            // Called from the dispatcher in GenerateQrCode, this Invoke runs synchronously, so
            // every entry is added before the closing brace.
            Dispatcher.Invoke(new Action(() =>
            {
                foreach (string line in ((TXTRecord)profile.Resources[1]).Strings)
                {
                    if (json.Length > 1)
                    {
                        json += ",";
                    }
                
                    var tmp = line.Split('=');
                    json += $"\"{tmp[0]}\": \"{tmp[1]}\"";
                }
            }));

            json += "}";
            return json;
        }

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation first, and does nothing if no TcpThread was set.
            if (MessageHelper.IsYes("デバイスを切断させますか？", "トークマウス"))
            {
                if (this.tcpRef == null)
                {
                    return;
                }
                this.tcpRef.ForceDisconnect();
            }
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageHelper.IsYes("トークマウスを修了しますか？", "トークマウス"))
            {
                // The icon is hidden first so it does not stay in the tray after Environment.Exit
                // ends the process at once.
                trayIcon.Visible = false;
                Environment.Exit(1);
            }
        }

        private void PromptButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the AI prompt window held by the UiHandler.
            uiRef!.aiRef.SetVisibility(true);
        }

        private void HistoryButton_Click(object sender, RoutedEventArgs e)
        {
            uiRef!.historyRef.SetVisibility(true);
        }
    }
}
