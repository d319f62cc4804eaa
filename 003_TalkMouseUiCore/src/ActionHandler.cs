using System.Globalization;
using Newtonsoft.Json;
using static TalkMouseUiCore.FileUploader;

namespace TalkMouseUiCore
{
    /// <summary>
    /// スマホから届いたメッセージを各ウィンドウの処理につなぐ。
    /// 一件は文字列のJSON配列を一行にしたもの（末尾に改行）。先頭がコマンド、残りがその引数。
    /// </summary>
    public class ActionHandler
    {
        // まだ改行が届いていない行の途中
        private static string pending = "";
        // image-size で知らされた次の image 行の長さ（0なら受信中の画像なし）
        private static int expectedImageLineLength = 0;

        /// <summary>
        /// 一回の読み込み分を受け取り、揃った行をそれぞれ一度ずつ実行する。
        /// 途中で切れた行は続きが届くまで待つ。
        /// </summary>
        public static void Handle(string action, ref UiHandler uiRef)
        {
            pending += action;
            int newline;
            while ((newline = pending.IndexOf('\n')) >= 0)
            {
                string line = pending.Substring(0, newline);
                pending = pending.Substring(newline + 1);
                Run(line, ref uiRef);
            }
            // 大きな画像の行はいくつもの読み込みに分かれて届くので、その間は進捗を出す
            if (expectedImageLineLength > 0 && pending.Length > 0)
            {
                uiRef.imageLoadingRef!.UpdateProgressBar(pending.Length);
            }
        }

        private static void Run(string line, ref UiHandler uiRef)
        {
            string[]? args;
            try
            {
                args = JsonConvert.DeserializeObject<string[]>(line);
            }
            catch (JsonException)
            {
                return; // 読めない行は飛ばす
            }
            if (args == null || args.Length == 0)
            {
                return;
            }
            Run(args, ref uiRef);
        }

        private static void Run(string[] args, ref UiHandler uiRef)
        {
            switch (args[0])
            {
                case "connect":
                    uiRef.connectedDeviceUuid = args[1];
                    uiRef.deviceIsIphone = args[3] == "true";
                    uiRef.deviceAppVersion = args[4];
                    uiRef.InitializeUserSettings();
                    uiRef.trayRef!.SetConnectedDeviceName(args[2]);
                    uiRef.previewRef!.UpdatePromptDropdownItems();
                    break;
                case "voice-start":
                    // プレビューが前面に出る前に、入力の転送先を覚える
                    uiRef.injectorRef!.RememberTarget();
                    uiRef.previewRef!.ClearMemory();
                    uiRef.previewRef.SetFinished(false);
                    uiRef.previewRef.SetVisibility(true);
                    break;
                case "voice-word":
                    uiRef.previewRef!.SetCurrentWord(args[1]);
                    break;
                case "voice-commit":
                    uiRef.previewRef!.CommitWord(args[1]);
                    break;
                case "voice-finish":
                    uiRef.previewRef!.SetFinished(true);
                    break;
                case "voice-start-and-finish":
                    VoiceStartAndFinish(args, ref uiRef);
                    break;
                case "send":
                    uiRef.previewRef!.SendButton_ClickInterior();
                    break;
                case "ai":
                    if (uiRef.HasAiPermission())
                    {
                        uiRef.previewRef!.AiButton_ClickInterior();
                    }
                    break;
                case "keys":
                    var keys = args[1..];
                    uiRef.injectorRef!.PressKeys(StringToKeycode.ConvertMany(keys, true), StringToKeycode.ConvertMany(keys));
                    break;
                case "mouse-move":
                    uiRef.injectorRef!.MoveMouse((int)double.Parse(args[1], CultureInfo.InvariantCulture), (int)double.Parse(args[2], CultureInfo.InvariantCulture));
                    break;
                case "left-click":
                    uiRef.injectorRef!.LeftDown();
                    break;
                case "left-unclick":
                    LeftUnclick();
                    break;
                case "image-start":
                    uiRef.imageLoadingRef!.ResetLoadingCount();
                    uiRef.imageLoadingRef.SetLoadingTotal(int.Parse(args[1]));
                    uiRef.imageLoadingRef.ToggleVisibility(true);
                    uiRef.imageRef!.Clear();
                    break;
                case "image-size":
                    expectedImageLineLength = int.Parse(args[1]);
                    uiRef.imageLoadingRef!.SetCurrentImageSize(expectedImageLineLength);
                    break;
                case "image":
                    expectedImageLineLength = 0;
                    uiRef.imageLoadingRef!.FillProgressBar();
                    uiRef.imageRef!.AddImage(Convert.FromBase64String(args[1]));
                    uiRef.imageLoadingRef.IncrementLoadingCount();
                    break;
                case "image-end":
                    uiRef.imageLoadingRef!.ToggleVisibility(false);
                    uiRef.imageRef!.SetVisibility(true);
                    break;
                case "download-start":
                    uiRef.downloaderRef!.Reset();
                    uiRef.downloaderRef.SetServerInfo(args[1], args[2]);
                    break;
                case "download-file":
                    uiRef.downloaderRef!.AddFileInfo(args[1], args[2], args[3], args[4], long.Parse(args[5]));
                    break;
                case "download-all":
                    uiRef.downloaderRef!.DownloadAll();
                    break;
                case "upload-open":
                    uiRef.uploaderRef!.ToggleVisibility(true);
                    break;
                case "upload-status":
                    UploadStatus[] statuses = [UploadStatus.Suspended, UploadStatus.Downloading, UploadStatus.Completed, UploadStatus.Failed, UploadStatus.Cancelled, UploadStatus.NotAllowed];
                    uiRef.uploaderRef!.UpdateStatusByUuid(args[1], statuses.First(s => s.Value == args[2]));
                    break;
                case "upload-progress":
                    uiRef.uploaderRef!.UpdateProgress(args[1], double.Parse(args[2], CultureInfo.InvariantCulture), args[3]);
                    break;
            }
        }

        /// <summary>
        /// 音声入力の開始・確定・終了を一度に行う（履歴の再利用など）。args[1] が確定する文字列。
        /// </summary>
        public static void VoiceStartAndFinish(string[] args, ref UiHandler uiRef)
        {
            Run(["voice-start"], ref uiRef);
            Run(["voice-commit", args[1]], ref uiRef);
            Run(["voice-finish"], ref uiRef);
        }

        /// <summary>
        /// 転送先に文字列を入力する。
        /// </summary>
        public static void KeyboardEntry(string text)
        {
            Main.uiHandler!.injectorRef!.EnterText(text);
        }

        /// <summary>
        /// 左ボタンを離す。
        /// </summary>
        public static void LeftUnclick()
        {
            Main.uiHandler!.injectorRef!.LeftUp();
        }
    }
}
