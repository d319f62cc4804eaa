/*
 * Hosts a small Kestrel web server on every network interface so a client can fetch files held by
 * the uploader, guarded by a per-instance bearer token and the UI's file-transfer permission. The
 * constructor builds the app on port 15002, and AsyncStart or ThreadProc then runs it. If a run
 * throws an IOException, the port is moved up, the app is rebuilt and the run is tried again.
 * GetAddress and GetToken supply what a client needs to reach the server and authorize, and
 * IsStarted reports once Kestrel has signalled startup.
 */
using static TalkMouseUiCore.FileUploader;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TalkMouseUiCore
{
    public class HttpServerThread
    {
        private WebApplication app;
        private UiHandler uiRef;
        private int port;
        private bool isStarted;
        private string token;

        public static readonly int INITIAL_PORT = 15002;
        private const int MAX_PORT = 65535;

        public HttpServerThread(ref UiHandler uiRef)
        {
            this.uiRef = uiRef;
            // A fresh random GUID for each instance; clients must present it as the bearer token
            // on download requests.
            token = Guid.NewGuid().ToString();
            Initialize(INITIAL_PORT);
        }

        private void Initialize(int port)
        {
            this.port = port;
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.ListenAnyIP(port);
            });

            app = builder.Build();
            app.MapGet("/", (HttpRequest request) =>
            {
                return Results.Ok("Hello World!");
            });
            app.MapGet("/download/{uuid}", (HttpRequest request, string uuid) =>
            {
                return GetDownloadFile(request, uuid);
            });

            // Sets the flag once the host reports startup; nothing here resets it, so it stays
            // true across rebuilds on a new port.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                isStarted = true;
            });
        }

        public void IncrementPort()
        {
            port = port + 1;
            // The wrap test uses >=, so 65535 itself is never used: 65534 + 1 gives 65535, which
            // resets to 15002.
            if (port >= MAX_PORT)
            {
                port = INITIAL_PORT;
            }
        }

        public string GetAddress()
        {
            return $"{GetIp4Address()}:{port}";
        }

        private string GetIp4Address()
        {
            foreach (var ipAddress in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    return "http://" + ipAddress.ToString();
                }
            }
            return "http://0.0.0.0";
        }

        public bool IsStarted()
        {
            return isStarted;
        }

        public async Task AsyncStart(CancellationToken cancelToken)
        {
            try
            {
                await app.RunAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                // NOP
            }
            catch (IOException)
            {
                // Each IOException moves to the next port and rebuilds the app before retrying, so
                // this recurses until a run succeeds, is cancelled or fails another way.
                IncrementPort();
                Initialize(port);
                await AsyncStart(cancelToken);
            }
        }

        public void ThreadProc()
        {
            try
            {
                app.Run();
            }
            catch (IOException)
            {
                IncrementPort();
                Initialize(port);
                ThreadProc();
            }
        }

        public string GetToken()
        {
            return token;
        }
        
        public void GetUrls()
        {
            var url = app.Urls;
        }

        private List<FileUploadInfo> GetDownload()
        {
            return uiRef.uploaderRef.GetUploadFiles();
        }

        private IResult GetDownloadFile(HttpRequest request, string uuid)
        {
            if (!IsAuthenticated(request))
            {
                return Results.Unauthorized();
            }
            if (!uiRef.HasFileTransferPermission())
            {
                return Results.Unauthorized();
            }

            // Checks run in order: token, permission, known uuid, file on disk, then Suspended
            // status; the first failure decides the response.
            FileUploadInfo info = uiRef.uploaderRef.GetInfoByUuid(uuid);
            if (info == null)
            {
                return Results.NotFound();
            }
            if (!File.Exists(info.path))
            {
                return Results.NotFound();
            }
            // Only files whose status text matches Suspended are served; any other status answers
            // 404, like an unknown uuid.
            if (info.status.Value.ToString() != UploadStatus.Suspended.Value.ToString())
            {
                return Results.NotFound();
            }

            string? contentType = null;
            // If the extension is unknown, contentType stays null and is passed on as is.
            new FileExtensionContentTypeProvider().TryGetContentType(info.path, out contentType);
            return Results.File(
                    new FileStream(info.path, FileMode.Open, FileAccess.Read),
                    contentType,
                    info.name
                );
        }

        private bool IsAuthenticated(HttpRequest request)
        {
            if (!request.Headers.ContainsKey("Authorization"))
            {
                return false;
            }

            var temp = request.Headers.Authorization;
            string tempToken = temp.ToString() ?? "";
            // Strips every "Bearer " occurrence, not just a leading one, before the exact
            // comparison with the token.
            tempToken = tempToken.Replace("Bearer ", "");

            return token == tempToken;
        }
    }
}
