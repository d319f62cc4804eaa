/*
 * Collects the files the user wants to send to the connected phone and shows each one's upload
 * state. Files come in by drag and drop or a file dialog. Each new file gets a row keyed by a uuid
 * and is announced to the phone with a FILE_INFO command over uiRef.tcpRef. Showing the window
 * starts an HTTP server on a background task, which sends its address and token to the phone once
 * running, and hiding cancels it. Status and progress updates arrive by uuid and are applied on
 * the dispatcher thread, while closing is turned into a confirm, cancel-all and hide.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace TalkMouseUiCore
{
    /// <summary>
    /// FileUploader.xaml の相互作用ロジック
    /// </summary>
    public partial class FileUploader : Window
    {
        private UiHandler uiRef;
        private const string WINDOW_TITLE = "トークマウス・ファイル送信";
        private HttpServerThread httpThread = null!;
        /// <summary>
        /// Replaced at each StartServer, so StopServer cancels whichever source was made last.
        /// </summary>
        private CancellationTokenSource? canceller;
        /// <summary>
        /// Set inside the dispatcher call. It lets ToggleVisibility ignore a repeated show, so a
        /// showing does not start a second server task.
        /// </summary>
        private bool isVisible = false;

        /// <summary>
        /// Bound through DataContext = this. Rows are keyed by uuid and looked up by linear scans
        /// in the helpers below.
        /// </summary>
        public ObservableCollection<FileUploadInfo> uploadFiles { get; set; } = new ObservableCollection<FileUploadInfo>();

        /// <summary>
        /// FileUploadInfo は INotifyPropertyChanged ベースのアップロード情報モデル。
        /// </summary>
        public class FileUploadInfo : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing fields for the notifying properties below. Each setter raises
            /// PropertyChanged only when the value really changes, so a binding refreshes once per
            /// change.
            /// </summary>
            public string _uuid;
            public string _sizeProgress;
            public double _progressPercent;
            public bool _canRetry;
            public Brush _color;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            /// <summary>
            /// The uuid is a checksum of the path, so the same file added twice gets the same uuid.
            /// A file already in the list is therefore not added again.
            /// </summary>
            public FileUploadInfo(string path, string name)
            {
                this.path = path;
                this.name = name;
                this.uuid = PathHelper.PathToChecksum(this.path!);
                this.status = FileUploader.UploadStatus.Suspended;
                this.progress = 0;
                this.progressPercent = 0;
                this._progressPercent = 0;
                this.color = Brushes.DodgerBlue;
                this._color = Brushes.DodgerBlue;
                this.sizeProgress = "";
                this._sizeProgress = "";
                this.canRetry = false;
                this._canRetry = false;
            }
            public string path { get; set; } // Full paths like D:\Users\user\Downloads\file.jpg (D:\Users\user\Downloads\folder)
            public string name { get; set; } // file.jpg or folder names like folder
            /// <summary>
            /// status and progress raise no change event, so a row's look follows color and
            /// progressPercent, which callers set along with them.
            /// </summary>
            public FileUploader.UploadStatus status { get; set; }
            public double progress { get; set; }

            public string uuid
            {
                get { return this._uuid; }
                set
                {
                    if (value != this._uuid)
                    {
                        this._uuid = value;
                        OnPropertyChanged("uuid");
                    }
                }
            }
            public string sizeProgress
            {
                get { return this._sizeProgress; }
                set
                {
                    if (value != this._sizeProgress)
                    {
                        this._sizeProgress = value;
                        OnPropertyChanged("sizeProgress");
                    }
                }
            }
            public double progressPercent
            {
                get { return this._progressPercent; }
                set
                {
                    if (value != this._progressPercent)
                    {
                        this._progressPercent = value;
                        OnPropertyChanged("progressPercent");
                    }
                }
            }
            public bool canRetry
            {
                get { return this._canRetry; }
                set
                {
                    if (value != this._canRetry)
                    {
                        this._canRetry = value;
                        OnPropertyChanged("canRetry");
                    }
                }
            }
            public Brush color
            {
                get { return this._color; }
                set
                {
                    if (value != this._color)
                    {
                        this._color = value;
                        OnPropertyChanged("color");
                    }
                }
            }
        }
        /// <summary>
        /// UploadStatus はアップロード進捗の列挙的な表現。
        /// UI側で色付け・状態表示に利用する単純な値オブジェクト。
        /// </summary>
        public class UploadStatus
        {
            private UploadStatus(string value) { Value = value; }

            public string Value { get; private set; }

            /// <summary>
            /// Each getter builds a new instance, so two statuses can only be matched by Value and
            /// not by reference, which is why UpdateStatusByUuid compares Value strings.
            /// </summary>
            public static UploadStatus Suspended { get { return new UploadStatus("suspended"); } }
            public static UploadStatus Downloading { get { return new UploadStatus("downloading"); } }
            public static UploadStatus Completed { get { return new UploadStatus("completed"); } }
            public static UploadStatus Failed { get { return new UploadStatus("failed"); } }
            public static UploadStatus Cancelled { get { return new UploadStatus("cancelled"); } }
            public static UploadStatus NotAllowed { get { return new UploadStatus("not_allowed"); } }
            public override string ToString()
            {
                return Value;
            }

            public Brush ToColor()
            {
                // Downloading, suspended and not_allowed all fall through to the default blue.
                return Value switch
                {
                    "failed" => Brushes.Red,
                    "cancelled" => Brushes.DimGray,
                    "completed" => Brushes.MediumBlue,
                    _ => Brushes.DodgerBlue,
                };
            }
        }

        public FileUploader()
        {
            InitializeComponent();
            canceller = new CancellationTokenSource();

            this.DataContext = this;
        }
        /// <summary>
        /// Returns a copy, so callers can iterate over it while rows are added or removed.
        /// </summary>
        public List<FileUploadInfo> GetUploadFiles()
        {
            return uploadFiles.ToList();
        }
        /// <summary>
        /// uuids are unique in the list, because both places that add rows skip a uuid that is
        /// already present.
        /// </summary>
        public FileUploadInfo? GetInfoByUuid(string uuid)
        {
            foreach (var file in uploadFiles)
            {
                if (file.uuid == uuid) { return file; }
            }
            return null;
        }
        /// <summary>
        /// Returns -1 when no row has the uuid.
        /// </summary>
        public int GetIndexByUuid(string uuid)
        {
            for (int i = 0; i < uploadFiles.Count; i++)
            {
                if (uploadFiles[i].uuid == uuid) { return i; }
            }
            return -1;
        }

        public void SetUiRef(ref UiHandler uiRef)
        {
            this.uiRef = uiRef;
        }

        public void ToggleVisibility(bool isShow)
        {
            // A repeated show while visible returns early, so no second server is started. Hiding
            // is always carried out.
            if (isVisible && isShow)
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                isVisible = isShow;
                if (isShow)
                {
                    // The server starts before the window appears. The phone learns the server's
                    // address later, from ServerTask.
                    StartServer();
                    Show();
                    Activate();
                }
                else
                {
                    StopServer();
                    Hide();
                }
            });
        }

        private void File_Drop(object sender, DragEventArgs e)
        {
            List<string> unsupported = new List<string>();
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Names are taken after the last backslash, so a path ending in \b.txt gives
                // b.txt.
                var paths = (string[])e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop);
                for (int i = 0; i < paths.Count(); i++)
                {
                    string path = paths[i];
                    string name = path.Split("\\").Last();

                    // Folders are not added. They are gathered and reported together in one
                    // warning after the loop.
                    if (PathHelper.IsDirectory(path))
                    {
                        unsupported.Add(name);
                        continue;
                    }
                    FileUploadInfo info = new FileUploadInfo(path, name);
                    // Dropping a file that is already in the list does nothing, not even a second
                    // FILE_INFO.
                    if (GetIndexByUuid(info.uuid) != -1) { continue; }
                    uploadFiles.Add(info);
                    // The size sent is the file length in bytes as text, or "0" when no file info
                    // is returned.
                    uiRef.tcpRef.SendCommand(CommandToMobile.FILE_INFO, info.uuid, name, PathHelper.GetFileInfo(path)?.Length.ToString() ?? "0");
                }
            }
            // Restores the idle colour that OnDragEnter changed, as OnDragLeave does.
            DropZone.Background = Brushes.LightGray;

            if (unsupported.Count > 0)
            {
                string message = $"フォルダーは携帯に転送できません：";
                foreach (var name in unsupported)
                {
                    message += "\n※ " + name;
                }
                MessageHelper.ShowWarning(this, message);
            }
        }
        private void OnDragEnter(object sender, DragEventArgs e)
        {
            DropZone.Background = Brushes.LightSteelBlue;
        }

        private void OnDragLeave(object sender, DragEventArgs e)
        {
            DropZone.Background = Brushes.LightGray;
        }

        private void StartServer()
        {
            // A fresh source is needed because a cancelled one stays cancelled.
            canceller = new CancellationTokenSource();
            Task.Run(() => ServerTask(canceller.Token));
        }

        private void StopServer()
        {
            // Cancelling stops both the polling in ServerTask and the server's own start task,
            // which share this token.
            canceller!.Cancel();
        }

        private async Task ServerTask(CancellationToken cancelToken)
        {
            try
            {
                httpThread = new HttpServerThread(ref uiRef);
                // The server runs on its own task. This task polls every 100 ms until the server
                // reports it has started, then sends its address and token to the phone. Polling
                // stops when the window is hidden, or when the server task ends without starting;
                // its error is then written to error.log.
                Task serverTask = Task.Run(async () => await httpThread.AsyncStart(cancelToken));

                while (!httpThread.IsStarted())
                {
                    if (serverTask.IsCompleted) { await serverTask; return; }
                    await Task.Delay(100, cancelToken);
                }

                // Reached only after the server reports started. A cancel during polling throws
                // from Task.Delay and lands in the empty catch, so nothing is sent.
                uiRef.tcpRef.SendCommand(CommandToMobile.FILE_SERVER,
                    httpThread.GetAddress(),
                    httpThread.GetToken()
                );
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { ErrorHelper.HandleGeneralError(e); }
        }

        public void UnselectFileByUuid(string uuid)
        {
            // Removing a row also tells the phone to drop that uuid. An unknown uuid sends
            // nothing.
            int index = GetIndexByUuid(uuid);
            if (index == -1) { return; }

            Dispatcher.Invoke(() => {
                uploadFiles.RemoveAt(index);
            });

            uiRef.tcpRef.SendCommand(CommandToMobile.FILE_CANCEL_ONE, uuid);
        }
        
        public void UpdateStatusByUuid(string uuid, UploadStatus status)
        {
            Dispatcher.Invoke(() => {
                // The index is looked up on the dispatcher thread, where rows are removed.
                int index = GetIndexByUuid(uuid);
                if (index == -1) { return; }

                uploadFiles[index].status = status;
                uploadFiles[index].color = status.ToColor();

                // Only a running download hides retry; every other status, completed included,
                // enables it.
                if (status.Value.ToString() == UploadStatus.Downloading.Value.ToString()) { uploadFiles[index].canRetry = false; }
                else { uploadFiles[index].canRetry = true; }
            });
        }

        private void UnselectAllFiles()
        {
            uploadFiles.Clear();
        }

        /// <summary>
        /// The window hides only when the list is empty or the user confirms cancelling everything.
        /// </summary>
        private void CancelAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmClose()) { return; }

            ToggleVisibility(false);
        }

        private void FileSelectButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                dialog.RestoreDirectory = true;
                dialog.Multiselect = true;

                // FileNames and SafeFileNames are paired by index: the full path is used for the
                // checksum and size, and the bare name for the row and the phone.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && dialog.FileNames.Count() > 0)
                {
                    Dispatcher.Invoke(async () =>
                    {
                        for (int i = 0; i < dialog.FileNames.Count(); i++)
                        {
                            FileUploadInfo info = new FileUploadInfo(dialog.FileNames[i], dialog.SafeFileNames[i]);
                            if (GetIndexByUuid(info.uuid) != -1) { continue; }
                            uploadFiles.Add(info);

                            uiRef.tcpRef.SendCommand(CommandToMobile.FILE_INFO, info.uuid, dialog.SafeFileNames[i], PathHelper.GetFileInfo(dialog.FileNames[i])?.Length.ToString() ?? "0");
                        }
                    });
                }
            }
        }

        private void FolderSelectButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                if (string.IsNullOrWhiteSpace(dialog.SelectedPath)) { return; }
                // Folders cannot be sent, as with a dropped folder.
                MessageHelper.ShowWarning(this, "フォルダーは携帯に転送できません：\n※ " + dialog.SelectedPath.Split("\\").Last());
            }
        }

        private void CancelOneButton_Click(object sender, RoutedEventArgs e)
        {
            // Each row's buttons carry that row's uuid in Tag.
            string uuid = (string)((System.Windows.Controls.Button)sender).Tag;
            UnselectFileByUuid(uuid);

            ((System.Windows.Controls.Button)sender).IsEnabled = false;
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the uuid from Tag in the same way as CancelOneButton_Click.
            string uuid = (string)((System.Windows.Controls.Button)sender).Tag;
            int index = GetIndexByUuid(uuid);
            // If the row has since been removed there is nothing to retry, so the button is only
            // disabled.
            if (index == -1)
            {
                ((System.Windows.Controls.Button)sender).IsEnabled = false;
                return;
            }
            // Resets the row to its just-added state, then announces the file again with the same
            // FILE_INFO command used when it was first added.
            uploadFiles[index].status = UploadStatus.Suspended;
            uploadFiles[index].color = uploadFiles[index].status.ToColor();
            uploadFiles[index].progress = 0;
            uploadFiles[index].sizeProgress = "";
            uploadFiles[index].progressPercent = 0;
            uploadFiles[index].canRetry = false;

            uiRef.tcpRef.SendCommand(CommandToMobile.FILE_INFO, uploadFiles[index].uuid, uploadFiles[index].name, PathHelper.GetFileInfo(uploadFiles[index].path)?.Length.ToString() ?? "0");
        }

        private bool ConfirmClose()
        {
            // An empty list closes without asking.
            if (uploadFiles.Count == 0) { return true; }
            if (MessageHelper.IsYes("キャンセルしますか？選択されたファイルが未選択状態に戻します。", WINDOW_TITLE))
            {
                // On yes, the list is cleared before the phone is told to cancel everything.
                UnselectAllFiles();
                uiRef.tcpRef.SendCommand(CommandToMobile.FILE_CANCEL_ALL);
                return true;
            }
            return false;
        }

        /// <summary>
        /// progress is a fraction; 0.42 shows as 42, and values above 1 are capped at 100. The
        /// index is looked up on the dispatcher thread, where rows are removed. An empty
        /// sizeProgress keeps the previous size text.
        /// </summary>
        public void UpdateProgress(string uuid, double progress, string sizeProgress = "")
        {
            Dispatcher.Invoke(async () =>
            {
                int index = GetIndexByUuid(uuid);
                if (index == -1) { return; }

                uploadFiles[index].progress = progress;
                if (sizeProgress.Length > 0) { uploadFiles[index].sizeProgress = sizeProgress; }
                uploadFiles[index].progressPercent = Math.Min(100, progress * 100);
                // The colour is worked out again from the current status on every progress update.
                uploadFiles[index].color = uploadFiles[index].status.ToColor();
            });
        }

        public void OnClosing(object? sender, CancelEventArgs? e)
        {
            // Cancel is set first, so this handler never lets the window really close. At most it
            // is hidden, and the instance is kept for the next show.
            e!.Cancel = true;

            if (!ConfirmClose()) { return; }
            ToggleVisibility(false);
        }
    }
}
