/*
 * Drives an IO device through an HTTP control plane and exchanges its cyclic I/Q data through a
 * process image mapped in this process. RallaNo sends start, stop, status, diagnostic, alarm and
 * record requests through one shared static HttpClient via Request. Start maps a PnSSharedImage
 * and launches a background monitor thread that polls the image header and the service status and
 * raises PnSEvents on each change. Every read or change of the _image field happens under the
 * _imageGate lock, and Stop and Dispose end the monitor before unmapping. PnSAddress parses I/Q
 * address text such as I0.0 or IW4, PnSErrorCodeMap turns native return codes into PnSErrorCode,
 * and PnSErrorCodeInfo turns raw runtime codes into enum values and messages.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Garlavex.PnS;

/// <summary>
/// RallaNo SDK 主入口: 经控制面 (服务) 查询状态与启停 IO 设备, 周期 I/Q 过程数据在本进程自己映射的过程映像上读写。
/// </summary>
public sealed class RallaNo : IDisposable
{
    /// <summary>
    /// Used by Connect() and by every static status query; those queries always go to this address,
    /// whatever host was given to Connect(host, port).
    /// </summary>
    private const string DefaultHost = "127.0.0.1";
    /// <summary>
    /// Pause between monitor passes; each pass also makes one status request, so a pass lasts at
    /// least this long plus that request.
    /// </summary>
    private const int MonitorPeriodMs = 50;
    /// <summary>
    /// One client is shared by all instances and static queries; Request calls it synchronously, so
    /// an unanswered request blocks its caller for up to 15 seconds before it becomes
    /// ServiceUnreachable.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Guards both last-error fields; LastError and LastErrorCode take the lock separately, so a
    /// caller reading both can get text and code from two different failures.
    /// </summary>
    private static readonly object LastErrorGate = new object();
    private static string _lastError = "";
    private static PnSErrorCode _lastErrorCode = PnSErrorCode.Success;

    private readonly string _host;
    private readonly int _port;
    /// <summary>Guards the mapping, so no reader touches a view that Stop or Dispose is unmapping.</summary>
    private readonly object _imageGate = new object();
    /// <summary>
    /// Null until Start maps successfully, and null again after Stop or Dispose; the instance read
    /// and write methods treat null as not connected.
    /// </summary>
    private PnSSharedImage _image;
    /// <summary>
    /// Created by StartMonitor after a successful mapping and cleared by StopMonitor.
    /// </summary>
    private Thread _monitor;
    /// <summary>
    /// volatile so the monitor thread sees a flag set by another thread at its next loop check.
    /// </summary>
    private volatile bool _monitorStop;

    /// <summary>
    /// Controller's view of the image: Output is what the controller sends (the device's I),
    /// Input is what it receives (the device's Q).
    /// </summary>
    internal enum AddressKind
    {
        Input,
        Output,
    }

    /// <summary>
    /// Private so that instances come only from Connect, which probes the service right after
    /// construction.
    /// </summary>
    private RallaNo(string host, int port)
    {
        _host = host;
        _port = port;
        // Built once with a back reference, so the same ProcessData object follows this instance
        // across Stop and a later Start.
        ProcessData = new PnSProcessData(this);
    }

    /// <summary>控制面是否就绪 (Linux: 等端口可连接, 不代为启动服务)。不抛, 原因见 <see cref="LastError"/>。</summary>
    public static bool IsServiceReady
    {
        get
        {
            // A failure is recorded in the static last-error fields as ServiceUnreachable instead
            // of being thrown.
            if (PnSControlPlane.EnsureReady(out string error))
            {
                return true;
            }
            SetLastError(PnSErrorCode.ServiceUnreachable, error);
            return false;
        }
    }

    /// <summary>
    /// Each of these properties sends its own status request to DefaultHost, so two read in a row
    /// can reflect different service states; on failure they give false, None, empty text or 0 and
    /// record the cause in LastError.
    /// </summary>
    public static bool ServiceConnected => QueryStatus()?.Connected ?? false;
    public static PnSState ServiceState => QueryStatus() is { } status ? (PnSState)status.State : PnSState.None;
    public static string ServiceWaitReason => QueryStatus()?.WaitReason ?? "";
    public static string ServiceStatusMessage => QueryStatus()?.Message ?? "";
    /// <summary>服务端原始运行时错误码 (PnSRuntimeErrorCode 的原始值); 服务不应答时为 0。</summary>
    public static int ErrorCodeRaw => QueryStatus()?.ErrorCode ?? 0;

    /// <summary>静态状态查询最近一次失败的原因。</summary>
    public static string LastError
    {
        get { lock (LastErrorGate) return _lastError; }
    }

    public static PnSErrorCode LastErrorCode
    {
        get { lock (LastErrorGate) return _lastErrorCode; }
    }

    /// <summary>
    /// Uses the local default host and the control-plane port.
    /// </summary>
    public static RallaNo Connect() => Connect(DefaultHost, PnSControlPlane.ApiPort);

    /// <summary>连接控制面; 服务不应答时抛 <see cref="PnSServiceException"/>。</summary>
    public static RallaNo Connect(string host, int port)
    {
        // The instance is built before the probe; if the probe throws, the instance is dropped,
        // and it has mapped nothing and started no thread.
        var driver = new RallaNo(host, port);
        // The reply is discarded: only reachability matters here, and any failure leaves Connect
        // as a PnSServiceException.
        Request<PnSServiceStatus>(host, port, HttpMethod.Get, "status");
        return driver;
    }

    /// <summary>服务端最近一次应答的错误文本 (启动被拒原因等)。</summary>
    public string LastServiceError { get; private set; } = "";

    public bool Attached
    {
        get { lock (_imageGate) return _image != null && _image.IsMapped; }
    }

    /// <summary>
    /// Reads only the mapped header; false before Start or after Stop, with no service call.
    /// </summary>
    public bool IsRunning => WithImage(image => image.DriverState == (uint)PnSState.DataExchange, false);

    /// <summary>主站是否已连接 (过程映像头)。</summary>
    public bool Connected => WithImage(image => image.Connected, false);

    public PnSProcessData ProcessData { get; }

    public PnSEvents Events { get; } = new PnSEvents();

    /// <summary>
    /// A new view object on each access; it holds only the owner, so its properties always read
    /// live values.
    /// </summary>
    public PnSDiagnostics Diagnostics => new PnSDiagnostics(this);

    /// <summary>请服务启动 IO 设备, 再在本进程映射过程映像。</summary>
    public PnSErrorCode Start()
    {
        // The service is asked first, and a non-Success Rc returns before anything is mapped
        // locally.
        try
        {
            PnSServiceReply reply = Request<PnSServiceReply>(HttpMethod.Post, "start");
            // Stored even on success, so a successful start resets LastServiceError to the reply's
            // text, usually empty.
            LastServiceError = reply.Error ?? "";
            if (reply.Rc != (int)PnSErrorCode.Success)
            {
                return (PnSErrorCode)reply.Rc;
            }
        }
        catch (PnSServiceException ex)
        {
            LastServiceError = ex.Message;
            return ex.ErrorCode;
        }

        // The image can only be mapped on the service's own machine; for a remote host the device
        // has already been started on the service side when NotSupported comes back.
        if (!PnSControlPlane.IsLocalHost(_host))
        {
            LastServiceError = "过程映像只能在服务所在本机映射 (host=" + _host + ")";
            return PnSErrorCode.NotSupported;
        }

        lock (_imageGate)
        {
            // A second Start on a mapped instance returns Success without remapping or starting a
            // second monitor thread.
            if (_image != null)
            {
                return PnSErrorCode.Success;
            }
            var image = new PnSSharedImage();
            try
            {
                // PnSKernelBusyException becomes Busy and InvalidOperationException becomes
                // NotConnected; any other exception leaves Start.
                image.Map();
            }
            catch (PnSKernelBusyException ex)
            {
                LastServiceError = ex.Message;
                return PnSErrorCode.Busy;
            }
            catch (InvalidOperationException ex)
            {
                LastServiceError = ex.Message;
                return PnSErrorCode.NotConnected;
            }
            // Published only after Map succeeded, so no other thread sees an image that failed to
            // map.
            _image = image;
        }
        // Started outside the lock; the loop takes _imageGate itself on each pass.
        StartMonitor();
        return PnSErrorCode.Success;
    }

    /// <summary>解除本进程映射, 再请服务停止 IO 设备。</summary>
    public PnSErrorCode Stop()
    {
        // The monitor stops first so it neither polls nor raises events during shutdown; unmapping
        // then makes local reads return NotConnected or their fallback before the service is asked
        // to stop the device.
        StopMonitor();
        Unmap();
        try
        {
            PnSServiceReply reply = Request<PnSServiceReply>(HttpMethod.Post, "stop");
            LastServiceError = reply.Error ?? "";
            // The service's code is returned as given; the local mapping has been released
            // whatever it answers.
            return (PnSErrorCode)reply.Rc;
        }
        catch (PnSServiceException ex)
        {
            LastServiceError = ex.Message;
            return ex.ErrorCode;
        }
    }

    /// <summary>Q 区负载长度 (驱动配置的输出区长度减 3 字节前缀); 未启动为 0。</summary>
    public int OutputLength => WithImage(image =>
    {
        uint area = image.ReadHeader().OutputAreaLength;
        // For example, if the header reports an output area of 67 bytes and PpmSlot1DataOffset is
        // 3, the payload is 64 bytes; an area no larger than the offset gives 0.
        return area > PnSSharedImage.PpmSlot1DataOffset ? (int)area - PnSSharedImage.PpmSlot1DataOffset : 0;
    }, 0);

    /// <summary>自偏移 0 起写 Q。</summary>
    public PnSErrorCode Write(byte[] data) => WriteLinearAreaInternal(AddressKind.Input, 0, data);

    /// <summary>读全部 I。</summary>
    public PnSErrorCode Read(out byte[] data) => ReadArea(PnSAddressArea.Input, out data);

    /// <summary>读 I, 或 Q 的影子 (本机最近写下的输出)。</summary>
    public PnSErrorCode ReadArea(PnSAddressArea area, out byte[] data)
    {
        // data stays null on every failure path.
        data = null;
        // Any other area, such as Memory, is rejected before the lock, so a bad area is reported
        // even without an image.
        if (area != PnSAddressArea.Input && area != PnSAddressArea.Output)
        {
            return PnSErrorCode.InvalidArgument;
        }
        lock (_imageGate)
        {
            if (_image == null)
            {
                return PnSErrorCode.NotConnected;
            }
            // The offset argument is 0 in both calls, so the whole area is returned; Output
            // returns the local shadow of written outputs rather than data received from the
            // controller.
            data = area == PnSAddressArea.Input ? _image.ReadFromPlc(0) : _image.ReadToPlcShadow(0);
            return PnSErrorCode.Success;
        }
    }

    /// <summary>读 I 的一个字节。</summary>
    public byte ByteAt(int offset)
    {
        PnSErrorCode rc = ReadLinearAreaInternal(AddressKind.Output, offset, 1, out byte[] data);
        if (rc != PnSErrorCode.Success)
        {
            throw new InvalidOperationException("读 I 区字节失败: offset=" + offset + ", rc=" + rc);
        }
        return data[0];
    }

    /// <summary>写 Q 的一个字节。</summary>
    public PnSErrorCode SetByteAt(int offset, byte value) => WriteLinearAreaInternal(AddressKind.Input, offset, new[] { value });

    internal PnSErrorCode ReadLinearAreaInternal(AddressKind kind, int offset, int length, out byte[] data)
    {
        data = null;
        // Flips from the controller's view to the device's: AddressKind.Output reads Input (I) and
        // AddressKind.Input reads the Output shadow (Q), then the whole area is sliced.
        PnSErrorCode rc = ReadArea(kind == AddressKind.Output ? PnSAddressArea.Input : PnSAddressArea.Output, out byte[] all);
        if (rc != PnSErrorCode.Success)
        {
            return rc;
        }
        // Checked after the read, so a negative offset on an unstarted instance reports
        // NotConnected rather than InvalidArgument.
        if (offset < 0 || length < 0)
        {
            return PnSErrorCode.InvalidArgument;
        }
        // With an 8-byte area, offset 6 and length 4 need 10 bytes and fail; length 0 at offset 8
        // passes and yields an empty array.
        if (offset + length > all.Length)
        {
            return PnSErrorCode.LengthMismatch;
        }
        data = new byte[length];
        Array.Copy(all, offset, data, 0, length);
        return PnSErrorCode.Success;
    }

    internal PnSErrorCode WriteLinearAreaInternal(AddressKind kind, int offset, byte[] data)
    {
        // The controller's output is the device's I, which the device only reads.
        if (kind == AddressKind.Output)
        {
            return PnSErrorCode.NotSupported;
        }
        // An empty array passes here and succeeds later if the offset is within OutputLength.
        if (data == null || offset < 0)
        {
            return PnSErrorCode.InvalidArgument;
        }
        lock (_imageGate)
        {
            if (_image == null)
            {
                return PnSErrorCode.NotConnected;
            }
            // OutputLength takes _imageGate again on the same thread, which the Monitor lock
            // allows; with a 64-byte payload, 5 bytes at offset 60 need 65 and fail.
            if (offset + data.Length > OutputLength)
            {
                return PnSErrorCode.LengthMismatch;
            }
            // Reached only after both bounds checks, so the write stays inside the payload length
            // that OutputLength reports.
            _image.WriteToPlc(offset, data, 0);
            return PnSErrorCode.Success;
        }
    }

    /// <summary>Live Q payload for OutputsMapping; the pointer is valid until Stop or Dispose.</summary>
    internal bool TryGetLiveOutput(out IntPtr pointer, out int byteCount)
    {
        lock (_imageGate)
        {
            // Both outs are set first because the && skips TryGetLivePayload when _image is null,
            // and C# requires out parameters to be assigned on every path.
            pointer = IntPtr.Zero;
            byteCount = 0;
            return _image != null && _image.TryGetLivePayload(output: true, payloadLength: 0, out pointer, out byteCount);
        }
    }

    /// <summary>服务端诊断快照; 服务不应答时抛 <see cref="PnSServiceException"/>。</summary>
    public PnSDiagSnapshot DiagSnapshot => Request<PnSDiagSnapshot>(HttpMethod.Get, "diag");

    /// <summary>
    /// Alarms, AlarmHistory and Records each send a fresh GET to this instance's host on every
    /// access and can throw PnSServiceException.
    /// </summary>
    public List<PnSAlarmItem> Alarms => Request<List<PnSAlarmItem>>(HttpMethod.Get, "alarms");

    public List<PnSAlarmItem> AlarmHistory => Request<List<PnSAlarmItem>>(HttpMethod.Get, "alarms/history");

    public PnSUserRecords Records => Request<PnSUserRecords>(HttpMethod.Get, "records");

    /// <summary>
    /// IOxS bytes from the image: the input area's IOPS prefix, its trailing IOCS (the controller's
    /// consumer status for Q) and the output area's prefix.
    /// </summary>
    public PnSIoStatus IoStatus
    {
        get
        {
            // All parts are read under one lock so they come from the same mapping.
            lock (_imageGate)
            {
                if (_image == null)
                {
                    // Returned before Start or after Stop, without touching the service.
                    return PnSIoStatus.Empty;
                }
                byte[] inputIops = _image.ReadControllerIops();
                byte[] outputIocs = Array.Empty<byte>();
                byte[] outputIops = Array.Empty<byte>();
                // The input IOCS byte is read at offset inputCount from the payload start, the
                // byte right after the payload; a 64-byte payload puts it at start plus 64.
                bool inputValid = _image.TryGetLivePayload(output: false, payloadLength: 0, out IntPtr input, out int inputCount);
                if (inputValid)
                {
                    outputIocs = new[] { Marshal.ReadByte(input, inputCount) };
                }
                bool outputValid = _image.TryGetLivePayload(output: true, payloadLength: 0, out IntPtr output, out _);
                if (outputValid)
                {
                    // The IOPS prefix is the PpmSlot1DataOffset bytes just before the output
                    // payload, copied by stepping the pointer back by that many bytes.
                    outputIops = new byte[PnSSharedImage.PpmSlot1DataOffset];
                    Marshal.Copy(IntPtr.Subtract(output, outputIops.Length), outputIops, 0, outputIops.Length);
                }
                // The second array argument is always empty here; only the input IOPS, the output
                // IOPS and the IOCS after the input payload are filled.
                return new PnSIoStatus(inputIops, Array.Empty<byte>(), outputIops, outputIocs, inputValid, outputValid);
            }
        }
    }

    public void Dispose()
    {
        // Unlike Stop, Dispose sends no stop request to the service; it only ends the monitor and
        // unmaps, and any exception is traced and swallowed.
        try
        {
            StopMonitor();
            Unmap();
        }
        catch (Exception ex)
        {
            // The stack text is cut to 500 characters to keep the trace entry short.
            string stack = ex.StackTrace ?? string.Empty;
            Trace.TraceError("[Garlavex.PnS.RallaNo] Dispose 失败 (已忽略): {0}: {1}\n{2}",
                ex.GetType().Name, ex.Message, stack.Length > 500 ? stack.Substring(0, 500) : stack);
        }
    }

    private void Unmap()
    {
        lock (_imageGate)
        {
            // Nulling under the lock means readers waiting on the lock then see null and take
            // their not-connected path; a second call finds null and does nothing.
            _image?.Dispose();
            _image = null;
        }
    }

    private T WithImage<T>(Func<PnSSharedImage, T> read, T fallback)
    {
        lock (_imageGate)
        {
            // read runs while the lock is held, so it must not block or wait on another thread
            // that needs _imageGate.
            return _image == null ? fallback : read(_image);
        }
    }

    private void StartMonitor()
    {
        // Reset before the thread starts so a Start after Stop does not inherit the old stop flag.
        _monitorStop = false;
        // A background thread, so it does not keep the process alive at exit.
        _monitor = new Thread(MonitorLoop) { IsBackground = true, Name = "Garlavex.PnS.RallaNo.Events" };
        _monitor.Start();
    }

    private void StopMonitor()
    {
        _monitorStop = true;
        Thread monitor = _monitor;
        // Cleared so a later Start creates a fresh thread instead of reusing the old one.
        _monitor = null;
        // Joining is skipped when called on the monitor thread itself, which would otherwise wait
        // on itself; otherwise the wait is at most 2 seconds and returns even if the thread is
        // still running.
        if (monitor != null && monitor != Thread.CurrentThread)
        {
            monitor.Join(2000);
        }
    }

    /// <summary>Raises each event when its value differs from the last one seen (the first reading counts as a change).</summary>
    private void MonitorLoop()
    {
        // Null means not seen yet, so the first pass raises Connected, Link and State once.
        bool? connected = null, linkUp = null;
        uint? state = null;
        // Null at first as well, so the first pass also raises IoStatus with its initial count.
        int? iopsBad = null;
        // Starts at 0 rather than null, so RaiseError fires on the first pass only if the service
        // reports a nonzero code.
        int errorCode = 0;
        // Stays true once any pass has seen a connection and is passed along with every Connected
        // event.
        bool everConnected = false;
        while (!_monitorStop)
        {
            try
            {
                PnSSharedImage.Header header;
                lock (_imageGate)
                {
                    if (_image == null)
                    {
                        // Once Stop or Dispose has unmapped the image, the thread ends here
                        // without waiting for the stop flag.
                        return;
                    }
                    header = _image.ReadHeader();
                }
                // IoStatus takes the lock again separately, so header and IOxS bytes can come from
                // two moments.
                PnSIoStatus io = IoStatus;
                bool nowConnected = header.Connected != 0;
                everConnected |= nowConnected;
                if (nowConnected != connected)
                {
                    connected = nowConnected;
                    Events.RaiseConnected(nowConnected, everConnected);
                }
                if ((header.LinkUp != 0) != linkUp)
                {
                    linkUp = header.LinkUp != 0;
                    Events.RaiseLink(linkUp.Value);
                }
                if (header.State != state)
                {
                    // On the first pass the previous state is reported as None, and raw values not
                    // defined in PnSState become Unknown.
                    Events.RaiseState(state.HasValue ? ToState(state.Value) : PnSState.None, ToState(header.State));
                    state = header.State;
                }
                // Counts bytes that fail IsGood in the input and output IOPS arrays; the IOCS byte
                // is not counted.
                int bad = CountNotGood(io.InputIops) + CountNotGood(io.OutputIops);
                if (bad != iopsBad)
                {
                    iopsBad = bad;
                    Events.RaiseIoStatus(bad);
                }
                // A failed request throws into the catch and skips the error comparison for this
                // pass; the other events of the pass have already been raised.
                PnSServiceStatus status = Request<PnSServiceStatus>(HttpMethod.Get, "status");
                if (status.ErrorCode != errorCode)
                {
                    errorCode = status.ErrorCode;
                    Events.RaiseError(errorCode, PnSErrorCodeInfo.GetRuntimeMessage(errorCode));
                }
            }
            catch (Exception ex)
            {
                // Any exception is traced and the loop goes on after the usual sleep, so a service
                // that keeps failing gives one trace per period.
                string stack = ex.StackTrace ?? string.Empty;
                Trace.TraceError("[Garlavex.PnS.RallaNo] 事件监视读取失败: {0}: {1}\n{2}",
                    ex.GetType().Name, ex.Message, stack.Length > 500 ? stack.Substring(0, 500) : stack);
            }
            Thread.Sleep(MonitorPeriodMs);
        }
    }

    private static PnSState ToState(uint raw)
        => Enum.IsDefined(typeof(PnSState), (int)raw) ? (PnSState)raw : PnSState.Unknown;

    /// <summary>
    /// An empty array gives 0; three bytes of which one fails IsGood give 1.
    /// </summary>
    private static int CountNotGood(byte[] ioxs)
    {
        int bad = 0;
        foreach (byte b in ioxs)
        {
            if (!PnSIoStatus.IsGood(b)) bad++;
        }
        return bad;
    }

    private static PnSServiceStatus QueryStatus()
    {
        try
        {
            // Always targets DefaultHost and ApiPort; a success leaves the previous LastError
            // untouched.
            return Request<PnSServiceStatus>(DefaultHost, PnSControlPlane.ApiPort, HttpMethod.Get, "status");
        }
        catch (PnSServiceException ex)
        {
            SetLastError(ex.ErrorCode, ex.Message);
            return null;
        }
    }

    private static void SetLastError(PnSErrorCode code, string message)
    {
        lock (LastErrorGate)
        {
            _lastErrorCode = code;
            // A null message is stored as empty text.
            _lastError = message ?? "";
        }
    }

    /// <summary>
    /// Instance requests go to the host and port given to Connect.
    /// </summary>
    private T Request<T>(HttpMethod method, string path) => Request<T>(_host, _port, method, path);

    /// <summary>One control-plane call with the internal API header; any failure throws PnSServiceException.</summary>
    internal static T Request<T>(string host, int port, HttpMethod method, string path)
    {
        using var request = new HttpRequestMessage(method, new UriBuilder("http", host, port, path).Uri);
        // The header is added as given, with no format check.
        request.Headers.TryAddWithoutValidation(PnSControlPlane.InternalApiHeaderName, PnSControlPlane.InternalApiHeaderValue);
        HttpResponseMessage response;
        try
        {
            // A synchronous send that blocks the caller; a timeout arrives as
            // TaskCanceledException and, like a connection error, becomes ServiceUnreachable.
            response = Http.Send(request);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
        {
            throw new PnSServiceException(PnSErrorCode.ServiceUnreachable,
                "控制面不可达 (" + host + ":" + port + "): " + ex.Message, ex);
        }
        using (response)
        {
            // The body is read in full before the status check so an error reply's text can go
            // into the exception message.
            using var reader = new StreamReader(response.Content.ReadAsStream());
            string body = reader.ReadToEnd();
            if (!response.IsSuccessStatusCode)
            {
                // The refusal is parsed as PnSServiceReply for its Error text; if parsing gives
                // null, the raw body is used.
                PnSServiceReply refusal = TryParse<PnSServiceReply>(body);
                // 401 Unauthorized becomes InvalidHandle and every other non-success status
                // becomes NativeError.
                throw new PnSServiceException(
                    response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? PnSErrorCode.InvalidHandle : PnSErrorCode.NativeError,
                    "控制面拒绝请求 " + path + " (HTTP " + (int)response.StatusCode + "): " + (refusal?.Error ?? body));
            }
            // A body that fails to parse or parses to null, such as the JSON literal null, throws
            // NativeError.
            return TryParse<T>(body) ?? throw new PnSServiceException(PnSErrorCode.NativeError, "控制面应答无法解析: " + path);
        }
    }

    private static T TryParse<T>(string body)
    {
        try
        {
            // With default options, JSON property names must match the C# property names
            // case-sensitively.
            return JsonSerializer.Deserialize<T>(body);
        }
        catch (JsonException)
        {
            // Only JsonException is swallowed; the default for reference types is null, which
            // callers treat as unparseable.
            return default;
        }
    }
}

/// <summary>控制面状态应答。</summary>
internal sealed class PnSServiceStatus
{
    /// <summary>
    /// The raw state number; ServiceState casts it to PnSState.
    /// </summary>
    public int State { get; set; }
    public bool Connected { get; set; }
    public string WaitReason { get; set; } = "";
    public string Message { get; set; } = "";
    public int ErrorCode { get; set; }
}

/// <summary>控制面启停等操作的应答: Rc 为 PnSErrorCode。</summary>
internal sealed class PnSServiceReply
{
    /// <summary>
    /// Start compares this with Success, and Stop returns it cast to PnSErrorCode.
    /// </summary>
    public int Rc { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>控制面许可应答: Status 为 PnSLicenseStatus。</summary>
internal sealed class PnSLicenseReply
{
    public int Status { get; set; }
}

/// <summary>IM 签名快照。</summary>
public sealed class PnSImData
{
    public uint VendorId { get; set; }
    public uint DeviceId { get; set; }
    public string OrderId { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string HardwareRevision { get; set; } = "";
    public string SoftwareRevision { get; set; } = "";
    public string StationName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ImSupported { get; set; } = "";
    public bool Im14Supported { get; set; }
    public string Im1TagFunction { get; set; } = "";
    public string Im1TagLocation { get; set; } = "";
    public string Im2Date { get; set; } = "";
    public string Im3Descriptor { get; set; } = "";
    public string Im4SignatureHex { get; set; } = "";
    public string ImNote { get; set; } = "";
    public string ProjectOrderNumber { get; set; } = "";
    public string ProjectHardwareRelease { get; set; } = "";
    public string ProjectSoftwareRelease { get; set; } = "";
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// X4 sets a minimum width, so VendorId 42 prints as 0x002A and values above 0xFFFF print more
    /// digits.
    /// </summary>
    public override string ToString() =>
        $"Vendor=0x{VendorId:X4} Device=0x{DeviceId:X4} Station={StationName} Im={ImSupported} Im14={(Im14Supported ? "true" : "false")}";
}

/// <summary>
/// 一条用户记录 (RecordSet 的单个 record)。
/// 数据以十六进制文本给出。
/// </summary>
public sealed class PnSUserRecord
{
    public ushort Slot { get; set; }
    public ushort Subslot { get; set; }
    public ushort Index { get; set; }
    public ushort Length { get; set; }
    public string DataHex { get; set; } = "";
}

/// <summary>一次 RecordSet 的全部记录快照。</summary>
public sealed class PnSUserRecords
{
    public int Count { get; set; }
    public PnSUserRecord[] Records { get; set; } = Array.Empty<PnSUserRecord>();
    public DateTime Timestamp { get; set; }
}

/// <summary>一条 PNIO 报警 (当前/历史均可用)。</summary>
public sealed class PnSAlarmItem
{
    public string Id { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Message { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTime OccurredAt { get; set; }
    public int Count { get; set; }

    /// <summary>
    /// An empty Severity prints as "?", e.g. "?: Link down (A1)".
    /// </summary>
    public override string ToString() => $"{(string.IsNullOrEmpty(Severity) ? "?" : Severity)}: {Message} ({Id})";
}

/// <summary>PNIO 诊断快照。</summary>
public sealed class PnSDiagSnapshot
{
    public bool Ok { get; set; }
    public bool SharedMemoryMapped { get; set; }
    public bool LinkUp { get; set; }
    public bool Connected { get; set; }
    public uint ActiveIocrCount { get; set; }
    public uint IocrActive { get; set; }
    public uint IocrHealthy { get; set; }
    public ulong Heartbeat { get; set; }
    public ulong CycleCounter { get; set; }
    public ulong LastError { get; set; }
    public ulong RxFrames { get; set; }
    public ulong TxFrames { get; set; }
    public ulong RxRtFrames { get; set; }
    public ulong TxRtFrames { get; set; }
    public ulong DroppedFrames { get; set; }
    public ulong InvalidFrames { get; set; }
    public ulong WatchdogTrips { get; set; }
    public ulong LastRxTsc { get; set; }
    public ulong LastTxTsc { get; set; }
    public uint InputAreaLength { get; set; }
    public uint OutputAreaLength { get; set; }
    public ulong StackCycles { get; set; }
    public ulong StackFramesRx { get; set; }
    public ulong StackFramesTx { get; set; }
    public ulong StackMissedTicks { get; set; }
    public ulong StackMaxJitterUs { get; set; }
    public ulong StackAlarmRxCount { get; set; }
    public ulong StackAlarmTxAckOk { get; set; }
    public ulong StackAlarmTxAckFail { get; set; }
    public ulong StackAlarmAckPending { get; set; }
    public ulong StackAlarmMaintState { get; set; }
    public uint StackAlarmLastArep { get; set; }
    public uint StackAlarmLastSlot { get; set; }
    public uint StackAlarmLastSubslot { get; set; }
    public uint StackAlarmLastType { get; set; }
    public uint StackAlarmLastSeq { get; set; }
    public uint StackAlarmLastUsi { get; set; }
    public uint StackAlarmLastLen { get; set; }
    /// <summary>原始运行时错误码。</summary>
    public int ErrorCode { get; set; }
    /// <summary>ErrorCode 的枚举化视图 (已知值返回对应枚举, 未知返回 PnSRuntimeErrorCode.Unknown)。</summary>
    public PnSRuntimeErrorCode ErrorCodeEnum => PnSErrorCodeInfo.FromRaw(ErrorCode);
    public string Message { get; set; } = "";
    public string State { get; set; } = "";
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Shows only a summary; the full counters stay on the properties.
    /// </summary>
    public override string ToString() =>
        $"Ok={Ok} State={State} Rx={RxFrames}/Tx={TxFrames} AlarmRx={StackAlarmRxCount}/AckOk={StackAlarmTxAckOk}";
}

/// <summary>单个过程映像地址，仅支持 PROFINET/PNET 过程映像 I/Q。</summary>
public sealed class PnSAddress
{
    public PnSAddressArea Area { get; private set; }
    /// <summary>
    /// Always 0, since Parse rejects DB addresses.
    /// </summary>
    public int DbNumber { get; private set; }
    public int ByteOffset { get; private set; }
    /// <summary>
    /// 0 for Byte, Word and DWord addresses; only bit addresses set it.
    /// </summary>
    public int BitNumber { get; private set; }
    public PnSAddressDataType DataType { get; private set; }
    /// <summary>
    /// Bit yields 0 here because a bit occupies no whole byte of data; SpanBytes below still counts
    /// it as touching one byte.
    /// </summary>
    public int DataLengthBytes => DataType switch
    {
        PnSAddressDataType.Bit => 0,
        PnSAddressDataType.Byte => 1,
        PnSAddressDataType.Word => 2,
        PnSAddressDataType.DWord => 4,
        _ => 0
    };
    /// <summary>
    /// Bytes an address needs inside the image, e.g. Bit and Byte give 1, Word 2, DWord 4.
    /// ValidateRange compares ByteOffset plus this span with the image length.
    /// </summary>
    public int SpanBytes => DataType == PnSAddressDataType.Bit ? 1 : DataLengthBytes;
    public bool IsBit => DataType == PnSAddressDataType.Bit;
    /// <summary>
    /// The trimmed input text, also returned by ToString.
    /// </summary>
    public string Original { get; private set; }

    /// <summary>
    /// Private so that instances come only from Parse.
    /// </summary>
    private PnSAddress() { }

    public static PnSAddress Parse(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            throw new ArgumentException("地址不能为空", nameof(address));

        // Trim removes only surrounding whitespace; inner spaces fail the later digit checks.
        var text = address.Trim();
        // DB is rejected before the area letter is read; otherwise "DB1" would fail later with a
        // less specific area error.
        if (text.StartsWith("DB", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("不支持 DB", nameof(address));

        var result = new PnSAddress { Original = text };

        // 首字母区域
        if (!TryParseArea(text, out var area, out var prefixLen))
            throw new ArgumentException("不支持的地址区域: " + text, nameof(address));
        // TryParseArea recognises M only so it can be refused here with its own message.
        if (area == PnSAddressArea.Memory)
            throw new ArgumentException("不支持 M 区", nameof(address));
        result.Area = area;
        result.DbNumber = 0;

        // For "IW12" the rest is "W12", and for "Q3.5" it is "3.5".
        var rest = text.Substring(prefixLen);

        // 位地址: I0.0
        var dotIndex = rest.IndexOf('.');
        // A leading dot (index 0) is not treated as a bit address. It falls through to the offset
        // check and fails there as non-digit text.
        if (dotIndex > 0)
        {
            var left = rest.Substring(0, dotIndex);
            var right = rest.Substring(dotIndex + 1);
            // Digit checks come first so that signs, spaces and "1.2.3" are rejected before
            // ParseInt runs.
            if (left.Length == 0 || right.Length == 0 || !IsAllDigits(left) || !IsAllDigits(right))
                throw new ArgumentException("地址格式非法 (位地址应为 I0.0 形式): " + text, nameof(address));
            // "Q3.5" gives ByteOffset 3, BitNumber 5 in the Output area.
            result.ByteOffset = ParseInt(left, "字节偏移", text);
            result.BitNumber = ParseInt(right, "位号", text);
            result.DataType = PnSAddressDataType.Bit;
            // Bit range is checked after parsing, so "I0.8" parses its digits and then fails with
            // the 0-7 message.
            result.ValidateBit();
            return result;
        }

        // 字节 / 字 / 双字: IB0 / IW0 / ID0 / I0
        char kind = '\0';
        // Length >= 2 means a lone "B" after the area letter stays in rest and then fails as a
        // missing offset instead of yielding an empty number.
        if (rest.Length >= 2 && "BWD".IndexOf(char.ToUpperInvariant(rest[0])) >= 0)
        {
            kind = char.ToUpperInvariant(rest[0]);
            rest = rest.Substring(1);
        }

        // "I" alone leaves an empty rest and fails here.
        if (rest.Length == 0 || !IsAllDigits(rest))
            throw new ArgumentException("地址缺少偏移量: " + text, nameof(address));

        result.ByteOffset = ParseInt(rest, "字节偏移", text);
        result.BitNumber = 0;

        // With no type letter the address is a byte, so "I7" parses the same as "IB7".
        result.DataType = kind switch
        {
            'B' => PnSAddressDataType.Byte,
            'W' => PnSAddressDataType.Word,
            'D' => PnSAddressDataType.DWord,
            _ => PnSAddressDataType.Byte
        };
        return result;
    }

    private static bool TryParseArea(string text, out PnSAddressArea area, out int prefixLength)
    {
        area = PnSAddressArea.Unknown;
        prefixLength = 0;
        // Parse trims and rejects blank text first, so this guard only matters for other callers.
        if (text.Length == 0) return false;
        switch (char.ToUpperInvariant(text[0]))
        {
            case 'I': area = PnSAddressArea.Input; prefixLength = 1; return true;
            case 'Q': area = PnSAddressArea.Output; prefixLength = 1; return true;
            case 'M': area = PnSAddressArea.Memory; prefixLength = 1; return true;
            default: return false;
        }
    }

    private void ValidateBit()
    {
        if (BitNumber < 0 || BitNumber > 7)
            throw new ArgumentException("位号必须在 0-7 之间: " + Original);
    }

    /// <summary>
    /// The image length must be non-negative. The check counts the offset with the span, so "IW100"
    /// fails against an image of length 2.
    /// </summary>
    public void ValidateRange(int imageLength)
    {
        if (imageLength < 0) throw new ArgumentOutOfRangeException(nameof(imageLength));
        var span = SpanBytes;
        // The long cast keeps the sum from overflowing when ByteOffset is near int.MaxValue.
        if ((long)ByteOffset + span > imageLength)
            throw new ArgumentOutOfRangeException(nameof(imageLength),
                $"地址 {Original} 需要偏移 {ByteOffset} 起 {span} 字节, 超过过程映像长度 {imageLength}");
    }

    private static bool IsAllDigits(string s)
    {
        // Empty text passes this loop, so callers check length themselves; IsAsciiDigit rejects
        // non-ASCII digits such as full-width ones.
        for (int i = 0; i < s.Length; i++)
            if (!char.IsAsciiDigit(s[i])) return false;
        return true;
    }

    /// <summary>
    /// NumberStyles.None allows no sign or whitespace. Values above int.MaxValue fail TryParse and
    /// are reported as illegal, not as overflow.
    /// </summary>
    private static int ParseInt(string s, string what, string original)
    {
        if (!int.TryParse(s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) || n < 0)
            throw new ArgumentException(what + "非法: " + original);
        return n;
    }

    public override string ToString() => Original;
}

/// <summary>PROFINET 诊断与报警分组视图。</summary>
public sealed class PnSDiagnostics
{
    /// <summary>
    /// Every property reads through the owner on each access, so values are never cached here.
    /// </summary>
    private readonly RallaNo _owner;
    /// <summary>
    /// Holds only the owner; every property goes through it on each access.
    /// </summary>
    internal PnSDiagnostics(RallaNo owner) => _owner = owner;

    public PnSDiagSnapshot Snapshot => _owner.DiagSnapshot;
    public PnSIoStatus IoStatus => _owner.IoStatus;
    public List<PnSAlarmItem> Alarms => _owner.Alarms;
    public List<PnSAlarmItem> AlarmHistory => _owner.AlarmHistory;
    public PnSUserRecords Records => _owner.Records;
}

/// <summary>
/// 原生返回码到 PnSErrorCode 的单一映射表。
/// </summary>
public static class PnSErrorCodeMap
{
    /// <summary>PN_RC_OK</summary>
    public const int NativeOk = 0;
    /// <summary>PN_RC_INVALID_PARAM</summary>
    public const int NativeInvalidParam = -1;
    /// <summary>PN_RC_NOT_INIT</summary>
    public const int NativeNoStack = -2;
    /// <summary>PN_RC_NO_CONNECTION</summary>
    public const int NativeNoConnection = -3;
    /// <summary>PN_RC_TIMEOUT</summary>
    public const int NativeTimeout = -4;
    /// <summary>PN_RC_NOT_SUPPORTED</summary>
    public const int NativeNotSupported = -5;
    /// <summary>PN_RC_REJECTED</summary>
    public const int NativeBusy = -6;
    /// <summary>PN_RC_NATIVE</summary>
    public const int NativeNative = -7;
    /// <summary>PN_RC_DLL_LOAD</summary>
    public const int NativeDllLoad = -8;
    /// <summary>PN_RC_ENTRY_MISSING</summary>
    public const int NativeEntryMissing = -9;
    /// <summary>PN_RC_CONFIG</summary>
    public const int NativeConfig = -10;
    /// <summary>PN_RC_MEMORY</summary>
    public const int NativeMemory = -11;
    /// <summary>PN_RC_NOT_FOUND</summary>
    public const int NativeNotFound = -12;

    /// <summary>原生返回码映射为客户端侧 PnSErrorCode。</summary>
    public static PnSErrorCode FromNativeCode(int nativeCode)
    {
        // Any positive native code counts as success, e.g. 5 maps to Success just as 0 does.
        if (nativeCode > 0) return PnSErrorCode.Success;
        // The first matching entry wins; SelfTest requires each code from -12 to 0 to appear
        // exactly once.
        foreach (var pair in Table)
        {
            // A linear scan over the 13 entries of Table.
            if (pair.Key == nativeCode) return pair.Value;
        }
        // Client-side codes passed back in as native values map to themselves instead of
        // collapsing to NativeError.
        if (nativeCode == (int)PnSErrorCode.NativeDllNotFound ||
            nativeCode == (int)PnSErrorCode.PlatformNotSupported ||
            nativeCode == (int)PnSErrorCode.ServiceUnreachable)
        {
            // Reached only for values that are neither positive nor Table keys; a client code with
            // a positive value has already returned Success above.
            return (PnSErrorCode)nativeCode;
        }
        return PnSErrorCode.NativeError;
    }

    /// <summary>运行时自检: 映射表与预期一致时返回 true。</summary>
    internal static bool SelfTest()
    {
        // These expected pairs repeat Table, so changing one list without the other makes the
        // self-test fail.
        var pairs = new[]
        {
            (NativeOk, PnSErrorCode.Success),
            (NativeInvalidParam, PnSErrorCode.InvalidArgument),
            (NativeNoStack, PnSErrorCode.InvalidHandle),
            (NativeNoConnection, PnSErrorCode.NotConnected),
            (NativeTimeout, PnSErrorCode.NativeError),
            (NativeNotSupported, PnSErrorCode.NotSupported),
            (NativeBusy, PnSErrorCode.Busy),
            (NativeNative, PnSErrorCode.NativeError),
            (NativeDllLoad, PnSErrorCode.NativeDllNotFound),
            (NativeEntryMissing, PnSErrorCode.NativeDllNotFound),
            (NativeConfig, PnSErrorCode.InvalidArgument),
            (NativeMemory, PnSErrorCode.NativeError),
            (NativeNotFound, PnSErrorCode.NotFound),
        };
        foreach (var (num, expect) in pairs)
        {
            if (FromNativeCode(num) != expect) return false;
        }

        // The bounds are NativeNotFound and NativeOk, so only keys in that range are checked for
        // appearing once.
        for (int code = NativeNotFound; code <= NativeOk; code++)
        {
            int hits = 0;
            foreach (var pair in Table)
            {
                if (pair.Key == code)
                {
                    hits++;
                }
            }
            if (hits != 1) return false;
        }

        if (FromNativeCode(NativeDllLoad) != PnSErrorCode.NativeDllNotFound)
        {
            return false;
        }

        // -99 checks that an unlisted negative code falls through to NativeError.
        return FromNativeCode((int)PnSErrorCode.NativeDllNotFound) == PnSErrorCode.NativeDllNotFound
            && FromNativeCode((int)PnSErrorCode.PlatformNotSupported) == PnSErrorCode.PlatformNotSupported
            && FromNativeCode((int)PnSErrorCode.ServiceUnreachable) == PnSErrorCode.ServiceUnreachable
            && FromNativeCode(-99) == PnSErrorCode.NativeError;
    }
    /// <summary>
    /// Declared after the methods; as a static readonly array it is initialised before first use of
    /// the class, so FromNativeCode never sees it null.
    /// </summary>
    private static readonly KeyValuePair<int, PnSErrorCode>[] Table =
    {
        new(NativeOk, PnSErrorCode.Success),
        new(NativeInvalidParam, PnSErrorCode.InvalidArgument),
        new(NativeNoStack, PnSErrorCode.InvalidHandle),
        new(NativeNoConnection, PnSErrorCode.NotConnected),
        new(NativeTimeout, PnSErrorCode.NativeError),
        new(NativeNotSupported, PnSErrorCode.NotSupported),
        new(NativeBusy, PnSErrorCode.Busy),
        new(NativeNative, PnSErrorCode.NativeError),
        new(NativeDllLoad, PnSErrorCode.NativeDllNotFound),
        new(NativeEntryMissing, PnSErrorCode.NativeDllNotFound),
        new(NativeConfig, PnSErrorCode.InvalidArgument),
        new(NativeMemory, PnSErrorCode.NativeError),
        new(NativeNotFound, PnSErrorCode.NotFound),
    };
}

/// <summary>RallaNo 统一异常。</summary>
public sealed class PnSServiceException : Exception
{
    /// <summary>
    /// These two constructors leave ServerErrorCode at 0.
    /// </summary>
    public PnSServiceException(PnSErrorCode errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public PnSServiceException(PnSErrorCode errorCode, string message, Exception innerException)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    /// <summary>运行时错误码 (原始整数)，默认 0。</summary>
    public int ServerErrorCode { get; }
    /// <summary><see cref="ServerErrorCode"/> 的枚举化视图。</summary>
    public PnSRuntimeErrorCode ServerErrorCodeEnum => PnSErrorCodeInfo.FromRaw(ServerErrorCode);
    public PnSErrorCode ErrorCode { get; }

    public PnSServiceException(PnSErrorCode errorCode, int serverErrorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
        ServerErrorCode = serverErrorCode;
    }

    public PnSServiceException(PnSErrorCode errorCode, int serverErrorCode, string message, Exception innerException)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        ServerErrorCode = serverErrorCode;
    }

    /// <summary>
    /// Returns only the code and message, without the inner exception or stack trace.
    /// </summary>
    public override string ToString()
    {
        return $"{ErrorCode}: {Message}";
    }
}

/// <summary>
/// PnSRuntimeErrorCode 的运行时辅助: 把原始 int 值提升为枚举, 并提供稳定可定位的中文文案。
/// </summary>
public static class PnSErrorCodeInfo
{
    /// <summary>正值返回 <see cref="PnSRuntimeErrorCode.Win32Error"/>; 未知原始值返回 <see cref="PnSRuntimeErrorCode.Unknown"/>。</summary>
    public static PnSRuntimeErrorCode FromRaw(int rawCode)
    {
        // Every positive value is reported as Win32Error, whether or not the enum defines it.
        if (rawCode > 0) return PnSRuntimeErrorCode.Win32Error;
        // A defined zero or negative value becomes its enum member; an undefined negative value
        // becomes Unknown.
        return Enum.IsDefined(typeof(PnSRuntimeErrorCode), rawCode)
            ? (PnSRuntimeErrorCode)rawCode
            : PnSRuntimeErrorCode.Unknown;
    }

    /// <summary>稳定的中文诊断文案 (按原始值); 未知值返回泛化文案。</summary>
    public static string GetRuntimeMessage(int rawCode)
    {
        // The cases are enum values cast to int, so each message follows its member's numeric
        // value.
        switch (rawCode)
        {
            case (int)PnSRuntimeErrorCode.None:
                return "无错误";
            case (int)PnSRuntimeErrorCode.StackInitFailed:
                return "栈初始化失败 (pnet_init)";
            case (int)PnSRuntimeErrorCode.ConfigInvalid:
                return "配置无效 (运行配置 XML 或环境变量配置错误)";
            case (int)PnSRuntimeErrorCode.ThreadCreateFailed:
                return "周期线程创建或优先级设置失败";
            case (int)PnSRuntimeErrorCode.StateMismatch:
                return "状态非法 (重复启动/停止)";
            case (int)PnSRuntimeErrorCode.PullPushFailed:
                return "PDI 交换失败 (过程数据交换错误)";
            case (int)PnSRuntimeErrorCode.DapInsertFailed:
                return "DAP (槽 0) 插入失败";
            case (int)PnSRuntimeErrorCode.StackMissing:
                return "包装层空句柄 (从站未启动)";
            case (int)PnSRuntimeErrorCode.DiagParamInvalid:
                return "包装层诊断参数非法";
            default:
                // Zero is handled by the None case, so it is shown as "no error" only if None
                // equals 0.
                return rawCode >= 1
                    ? $"Win32 错误码 (原始值: {rawCode})"
                    : $"未知错误码 (原始值: {rawCode})";
        }
    }

    public static string GetRuntimeMessage(PnSRuntimeErrorCode code)
    {
        // Unknown gets its own text pointing to ErrorCodeRaw; every other member goes through the
        // int overload by its numeric value.
        return code == PnSRuntimeErrorCode.Unknown
            ? "未知错误码 (服务端返回了未识别值, 原始值见 RallaNo.ErrorCodeRaw)"
            : GetRuntimeMessage((int)code);
    }
}
