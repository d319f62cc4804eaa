/*
 * Runs a WPF window that lists files announced by a connected device, downloads them at most five
 * at a time, and lets the user cancel entries or save the finished ones to a chosen folder.
 * Callers set the server with SetServerInfo, queue entries with AddFileInfo, then call
 * DownloadAll. DownloadAll starts one DownloadTask per entry, waits for all of them, then runs
 * AfterDownloaded to sort results and enable saving. Each task reports through UpdateProgress,
 * which refreshes the bound row on the UI thread and posts the whole list's progress to the
 * server. An entry's list index is shared by its task in tasks and by every progress callback,
 * while uuids key the cancellation sources. While isDownloading is set, Reset, SetServerInfo and
 * AddFileInfo refuse changes, and hiding the window clears it.
 */
using PostSharp.Patterns.Model;

using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using static TalkMouseUiCore.UiHandler;
using static Makaretu.Dns.ResourceRecord;
using Microsoft.AspNetCore.Http.Features;

namespace TalkMouseUiCore
{
    public partial class FileDownloader : Window

    {
        private UiHandler? uiRef = null;
        private string serverUrl = "";
        private string progressRoute = "";
        private ObservableCollection<FileDownloadInfo> da = new ObservableCollection<FileDownloadInfo>();
        /// <summary>
        /// Keyed by file uuid and filled by DownloadAll, so CancelOne and CancelAll reach only
        /// files that have been started; a repeated uuid keeps only the last source.
        /// </summary>
        private Dictionary<string, CancellationTokenSource> cancellersByUuid = new Dictionary<string, CancellationTokenSource>();
        private List<Task> tasks = new List<Task>();
        /// <summary>
        /// Files offered to the save step; rebuilt by AfterDownloaded and pruned by CancelOne.
        /// </summary>
        private List<FileDownloadInfo> completedFiles = new List<FileDownloadInfo>();
        /// <summary>
        /// Set once a finished batch has at least one completed file, which tells CancelAll to sort
        /// the results again.
        /// </summary>
        private bool isDone = false;
        /// <summary>
        /// Lets one progress post run at a time; updates arriving during a post skip posting.
        /// </summary>
        private bool isPosting = false;

        /// <summary>
        /// Set by CancelAll so a batch the user ended closes without the no-files error.
        /// </summary>
        private bool disableNoFilesMessage = false;
        /// <summary>
        /// True from DownloadAll until the window is hidden; guards Reset, SetServerInfo and
        /// AddFileInfo.
        /// </summary>
        private bool isDownloading = false;
        private readonly int BATCH_SIZE = 5;
        /// <summary>
        /// Created with BATCH_SIZE slots, so with twelve files five download while seven wait in
        /// DownloadTask.
        /// </summary>
        private SemaphoreSlim semaphore;
        private const string WINDOW_TITLE = "トークマウス・ファイル受付";

        /// <summary>
        /// Each static property returns a new instance, so two statuses match only by comparing
        /// Value, as AfterDownloaded does; comparing references would not match.
        /// </summary>
        public class DownloadStatus
        {
            public static DownloadStatus Suspended { get { return new DownloadStatus("suspended"); } }
            public static DownloadStatus Downloading { get { return new DownloadStatus("downloading"); } }
            public static DownloadStatus Completed { get { return new DownloadStatus("completed"); } }
            public static DownloadStatus Failed { get { return new DownloadStatus("failed"); } }
            public static DownloadStatus Cancelled { get { return new DownloadStatus("cancelled"); } }
            public static DownloadStatus NotAllowed { get { return new DownloadStatus("not_allowed"); } }
            public string? Value { get; private set; }

            private DownloadStatus(string value)
            {
                this.Value = value;
            }

            public override string ToString()
            {
                return this.Value!;
            }

            /// <summary>
            /// Suspended, downloading and not_allowed all fall to the default blue.
            /// </summary>
            public Brush ToColor()
            {


                switch (this.Value)
                {
                    case "failed":
                        return Brushes.Red;
                    case "cancelled":
                        return Brushes.DimGray;
                    case "completed":
                        return Brushes.MediumBlue;
                    default:
                        return Brushes.DodgerBlue;
                }
            }

        }

        /// <summary>
        /// Only uuid, sizeProgress, progressPercent and color raise PropertyChanged; status,
        /// progress and the other auto-properties raise none, which is why status changes are
        /// paired with a color update.
        /// </summary>
        public class FileDownloadInfo : INotifyPropertyChanged
        {
            public string? route { get; set; }
            public string? name { get; set; }
            public string? checksum { get; set; }
            public long size { get; set; }
            public DownloadStatus status { get; set; }
            public double progress { get; set; }

            public string? _uuid;
            public string uuid
            {
                get { return _uuid!; }
                set
                {
                    if (value != _uuid)
                    {
                        _uuid = value;
                        OnPropertyChanged("uuid");
                    }
                }
            }
            public string? _sizeProgress;
            public string sizeProgress
            {
                get { return _sizeProgress!; }
                set
                {
                    if (value != _sizeProgress)
                    {
                        _sizeProgress = value;
                        OnPropertyChanged("sizeProgress");
                    }
                }
            }
            public double _progressPercent;
            public double progressPercent
            {
                get { return _progressPercent; }
                set
                {
                    if (value != _progressPercent)
                    {
                        _progressPercent = value;
                        OnPropertyChanged("progressPercent");
                    }
                }
            }

            public Brush? _color;
            public Brush? color
            {
                get { return _color; }
                set
                {
                    if (value != _color)
                    {
                        _color = value;
                        OnPropertyChanged("color");
                    }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Each entry starts Suspended with zero progress, empty size text and the default
            /// blue.
            /// </summary>
            public FileDownloadInfo(string route, string name, string uuid, string checksum, long size)
            {
                this.route = route;
                this.name = name;
                this.uuid = uuid;
                _uuid = uuid;
                this.checksum = checksum;
                this.size = size;
                this.status = DownloadStatus.Suspended;
                this.progress = 0;
                _progressPercent = 0;
                this.color = Brushes.DodgerBlue;
                _color = Brushes.DodgerBlue;
                this.sizeProgress = "";
                _sizeProgress = "";
            }

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// DownloadTask, UpdateProgress and the lookup helpers all index into this collection.
        /// </summary>
        public ObservableCollection<FileDownloadInfo> toDownload
        {
            [Log(AttributeExclude = true)]
            get
            {
                return da;
            }
            [Log(AttributeExclude = true)]
            set
            {
                da = value;
            }
        }

        public FileDownloader()
        {
            InitializeComponent();
            DataContext = this;
            semaphore = new SemaphoreSlim(BATCH_SIZE);
            uiRef = null;
        }

        public void SetUiRef(ref UiHandler uiRef)
        {
            this.uiRef = uiRef;
        }

        /// <summary>
        /// Marshals to the UI thread so background tasks can call it; hiding also clears
        /// isDownloading so the window can be reset and refilled.
        /// </summary>
        public void ToggleVisibility(bool isShow)
        {
            Dispatcher.Invoke(() =>
            {
                if (isShow)
                {
                    Show();
                }
                else
                {
                    isDownloading = false;
                    Hide();
                }
            });
        }

        public void Reset()
        {
            // Ignored during a download, so a running batch keeps its list and server.
            if (isDownloading)
                return;
            this.serverUrl = "";
            completedFiles = new List<FileDownloadInfo>();
            disableNoFilesMessage = false;
            isDone = false;
            isPosting = false;
            // The list is cleared on the UI thread because a WPF-bound collection may only change
            // there.
            Dispatcher.Invoke(async () =>
            {
                SaveButton.IsEnabled = false;
                this.toDownload.Clear();
            });
        }

        public void SetServerInfo(string url, string progressRoute)
        {
            if (isDownloading)
                return;
            this.serverUrl = url;
            this.progressRoute = progressRoute;
            // HttpHelper.baseUrl is static, so this sets the server for every HttpHelper call.
            HttpHelper.baseUrl = serverUrl;
        }

        private void SendNotAllowedToServer(string url, string progressRoute, string uuid = "")
        {
            // Fire-and-forget: the caller does not wait, and the single entry carries an empty
            // name and uuid with status not_allowed.
            Task.Run(async () =>
            {
                var tasks = new List<FileDownloadProgressJson>(1);
                tasks.Add(new FileDownloadProgressJson() { name = "", uuid = "", progress = 0, status = DownloadStatus.NotAllowed.Value });
                await HttpHelper.PostDownloadProgress(serverUrl, progressRoute, tasks);
            });
        }

        public void AddFileInfo(string route, string name, string uuid, string checksum, long size)
        {
            // A file announced mid-download is refused and the server is told instead.
            if (isDownloading)
            {
                SendNotAllowedToServer(serverUrl, progressRoute, uuid);
                return;
            }
            Dispatcher.Invoke(async () =>
            {
                // The position it is appended at becomes the index DownloadAll later passes to its
                // task and to every progress callback.
                this.toDownload.Add(new FileDownloadInfo(route, name, uuid, checksum, size));
            });
        }

        public async void DownloadAll()
        {
            // Without transfer permission nothing starts and the list stays as it is.
            if (!uiRef!.HasFileTransferPermission())
            {
                return;
            }
            this.isDone = false;
            this.isPosting = false;
            this.isDownloading = true;
            this.disableNoFilesMessage = false;
            ToggleVisibility(true);
            tasks = [];
            // All tasks start at once; the semaphore, not this loop, limits how many transfer.
            for (int i = 0; i < toDownload.Count; i++)
            {
                var canceller = new CancellationTokenSource();
                cancellersByUuid[toDownload[i].uuid] = canceller;
                this.tasks.Add(DownloadTask(uiRef.connectedDeviceUuid, toDownload[i].route!, toDownload[i].uuid, toDownload[i].name!, toDownload[i].checksum!, i, toDownload[i].size, canceller.Token));
            }
            // AfterDownloaded runs only after every task has finished, failed or been cancelled.
            await Task.WhenAll(this.tasks);
            AfterDownloaded();
        }

        private async Task DownloadTask(string deviceUuid, string route, string fileUuid, string fileName, string checksum, int index, long size, CancellationToken cancelToken)
        {
            // Tracks whether a slot was taken, so a cancel while still waiting does not release a
            // slot it never held.
            bool acquired = false;
            try
            {
                // A cancel before a slot frees throws OperationCanceledException here, which ends
                // the task quietly; CancelOne has already set the Cancelled status.
                await semaphore.WaitAsync(cancelToken);
                acquired = true;
                // Status changes here without a color change; the next UpdateProgress recolors the
                // row.
                toDownload[index].status = DownloadStatus.Downloading;
                // UpdateProgress is handed in as the callback, keyed by this entry's index.
                bool isDownloaded = await HttpHelper.DownloadFile(deviceUuid, route, fileUuid, fileName, checksum, index, size, UpdateProgress, cancelToken);
                if (isDownloaded)
                {
                    UpdateStatusByUuid(toDownload[index].uuid, DownloadStatus.Completed);
                    toDownload[index].progress = 1;
                    UpdateProgress(index, 1);
                }
                else
                {
                    // A failure at or under one percent fills the bar first: progress 0.005
                    // becomes 1, showing 100, and the Failed status below then turns that full bar
                    // red.
                    if (toDownload[index].progress <= 0.01d)
                    {
                        UpdateProgress(index, 1);
                    }
                    UpdateStatusByUuid(toDownload[index].uuid, DownloadStatus.Failed);
                }

            }
            catch (OperationCanceledException) { }
            finally
            {
                if (acquired)
                {
                    semaphore.Release();
                }
            }
        }

        private void AfterDownloaded()
        {
            // Rebuilt from statuses, so cancelled, suspended and still-downloading entries are not
            // offered for saving.
            completedFiles = new List<FileDownloadInfo>();
            var failedFiles = new List<FileDownloadInfo>();
            foreach (var item in toDownload)
            {
                if (item.status.Value == DownloadStatus.Completed.Value)
                {
                    completedFiles.Add(item);
                }
                if (item.status.Value == DownloadStatus.Failed.Value)
                {
                    failedFiles.Add(item);
                }
            }
            // One completed file keeps the window open for saving; otherwise it hides, showing an
            // error only when something failed and CancelAll has not been called.
            if (completedFiles.Count > 0)
            {
                isDone = true;
                this.Dispatcher.Invoke(async () =>
                {
                    SaveButton.IsEnabled = true;
                });
            }
            else
            {
                if (failedFiles.Count > 0 && !disableNoFilesMessage) { MessageHelper.ShowError("保存できるファイルがありません。", ""); }
                ToggleVisibility(false);
            }
            // The final list is posted in both branches, after the window decision.
            Task.Run(async () =>
            {
                await HttpHelper.PostDownloadProgress(serverUrl, progressRoute, FileInfoToJsonList());
            });
        }

        public void UpdateProgress(int index, double progress, string sizeProgress = "")
        {
            // Row fields are written on the UI thread; the post below runs on the thread pool.
            Dispatcher.Invoke(async () =>
            {

                this.toDownload[index].progress = progress;
                if (sizeProgress.Length > 0)
                {
                    this.toDownload[index].sizeProgress = sizeProgress;
                }
                // Clamped, so a progress of 1.02 shows as 100 and 0.37 as 37.
                this.toDownload[index].progressPercent = Math.Min(100d, progress * 100d);

                this.toDownload[index].color = this.toDownload[index].status.ToColor();
            });
            Task.Run(async () =>
            {
                // Skips this post while another is running; since each post carries the full list,
                // a later post still sends the current state.
                if (isPosting) { return; }
                isPosting = true;
                // Uses this file's own token, so cancelling the file also abandons its pending
                // post.
                await HttpHelper.PostDownloadProgress(serverUrl, progressRoute, FileInfoToJsonList(), cancellersByUuid[this.toDownload[index].uuid]?.Token ?? CancellationToken.None);
                isPosting = false;
            });
        }

        /// <summary>
        /// Snapshots every entry, with progress as the raw fraction from 0 to 1 rather than the
        /// percent.
        /// </summary>
        private List<FileDownloadProgressJson> FileInfoToJsonList()
        {
            var list = new List<FileDownloadProgressJson>();
            foreach (var item in toDownload)
            {
                list.Add(new FileDownloadProgressJson() { name = item.name, uuid = item.uuid, progress = item.progress, status = item.status.Value });
            }
            return list;
        }

        /// <summary>
        /// Sets color with status so the bound row updates; stops at the first match and does
        /// nothing for an unknown uuid.
        /// </summary>
        private void UpdateStatusByUuid(string uuid, DownloadStatus status)
        {
            for (int i = 0; i < toDownload.Count; i++)
            {
                if (toDownload[i].uuid == uuid)
                {
                    toDownload[i].status = status;
                    toDownload[i].color = status.ToColor();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns -1 for an unknown uuid; a found index is also the task's position in tasks.
        /// </summary>
        private int UuidToIndex(string uuid)
        {
            for (int i = 0; i < toDownload.Count; i++)
            {
                if (toDownload[i].uuid == uuid)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// CancelAll passes isOneOff false and leaves the final post to AfterDownloaded.
        /// </summary>
        public void CancelOne(string uuid, bool isOneOff = true)
        {
            if (cancellersByUuid.ContainsKey(uuid))
            {
                // Status is set before signalling, so the entry already reads Cancelled when its
                // task ends.
                UpdateStatusByUuid(uuid, DownloadStatus.Cancelled);
                // A cancelled file is no longer saved, since its folder is deleted below.
                completedFiles.RemoveAll(file => file.uuid == uuid);
                cancellersByUuid[uuid].Cancel();
                Task.Run(async () =>
                {
                    var index = UuidToIndex(uuid);
                    if (index >= 0)
                    {
                        // The folder is deleted only after the task has stopped writing to it.
                        await tasks[index];
                        PathHelper.DeleteDownloadedFileDirectory(uiRef!.connectedDeviceUuid, uuid);
                    }
                    if (isOneOff)
                        await HttpHelper.PostDownloadProgress(serverUrl, progressRoute, FileInfoToJsonList());
                });
            }
        }

        public void CancelAll()
        {
            disableNoFilesMessage = true;
            // CancelOne never adds or removes keys, so the dictionary can be enumerated while it
            // runs.
            foreach (var item in cancellersByUuid)
            {
                CancelOne(item.Key, false);
            }
            // After a finished batch, AfterDownloaded sorts again with the new Cancelled statuses;
            // with three completed files all cancelled, none remain, failedFiles is empty and the
            // window hides without an error.
            if (isDone)
            {
                AfterDownloaded();
            }
        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelAll();
        }

        private void CancelOneButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is read as the row's uuid.
            var uuid = (string)((Button)sender).Tag;
            CancelOne(uuid);
            ((Button)sender).IsEnabled = false;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Folder dialog starting in Documents; dismissing it or picking nothing saves nothing.
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
            && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                var path = dialog.SelectedPath;
                if (string.IsNullOrWhiteSpace(path)) return;
                if (MessageHelper.IsYes($"{path}に一括保存しますか？", WINDOW_TITLE) == false)
                {
                    return;
                }
                // The move runs in the background on the current completedFiles, and the window
                // hides without waiting for it.
                Task.Run(async () =>
                {
                    await uiRef!.fileMoveLoadingRef.Start(path, completedFiles);
                });
                ToggleVisibility(false);
            }

        }

        /// <summary>
        /// Closing becomes cancel-all plus hide, so the same window instance can be shown again.
        /// </summary>
        public void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true; // Prevent the window from closing; wired in XAML as Closing="OnClosing"
            CancelAll();
            ToggleVisibility(false);
        }


    }
}
