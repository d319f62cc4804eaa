using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace TalkMouseUiCore;

/// <summary>
/// 保存先のパスとファイル操作
/// デバイスごとのデータ: ApplicationData/TalkMouse/{デバイスUUID}/
/// ダウンロード中のファイル: Temp/TalkMouse/{デバイスUUID}/{ファイルUUID}/{ファイル名}
/// </summary>
internal class PathHelper
{
    private const string APP_FOLDER = "TalkMouse";
    private const string HISTORY_FILE = "history.json";
    private const string SETTINGS_FILE = "settings.json";
    private const string PROMPTS_FILE = "prompts.json";

    /// <summary>
    /// アプリのデータフォルダー（無ければ作る）
    /// </summary>
    /// <returns></returns>
    public static string GetAppDataFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APP_FOLDER);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// デバイスごとのデータファイルのパス（フォルダーが無ければ作る）
    /// </summary>
    /// <param name="deviceUuid"></param>
    /// <param name="fileName"></param>
    /// <returns></returns>
    private static string GetDeviceFilePath(string deviceUuid, string fileName)
    {
        var folder = Path.Combine(GetAppDataFolder(), deviceUuid);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, fileName);
    }

    private static T? LoadJson<T>(string deviceUuid, string fileName)
    {
        var path = GetDeviceFilePath(deviceUuid, fileName);
        if (!File.Exists(path))
        {
            return default;
        }
        return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
    }

    private static void StoreJson(string deviceUuid, string fileName, object data)
    {
        File.WriteAllText(GetDeviceFilePath(deviceUuid, fileName), JsonConvert.SerializeObject(data));
    }

    /// <summary>
    /// 送信歴を読み込む（古い順）
    /// </summary>
    public static ObservableCollection<string> LoadHistoryData(string deviceUuid)
    {
        return LoadJson<ObservableCollection<string>>(deviceUuid, HISTORY_FILE) ?? [];
    }

    public static void StoreHistoryData(string deviceUuid, IEnumerable<string> history)
    {
        StoreJson(deviceUuid, HISTORY_FILE, history);
    }

    /// <summary>
    /// 送信歴の最後に追加する
    /// </summary>
    public static void AddToHistoryData(string deviceUuid, string text)
    {
        var history = LoadHistoryData(deviceUuid);
        history.Add(text);
        StoreHistoryData(deviceUuid, history);
    }

    /// <summary>
    /// ユーザー設定を読み込む（保存されていなければデフォルト）
    /// </summary>
    public static UserSettingsJson LoadUserSettings(string deviceUuid)
    {
        return LoadJson<UserSettingsJson>(deviceUuid, SETTINGS_FILE) ?? new UserSettingsJson();
    }

    public static void StoreUserSettings(string deviceUuid, UserSettingsJson settings)
    {
        StoreJson(deviceUuid, SETTINGS_FILE, settings);
    }

    /// <summary>
    /// 保存されたプロンプト（無ければnull）
    /// </summary>
    public static ObservableCollection<PromptEntry>? LoadPromptData(string deviceUuid)
    {
        return LoadJson<ObservableCollection<PromptEntry>>(deviceUuid, PROMPTS_FILE);
    }

    public static void StorePromptData(string deviceUuid, IEnumerable<PromptEntry> prompts)
    {
        StoreJson(deviceUuid, PROMPTS_FILE, prompts);
    }

    private static string GetDownloadFolder(string deviceUuid, string fileUuid)
    {
        return Path.Combine(Path.GetTempPath(), APP_FOLDER, deviceUuid, fileUuid);
    }

    /// <summary>
    /// ダウンロード先のパス（フォルダーが無ければ作る）
    /// </summary>
    public static string GetTempFilePathForDevice(string deviceUuid, string fileUuid, string fileName)
    {
        var folder = GetDownloadFolder(deviceUuid, fileUuid);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, fileName);
    }

    /// <summary>
    /// ダウンロード済み（途中を含む）ファイルの情報、無ければnull
    /// </summary>
    public static FileInfo? GetFileInfo(string deviceUuid, string fileUuid, string fileName)
    {
        return GetFileInfo(Path.Combine(GetDownloadFolder(deviceUuid, fileUuid), fileName));
    }

    public static FileInfo? GetFileInfo(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? info : null;
    }

    public static void DeleteDownloadedFileDirectory(string deviceUuid, string fileUuid)
    {
        var folder = GetDownloadFolder(deviceUuid, fileUuid);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// ダウンロードしたファイルを保存先に移し（同名は上書き）、一時フォルダーを消す
    /// </summary>
    public static void MoveDownloadedFile(string destination, string deviceUuid, string fileUuid, string fileName)
    {
        File.Move(Path.Combine(GetDownloadFolder(deviceUuid, fileUuid), fileName), Path.Combine(destination, fileName), true);
        DeleteDownloadedFileDirectory(deviceUuid, fileUuid);
    }

    public static bool IsDirectory(string path)
    {
        return Directory.Exists(path);
    }

    /// <summary>
    /// パス文字列のMD5（小文字の16進）
    /// </summary>
    public static string PathToChecksum(string path)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(path))).ToLowerInvariant();
    }

    /// <summary>
    /// WindowsのマシンGUID（レジストリ）
    /// </summary>
    public static string GetWindowsUuid()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid")?.ToString() ?? "";
    }
}
