using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TalkMouseUiCore;

/// <summary>
/// HttpHelper.baseUrl は共有なので、このコレクションのテストは順に走らせる。
/// </summary>
[CollectionDefinition("HttpHelper", DisableParallelization = true)]
public class HttpHelperCollection { }

[Collection("HttpHelper")]
public class HttpTests : IDisposable
{
    private readonly string device = "test-" + Guid.NewGuid();
    private readonly string fileUuid = Guid.NewGuid().ToString();
    private readonly byte[] data = RandomNumberGenerator.GetBytes(200_000);
    private int requests = 0;

    public void Dispose()
    {
        var folder = Path.Combine(Path.GetTempPath(), "TalkMouse", device);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// 127.0.0.1 の空きポートでスマホ側のサーバーを立てる。
    /// </summary>
    private static async Task<WebApplication> StartPhone(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        HttpHelper.baseUrl = app.Urls.First() + "/";
        return app;
    }

    /// <summary>
    /// "Range: bytes=N-" に N 以降を返す。cutFirst なら最初の応答を半分で切る。
    /// </summary>
    private Task<WebApplication> StartFileServer(bool cutFirst = false)
    {
        return StartPhone(app => app.MapGet("/file", async (HttpContext ctx) =>
        {
            requests++;
            var from = (int)(ctx.Request.GetTypedHeaders().Range?.Ranges.First().From ?? 0);
            var body = data[from..];
            ctx.Response.StatusCode = from > 0 ? 206 : 200;
            ctx.Response.ContentLength = body.Length;
            if (cutFirst && requests == 1)
            {
                await ctx.Response.Body.WriteAsync(body.AsMemory(0, body.Length / 2));
                await ctx.Response.Body.FlushAsync();
                ctx.Abort();
                return;
            }
            await ctx.Response.Body.WriteAsync(body);
        }));
    }

    private string Checksum(byte[] bytes) => Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();

    private string DownloadedChecksum() => Checksum(File.ReadAllBytes(PathHelper.GetFileInfo(device, fileUuid, "data.bin")!.FullName));

    [Fact]
    public async Task WholeDownloadLandsInTheDeviceTempPathAndReportsProgress()
    {
        await using var phone = await StartFileServer();
        var progress = new List<double>();

        Assert.True(await HttpHelper.DownloadFile(device, "file", fileUuid, "data.bin", Checksum(data), 0, data.Length, (i, p, s) => progress.Add(p)));

        Assert.Equal(Checksum(data), DownloadedChecksum());
        Assert.Equal(Path.Combine(Path.GetTempPath(), "TalkMouse", device, fileUuid, "data.bin"), PathHelper.GetTempFilePathForDevice(device, fileUuid, "data.bin"));
        Assert.NotEmpty(progress);
        Assert.Equal(1, progress.Last());
    }

    [Fact]
    public async Task CutDownloadResumesAfterTheBytesAlreadyThere()
    {
        await using var phone = await StartFileServer(cutFirst: true);

        Assert.True(await HttpHelper.DownloadFile(device, "file", fileUuid, "data.bin", Checksum(data), 0, data.Length));

        Assert.Equal(2, requests);
        Assert.Equal(Checksum(data), DownloadedChecksum());
    }

    [Fact]
    public async Task ChecksumDecidesAndCompleteFileIsNotFetchedAgainThenMoves()
    {
        await using var phone = await StartFileServer();

        Assert.False(await HttpHelper.DownloadFile(device, "file", fileUuid, "data.bin", "0123456789abcdef0123456789abcdef", 0, data.Length));
        Assert.True(await HttpHelper.DownloadFile(device, "file", fileUuid, "data.bin", Checksum(data), 0, data.Length));
        Assert.Equal(1, requests);

        var destination = Directory.CreateTempSubdirectory().FullName;
        PathHelper.MoveDownloadedFile(destination, device, fileUuid, "data.bin");
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(destination, "data.bin")));
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "TalkMouse", device, fileUuid)));
        Directory.Delete(destination, true);
    }

    [Fact]
    public async Task PromptReplyComesFromTheServerAndIsEmptyWithoutOne()
    {
        var phone = await StartPhone(app => app.MapPost("/prompt", async (HttpRequest request) =>
        {
            var body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Text($"{body["prompt"]}:{body["text"]}");
        }));

        Assert.Equal("要約して:本文です", AiHelper.ExecutePrompt("本文です", "要約して"));

        await phone.DisposeAsync();
        Assert.Equal("", AiHelper.ExecutePrompt("本文です", "要約して"));
    }

    [Fact]
    public async Task FileServerRunsAndDownloadsNeedItsBearerToken()
    {
        UiHandler? ui = null;
        var server = new HttpServerThread(ref ui!);
        using var stop = new CancellationTokenSource();
        var running = server.AsyncStart(stop.Token);
        while (!server.IsStarted()) await Task.Delay(50);

        var port = new Uri(server.GetAddress()).Port;
        using var client = new HttpClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"http://127.0.0.1:{port}/")).StatusCode);

        // /download/{uuid} の処理は FileUploader（WPF の Window）を読み込むので、ここではその前のトークン確認を呼ぶ
        var isAuthenticated = typeof(HttpServerThread).GetMethod("IsAuthenticated", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Check(string? header)
        {
            var request = new DefaultHttpContext().Request;
            if (header != null) request.Headers.Authorization = header;
            return (bool)isAuthenticated.Invoke(server, [request])!;
        }
        Assert.False(Check(null));
        Assert.False(Check("Bearer " + Guid.NewGuid()));
        Assert.True(Check("Bearer " + server.GetToken()));

        stop.Cancel();
        await running;
    }
}
