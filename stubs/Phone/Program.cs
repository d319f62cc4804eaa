// 代役: スマホ（デバイス）。Windows で試すための小さなコンソール版。
// 使い方: PhoneStandIn <pc-ip> <action-port> [folder]
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

if (args.Length < 2) { Console.WriteLine("使い方: PhoneStandIn <pc-ip> <action-port> [folder]"); return; }
var folder = Path.GetFullPath(args.Length > 2 ? args[2] : ".");
Console.OutputEncoding = Encoding.UTF8;
var utf8 = new UTF8Encoding(false);

// HTTP サーバー（PC はここからダウンロードし、進捗やプロンプトを送ってくる）
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:8100");
var app = builder.Build();

// ファイル配信。"Range: bytes=N-" なら 206 で N 以降を返す
app.MapGet("/{**name}", (string name) =>
{
    var path = Path.Combine(folder, name);
    return File.Exists(path) ? Results.File(path, enableRangeProcessing: true) : Results.NotFound();
});

// 返事は受け取った prompt と text から作る
app.MapPost("/prompt", async (HttpRequest req) =>
{
    var json = JsonNode.Parse(await new StreamReader(req.Body, utf8).ReadToEndAsync());
    return Results.Text($"{json?["prompt"]}\n{json?["text"]}", "text/plain; charset=utf-8");
});

// それ以外の POST はダウンロード進捗（JSON 配列）
app.MapPost("/{**route}", async (HttpRequest req) =>
{
    Console.WriteLine("progress: " + await new StreamReader(req.Body, utf8).ReadToEndAsync());
    return Results.Ok();
});

await app.StartAsync();

// PC のアクションポートへ TCP 接続
using var tcp = new TcpClient();
tcp.Connect(args[0], int.Parse(args[1]));
var stream = tcp.GetStream();

// PC から届いた行（"\n" 区切りの JSON 配列）をそのまま表示
_ = Task.Run(() =>
{
    using var reader = new StreamReader(stream, utf8);
    while (reader.ReadLine() is { } line) Console.WriteLine(line);
});

// 標準入力の 1 行を 1 メッセージとして送る。標準入力が閉じたら終了
while (Console.ReadLine() is { } input)
{
    stream.Write(utf8.GetBytes(input + "\n"));
}
await app.StopAsync();
