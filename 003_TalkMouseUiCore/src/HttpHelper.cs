/*
 * Wraps calls to a REST service at baseUrl and turns transport failures into responses instead of
 * exceptions. The blocking helpers GetSveData and PostPrompt wait on the private async GET and
 * POST wrappers. Each wrapper catches any exception and returns a synthetic 503 with an empty
 * body, so callers see a failure only as a non-OK status. DownloadFile resumes a file with range
 * requests, appending to the bytes already on disk, retries itself recursively with a growing
 * retryCount, and reports progress through a callback. A download counts as complete only when its
 * byte count and MD5 hex string match the expected values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TalkMouseUiCore;

/// <summary>
/// REST APIを呼び出す際に必要な処理
/// </summary>
internal class HttpHelper
{
    // APIコールルール
    public static readonly string API_LOGIN = "login";
    public static readonly string API_LOGOUT = "logout";
    public static readonly string API_USER_INFO = "user-info";
    public static readonly string API_DATA = "data";        // sve data
    public static readonly string API_DEVICE = "device";    // data request
    public static readonly string API_HEALTH_CHECK = "health-check";
    public static readonly string API_ACP_KEY = "acp";
    public static readonly string API_PROMPT = "prompt";   // AI prompt
    /// <summary>
    /// DownloadFile starts with retryCount 0 and passes retryCount + 1 on each retry, and a retry
    /// is allowed only while retryCount &lt; 3, so one download makes at most four attempts.
    /// </summary>
    public static readonly int RETRY_LIMIT = 3;

    // Httpクライアントのプロパティ
    private static readonly HttpClient client = new HttpClient();
    public static string baseUrl = "http://localhost:8100/";
    private static AuthenticationHeaderValue? header;

    /// <summary>
    /// Runs once, before the class is first used; SecurityProtocol is a process-wide setting.
    /// </summary>
    static HttpHelper()
    {
        // 参考: http://msdn.microsoft.com/ja-jp/library/system.net.servicepointmanager.securityprotocol(VS.90).aspx
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// soundデータを探す
    /// </summary>
    /// <returns></returns>
    public static DataResponseJson GetSveData()
    {
        // .Result blocks the calling thread until the headers arrive; the body is read separately
        // by waitForContent.
        var response = GetAsync(API_DATA).Result;
        var responseString = waitForContent(response).Result;

        // Any non-200 status, including the synthetic 503 for a failed connection, yields an empty
        // DataResponseJson rather than an exception.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            return new DataResponseJson();
        }

        // The body is deserialized only for a 200 response.
        return JsonConvert.DeserializeObject<DataResponseJson>(responseString)!;
    }

    /// <summary>
    /// プロンプトと文章をAIに送り、その返答を取得する
    /// </summary>
    /// <param name="text">依頼する文章</param>
    /// <param name="prompt">プロンプト</param>
    /// <returns>返答（200以外は空文字）</returns>
    public static string PostPrompt(string text, string prompt)
    {
        // The dictionary is serialized as a JSON object with the keys "text" and "prompt".
        var response = PostAsync(API_PROMPT, new Dictionary<string, string> { { "text", text }, { "prompt", prompt } }).Result;
        var responseString = waitForContent(response).Result;

        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            return "";
        }

        // The body is returned as raw text without JSON parsing.
        return responseString;
    }

    /// <summary>
    /// GETメソッドを実行する
    /// </summary>
    /// <param name="route"></param>
    /// <param name="withProgresss"></param>
    /// <param name="cancelToken"></param>
    /// <returns></returns>
    private static async Task<HttpResponseMessage> GetAsync(string route, bool withProgresss = false, CancellationToken cancelToken = new())
    {
        try
        {
            // ResponseHeadersRead completes once the headers arrive, leaving the content to be
            // read later.
            var response = await client.GetAsync(baseUrl + route, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
            return response;
        }
        catch (Exception)
        {
            // Every exception, cancellation included, becomes a 503 with empty content, so callers
            // never see exceptions from this method.
            return MakeFailResponse();
        }
    }

    /// <summary>
    /// GETメソッドを実行する(再開可能な形式)
    /// </summary>
    /// <param name="route"></param>
    /// <param name="withProgresss"></param>
    /// <param name="cancelToken"></param>
    /// <returns></returns>
    private static async Task<HttpResponseMessage> GetAsyncResumable(string route, long currentBytes, bool withProgresss = false, CancellationToken cancelToken = new())
    {
        try
        {
            using var client = new HttpClient();
            client.DefaultRequestVersion = System.Net.HttpVersion.Version11;

            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + route);
            // This sends "bytes=currentBytes-", asking for everything from that offset to the end;
            // with 0 it requests the whole file.
            request.Headers.Range = new RangeHeaderValue(currentBytes, null);
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
            return response;
        }
        catch (Exception)
        {
            return MakeFailResponse();
        }
    }

    /// <summary>
    /// POSTメソッドを実行する
    /// </summary>
    /// <param name="route"></param>
    /// <param name="content"></param>
    /// <param name="cancelToken"></param>
    /// <returns></returns>
    private static async Task<HttpResponseMessage> PostAsync(string route, Dictionary<string, string> content, CancellationToken cancelToken = new())
    {
        try
        {
            // The content is sent as UTF-8 JSON with the content type application/json.
            var stringContent = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
            var response = await client.PostAsync(baseUrl + route, stringContent, cancelToken).ConfigureAwait(false);
            return response;
        }
        catch (Exception)
        {
            return MakeFailResponse();
        }
    }

    /// <summary>
    /// ネットワークエラーを返す
    /// </summary>
    /// <returns></returns>
    private static HttpResponseMessage MakeFailResponse()
    {
        // The empty StringContent lets waitForContent read "" from a failure response just as it
        // reads a real body.
        return new HttpResponseMessage()
        {
            StatusCode = System.Net.HttpStatusCode.ServiceUnavailable,
            Content = new StringContent("")
        };
    }

    /// <summary>
    /// レスポンスの文字列を取得する
    /// </summary>
    /// <param name="response"></param>
    /// <param name="cancelToken"></param>
    /// <returns></returns>
    private static async Task<string> waitForContent(HttpResponseMessage response, CancellationToken cancelToken = new())
    {
        var result = await response.Content.ReadAsStringAsync(cancelToken);
        return result;
    }

    /// <summary>
    /// ダウンロードの進捗を通知する
    /// </summary>
    /// <param name="url"></param>
    /// <param name="route"></param>
    /// <param name="progress"></param>
    /// <param name="cancelToken"></param>
    /// <returns></returns>
    public static async Task<HttpResponseMessage> PostDownloadProgress(string url, string route, List<FileDownloadProgressJson> progress, CancellationToken cancelToken = new())
    {
        try
        {
            var stringContent = new StringContent(JsonConvert.SerializeObject(progress), Encoding.UTF8, "application/json");
            // The target is the caller's url plus route, not baseUrl; the progress list is sent as
            // a JSON array.
            var response = await client.PostAsync(url + route, stringContent, cancelToken).ConfigureAwait(false);
            return response;
        }
        catch (Exception)
        {
            return MakeFailResponse();
        }
    }

    /// <summary>
    /// スマホからダウンロードを試みる
    /// </summary>
    /// <param name="deviceUuid">デバイスUUID</param>
    /// <param name="route">APIパス</param>
    /// <param name="fileUuid">対象ファイル一意パス</param>
    ///<param name="fileName">ファイルパス</param>
    /// <param name="checksum">ファイルのハッシュ値</param>
    /// <param name="callbackIndex">進捗コールバックに渡すインデックス</param>
    /// <param name="size">ファイルの予想サイズ</param>
    /// <param name="progressCallback">Progress Bar(index は 0~マルチファイルの場合)</param>
    /// <param name="cancelToken"></param>
    /// <param name="retryCount"></param>
    /// <returns></returns>
    public static async Task<bool> DownloadFile(string deviceUuid, string route, string fileUuid, string fileName, string checksum, int callbackIndex, long size, Action<int, double, string>? progressCallback = null, CancellationToken cancelToken = new CancellationToken(), int retryCount = 0)
    {
        try
        {
            var fileInfo = PathHelper.GetFileInfo(deviceUuid, fileUuid, fileName);
            // When no file exists yet, totalRead is 0 and the request starts at the first byte.
            var totalRead = fileInfo?.Length ?? 0;

            // 既にDLされてたらバイパス
            if (fileInfo != null)
            {
                var downloadedChecksum = FileInfoToChecksum(fileInfo);

                // If the bytes on disk already have the expected size and hash, progress is
                // reported as 1 (complete) and no request is sent.
                if (ChecksumMatch(totalRead, size, downloadedChecksum, checksum))
                {
                    if (progressCallback != null)
                    {
                        progressCallback(callbackIndex, 1, MakeSizeProgressString(totalRead, size));
                    }
                    return true;
                }
            }

            using var client = new HttpClient();
            client.DefaultRequestVersion = System.Net.HttpVersion.Version11;

            // The range starts at the current file length, so only the missing tail is requested.
            using var response = await GetAsyncResumable(route, totalRead, true, cancelToken);
            if (!response.IsSuccessStatusCode)
            {
                // Any failed status, including the synthetic 503, triggers a retry; once
                // retryCount reaches the limit the result is false.
                return retryCount < RETRY_LIMIT && await DownloadFile(deviceUuid, route, fileUuid, fileName, checksum, callbackIndex, size, progressCallback, cancelToken, retryCount + 1);
            }

            // For a range response this is the length of the remaining part, not of the whole
            // file.
            var totalBytes = response.Content.Headers.ContentLength;
            if (totalBytes == null)
            {
                // A response without a Content-Length fails at once, without a retry.
                return false;
            }

            using var downloadStream = await response.Content.ReadAsStreamAsync(cancelToken);

            // 既にあるバイトの後ろに追記（再開時はその続きから届く）
            using var fileStream = new FileStream(PathHelper.GetTempFilePathForDevice(deviceUuid, fileUuid, fileName), FileMode.Append, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            var totalReadThisAttempt = 0L;
            int bytesRead;

            // Reads 8192-byte chunks until ReadAsync returns 0 at the end of the stream.
            while ((bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length, cancelToken)) != 0)
            {
                // Example: with 1000 bytes already on disk and a Content-Length of 3000, after 500
                // bytes in this attempt totalRead is 1500 and the fraction is 1500 / (3000 + 1500
                // - 500) = 0.375.
                totalRead += bytesRead;
                totalReadThisAttempt += bytesRead; // 今回の接続で読み込んだ量を記録（進捗がない場合の無限ループ防止）

                await fileStream.WriteAsync(buffer, 0, bytesRead, cancelToken);

                // totalRead includes the resume offset and totalBytes is only the length of this
                // response, so the offset is added to the total as well.
                var percentage = (double)totalRead / (totalBytes.Value + totalRead - totalReadThisAttempt);
                if (progressCallback != null)
                {
                    progressCallback(callbackIndex, percentage, MakeSizeProgressString(totalRead, size));
                }
            }

            // Flushes the remaining buffered bytes and releases the exclusive handle before the
            // file is checked below.
            fileStream.Close();

            // もし途中切断で何も読み込めてなければ終了
            if (totalReadThisAttempt == 0 && retryCount < RETRY_LIMIT)
            {
                return await DownloadFile(deviceUuid, route, fileUuid, fileName, checksum, callbackIndex, size, progressCallback, cancelToken, retryCount + 1);
            }

            // The file info is fetched again because the length read earlier is now stale.
            fileInfo = PathHelper.GetFileInfo(deviceUuid, fileUuid, fileName);
            var newChecksum = FileInfoToChecksum(fileInfo);
            // totalRead counts both the earlier bytes and the new ones, so it must equal the
            // expected size exactly.
            return ChecksumMatch(totalRead, size, newChecksum, checksum);
        }
        catch (IOException)
        {
            // Only IOException is retried here; other exceptions, such as cancellation while the
            // stream is read, reach the caller.
            return retryCount < RETRY_LIMIT && await DownloadFile(deviceUuid, route, fileUuid, fileName, checksum, callbackIndex, size, progressCallback, cancelToken, retryCount + 1);
        }
    }

    /// <summary>
    /// ファイルハッシュ値の計算
    /// </summary>
    /// <param name="info"></param>
    /// <returns></returns>
    private static string FileInfoToChecksum(FileInfo? info)
    {
        if (info == null)
        {
            // A missing file yields an empty string instead of a hash.
            return "";
        }

        using var hashData = info.OpenRead();
        using var md5 = MD5.Create();
        // Produces 32 lowercase hex digits; the comparison with the expected checksum is
        // case-sensitive, so it must be in the same form.
        return Convert.ToHexString(md5.ComputeHash(hashData)).ToLowerInvariant();
    }

    /// <summary>
    /// ファイル整合生検査
    /// </summary>
    /// <param name="downloadedSize"></param>
    /// <param name="originalSize"></param>
    /// <param name="downloadedCheckusm"></param>
    /// <param name="originalChecksum"></param>
    /// <returns></returns>
    private static bool ChecksumMatch(long downloadedSize, long originalSize, string downloadedCheckusm, string originalChecksum)
    {
        // Both the size and the hash must match; a correct size with a different hash still fails.
        return (downloadedSize == originalSize) && (downloadedCheckusm == originalChecksum);
    }

    /// <summary>
    /// ダウンロードサイズの文字列生成
    /// </summary>
    /// <param name="totalRead"></param>
    /// <param name="size"></param>
    /// <returns></returns>
    private static string MakeSizeProgressString(long totalRead, long size)
    {
        return BytesToString(totalRead) + " / " + BytesToString(size);
    }

    /// <summary>
    /// メモリサイズの単位変換
    /// </summary>
    /// <param name="byteCount"></param>
    /// <returns></returns>
    private static string BytesToString(long byteCount)
    {
        string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
        if (byteCount == 0)
        {
            // Zero is handled here because Math.Log(0) is negative infinity and could not pick a
            // unit.
            return "0" + suf[0];
        }
        long bytes = Math.Abs(byteCount);
        // The base-1024 logarithm picks the unit: for 1536, log1024(1536) is about 1.06, so place
        // is 1, which is KB.
        int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        // Continuing the example, 1536 / 1024 = 1.5 after rounding to one decimal place.
        double num = Math.Round(bytes / Math.Pow(1024, place), 1);
        // The sign is restored after working on the absolute value, giving "1.5KB" in the example;
        // ToString follows the current culture, so the decimal separator can differ.
        return (Math.Sign(byteCount) * num).ToString() + suf[place];
    }
}
