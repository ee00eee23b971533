using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

#pragma warning disable CA1416

namespace Garlavex.PnS.Service;

/// <summary>
/// RallaNoService: 在 127.0.0.1:ApiPort 上应答 SDK 的控制面 (HTTP/JSON), 每个请求须带内部 API 头。
/// </summary>
internal static class Program
{
    internal static async Task<int> Boot(string[] args)
    {
        string configPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config", "PnSConfig.xml");
        string key = PnSControlPlane.InternalApiHeaderValue;
        if (key.Length == 0)
        {
            // Without a preset header value, a new key is generated and written on every boot.
            key = CreateInternalApiKey();
        }

        var device = new PnSIoDevice(PnSIoDevice.LoadRecords(configPath));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + PnSControlPlane.ApiPort + "/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            Console.Error.WriteLine("控制面端口 " + PnSControlPlane.ApiPort + " 无法监听 (已有服务实例在运行?): " + ex.Message);
            // Exit code 2 means the control port could not be bound, e.g. another instance holds
            // it.
            return 2;
        }
        Console.WriteLine("RallaNoService 控制面已监听 127.0.0.1:" + PnSControlPlane.ApiPort + " (Ctrl+C 退出)");

        using var stop = new CancellationTokenSource();
        Action<PosixSignalContext> onSignal = context =>
        {
            // Cancelling the default signal action keeps the process alive, so the loop can end
            // and stop the device.
            context.Cancel = true;
            stop.Cancel();
        };
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);
        // Stopping the listener makes the pending GetContextAsync throw. That is treated as
        // shutdown only when cancellation was requested; any other exception leaves Boot.
        using var closing = stop.Token.Register(listener.Stop);
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                break;
            }
            // Each request runs on the thread pool unawaited; PnSIoDevice locks its own state.
            _ = Task.Run(() => Serve(context, key, device));
        }

        device.Stop();
        listener.Close();
        Console.WriteLine("RallaNoService 已停止");
        return 0;
    }

    /// <summary>64 hex characters from a CSPRNG in &lt;base&gt;/config/.internal-api, mode 0600.</summary>
    private static string CreateInternalApiKey()
    {
        string directory = Path.Combine(AppContext.BaseDirectory, "config");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, ".internal-api");
        // 32 random bytes give 64 lower-case hex characters.
        string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        };
        using (var writer = new StreamWriter(path, options))
        {
            writer.Write(key);
        }
        // UnixCreateMode applies only to a new file. FileMode.Create on an existing file keeps its
        // old mode, so the mode is set again.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Console.WriteLine("已生成控制面密钥: " + path);
        return key;
    }

    private static void Serve(HttpListenerContext context, string key, PnSIoDevice device)
    {
        try
        {
            // Ordinal, case-sensitive match. A missing header reads as null and fails.
            if (!string.Equals(context.Request.Headers[PnSControlPlane.InternalApiHeaderName], key, StringComparison.Ordinal))
            {
                Reply(context, 401, new PnSServiceReply { Rc = (int)PnSErrorCode.InvalidHandle, Error = "缺少或错误的控制面密钥头" });
                return;
            }

            // The query string is ignored; only method and path pick the handler.
            string route = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
            object body = route switch
            {
                "GET /status" => device.Status(),
                "POST /start" => device.Start(),
                "POST /stop" => device.Stop(),
                "GET /diag" => device.Snapshot(),
                "GET /alarms" => device.Alarms(history: false),
                "GET /alarms/history" => device.Alarms(history: true),
                "GET /records" => device.Records,
                "GET /license" => new PnSLicenseReply { Status = (int)PnSAuthorization.LicenseStatus },
                _ => null,
            };
            if (body == null)
            {
                Reply(context, 404, new PnSServiceReply { Rc = (int)PnSErrorCode.NotFound, Error = "未知请求: " + route });
                return;
            }
            Reply(context, 200, body);
        }
        catch (Exception ex)
        {
            string stack = ex.StackTrace ?? string.Empty;
            Trace.TraceError("[Garlavex.PnS.Service.Program] 控制面请求处理失败: {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, stack.Length > 500 ? stack.Substring(0, 500) : stack);
            try
            {
                // If the error reply cannot be written either, the connection is aborted.
                Reply(context, 500, new PnSServiceReply { Rc = (int)PnSErrorCode.NativeError, Error = ex.Message });
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }
    }

    private static void Reply(HttpListenerContext context, int statusCode, object body)
    {
        // Serialized as its runtime type, so every property of the concrete reply is written.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType());
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = json.Length;
        context.Response.OutputStream.Write(json, 0, json.Length);
        context.Response.Close();
    }
}
