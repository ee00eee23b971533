using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;

namespace Garlavex.PnS.Service;

/// <summary>
/// 服务端 IO 设备: 许可门 → 映射驱动过程映像; 运行期每 100 ms 读映像头, 据此产生 PNIO 报警与诊断计数。
/// </summary>
internal sealed class PnSIoDevice
{
    private const int MonitorPeriodMs = 100;
    // 运行期许可复核周期: 试用账本只在许可判定时计入运行时长。
    private const int LicenseCheckPeriodMs = 60000;
    /// <summary>
    /// History keeps the newest 256 raised alarms; Raise drops the oldest entry beyond that.
    /// </summary>
    private const int HistoryLimit = 256;
    // 报警类型码 = 下标 + 1 (StackAlarmLastType)
    private static readonly string[] AlarmIds = { "LinkDown", "ConnectionLost", "WatchdogTrip", "InputIopsBad" };

    private readonly object _gate = new object();
    /// <summary>
    /// At most one current entry per alarm id; history gets one copy per raise.
    /// </summary>
    private readonly Dictionary<string, PnSAlarmItem> _current = new Dictionary<string, PnSAlarmItem>();
    private readonly List<PnSAlarmItem> _history = new List<PnSAlarmItem>();
    private PnSSharedImage _image;
    private Timer _monitor;
    private PnSSharedImage.Header _origin;
    private int _errorCode;
    private string _lastError = "";
    private bool _everConnected;
    private ulong _lastHeartbeat, _lastTrips, _missedTicks, _raised, _cleared, _ticks;
    private uint _lastAlarmType, _alarmSeq;

    internal PnSIoDevice(PnSUserRecords records)
    {
        Records = records;
    }

    internal PnSUserRecords Records { get; }

    /// <summary>
    /// Reads the runtime configuration: PnSVariables checks its SlotLayout, the UserRecords section
    /// (Record elements with Slot, Subslot, Index and hex data) becomes the RecordSet.
    /// </summary>
    internal static PnSUserRecords LoadRecords(string configPath)
    {
        // Any failure (bad XML, a SlotLayout PnSVariables rejects, a missing attribute, odd hex)
        // lands in the catch and leaves the whole record set empty, never partly filled.
        var records = new PnSUserRecords { Timestamp = DateTime.Now };
        try
        {
            // The variables are parsed first, so a bad SlotLayout also drops the user records.
            PnSVariables variables = PnSVariables.ParseFromFile(configPath);
            XElement root = XDocument.Load(configPath).Root!;
            XNamespace ns = root.Name.Namespace;
            var list = new List<PnSUserRecord>();
            foreach (XElement record in root.Element(ns + "UserRecords")?.Elements(ns + "Record") ?? Enumerable.Empty<XElement>())
            {
                // Round-tripping through bytes normalises DataHex and makes Length a byte count,
                // e.g. "0a0B" becomes "0A0B" with Length 2.
                byte[] data = Convert.FromHexString(record.Value.Trim());
                list.Add(new PnSUserRecord
                {
                    Slot = ushort.Parse((string)record.Attribute("Slot") ?? "", CultureInfo.InvariantCulture),
                    Subslot = ushort.Parse((string)record.Attribute("Subslot") ?? "", CultureInfo.InvariantCulture),
                    Index = ushort.Parse((string)record.Attribute("Index") ?? "", CultureInfo.InvariantCulture),
                    Length = (ushort)data.Length,
                    DataHex = Convert.ToHexString(data),
                });
            }
            records.Records = list.ToArray();
            records.Count = list.Count;
            Console.WriteLine("运行配置 " + configPath + ": " + variables.Count + " 个过程变量, " + records.Count + " 条用户记录");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("运行配置读取失败, 用户记录为空: " + ex.GetType().Name + ": " + ex.Message);
        }
        return records;
    }

    internal PnSServiceReply Start()
    {
        lock (_gate)
        {
            // The licence is checked before the already-running case, so a mapped device still
            // refuses a new Start once the licence fails.
            PnSLicenseStatus license = PnSAuthorization.LicenseStatus;
            if (!IsLicensed(license))
            {
                _lastError = LicenseRefusal(license);
                return new PnSServiceReply { Rc = (int)PnSErrorCode.NotSupported, Error = _lastError };
            }
            // A repeated Start while mapped succeeds without remapping or resetting counters.
            if (_image != null)
            {
                _lastError = "";
                return new PnSServiceReply();
            }

            var image = new PnSSharedImage();
            try
            {
                image.Map();
            }
            catch (InvalidOperationException ex)
            {
                _errorCode = (int)PnSRuntimeErrorCode.StackInitFailed;
                _lastError = ex.Message;
                // PnSKernelBusyException arrives here as an InvalidOperationException and becomes
                // Busy; any other mapping failure is NotConnected. The stored code is
                // StackInitFailed either way.
                PnSErrorCode rc = ex is PnSKernelBusyException ? PnSErrorCode.Busy : PnSErrorCode.NotConnected;
                return new PnSServiceReply { Rc = (int)rc, Error = ex.Message };
            }

            _image = image;
            // The header at mapping time is the baseline. Snapshot reports deltas from it, and the
            // first tick does not count trips or a stale heartbeat from before Start.
            _origin = image.ReadHeader();
            _lastHeartbeat = _origin.Heartbeat;
            _lastTrips = _origin.WatchdogTrips;
            _errorCode = 0;
            _lastError = "";
            // A connection-lost alarm needs a connection after this Start. _history,
            // _lastAlarmType and _alarmSeq carry across restarts.
            _everConnected = false;
            _current.Clear();
            _missedTicks = _raised = _cleared = _ticks = 0;
            // Due time 0 runs the first tick at once. Ticks run on the thread pool, hence the lock
            // in Tick.
            _monitor = new Timer(_ => Tick(), null, 0, MonitorPeriodMs);
            Console.WriteLine("IO 设备已挂接过程映像 /dev/darrart_pns");
            return new PnSServiceReply();
        }
    }

    internal PnSServiceReply Stop()
    {
        lock (_gate)
        {
            // Stop also succeeds when nothing is mapped.
            _monitor?.Dispose();
            _monitor = null;
            if (_image != null)
            {
                _image.Dispose();
                _image = null;
                Console.WriteLine("IO 设备已停止");
            }
            return new PnSServiceReply();
        }
    }

    internal PnSServiceStatus Status()
    {
        lock (_gate)
        {
            // When idle, a licence refusal is reported before a failed start, and a failed start
            // before plain waiting.
            if (_image == null)
            {
                PnSLicenseStatus license = PnSAuthorization.LicenseStatus;
                string reason = !IsLicensed(license) ? LicenseRefusal(license)
                    : _lastError.Length > 0 ? "上次启动失败: " + _lastError
                    : "等待启动 IO 设备 (RallaNo.Start)";
                return new PnSServiceStatus { State = (int)PnSState.Idle, WaitReason = reason, Message = "IO 设备未启动", ErrorCode = _errorCode };
            }

            PnSSharedImage.Header header = _image.ReadHeader();
            bool connected = header.Connected != 0;
            return new PnSServiceStatus
            {
                State = (int)header.State,
                Connected = connected,
                WaitReason = connected ? "" : header.LinkUp != 0 ? "等待主站建立连接" : "链路 Down, 等待网线接入",
                Message = "IO 设备运行中: " + StateName(header.State) + (connected ? ", 主站已连接" : ", 主站未连接"),
                ErrorCode = _errorCode,
            };
        }
    }

    internal PnSDiagSnapshot Snapshot()
    {
        lock (_gate)
        {
            // With nothing mapped these defaults stand: Ok stays false, and the message is the
            // last error or the runtime code's text.
            var snapshot = new PnSDiagSnapshot { ErrorCode = _errorCode, Timestamp = DateTime.Now, State = nameof(PnSState.Idle) };
            snapshot.Message = _lastError.Length > 0 ? _lastError : PnSErrorCodeInfo.GetRuntimeMessage(_errorCode);
            if (_image == null)
            {
                return snapshot;
            }

            PnSSharedImage.Header h = _image.ReadHeader();
            snapshot.Ok = true;
            snapshot.SharedMemoryMapped = true;
            snapshot.State = StateName(h.State);
            snapshot.LinkUp = h.LinkUp != 0;
            snapshot.Connected = h.Connected != 0;
            snapshot.ActiveIocrCount = h.ActiveIocrCount;
            snapshot.IocrActive = h.IocrActive;
            snapshot.IocrHealthy = h.IocrHealthy;
            snapshot.Heartbeat = h.Heartbeat;
            snapshot.CycleCounter = h.CycleCounter;
            snapshot.LastError = h.LastError;
            snapshot.RxFrames = h.RxFrames;
            snapshot.TxFrames = h.TxFrames;
            snapshot.RxRtFrames = h.RxRtFrames;
            snapshot.TxRtFrames = h.TxRtFrames;
            snapshot.DroppedFrames = h.DroppedFrames;
            snapshot.InvalidFrames = h.InvalidFrames;
            snapshot.WatchdogTrips = h.WatchdogTrips;
            snapshot.LastRxTsc = h.LastRxTsc;
            snapshot.LastTxTsc = h.LastTxTsc;
            snapshot.InputAreaLength = h.InputAreaLength;
            snapshot.OutputAreaLength = h.OutputAreaLength;
            // Deltas since Start: CycleCounter 1500 now against 1200 at Start gives 300.
            snapshot.StackCycles = h.CycleCounter - _origin.CycleCounter;
            snapshot.StackFramesRx = h.RxFrames - _origin.RxFrames;
            snapshot.StackFramesTx = h.TxFrames - _origin.TxFrames;
            snapshot.StackMissedTicks = _missedTicks;
            snapshot.StackAlarmRxCount = _raised;
            snapshot.StackAlarmTxAckOk = _cleared;
            snapshot.StackAlarmLastType = _lastAlarmType;
            snapshot.StackAlarmLastSeq = _alarmSeq;
            return snapshot;
        }
    }

    internal List<PnSAlarmItem> Alarms(bool history)
    {
        lock (_gate)
        {
            return history ? new List<PnSAlarmItem>(_history) : new List<PnSAlarmItem>(_current.Values);
        }
    }

    private void Tick()
    {
        lock (_gate)
        {
            if (_image == null)
            {
                return;
            }
            // 60000 / 100 = 600, so every 600th tick (about a minute) rechecks the licence. _ticks
            // restarts at 0 on Start.
            if (++_ticks % (LicenseCheckPeriodMs / MonitorPeriodMs) == 0)
            {
                PnSLicenseStatus license = PnSAuthorization.LicenseStatus;
                if (!IsLicensed(license))
                {
                    // Stop runs under the same lock, which is reentrant. _lastError is set after
                    // Stop so Status shows the refusal.
                    Stop();
                    _lastError = LicenseRefusal(license);
                    Console.WriteLine(_lastError);
                    return;
                }
            }
            try
            {
                PnSSharedImage.Header h = _image.ReadHeader();
                byte[] iops = _image.ReadControllerIops();
                // A heartbeat unchanged since the previous tick, 100 ms earlier, counts as one
                // missed tick.
                if (h.Heartbeat == _lastHeartbeat)
                {
                    _missedTicks++;
                }
                _lastHeartbeat = h.Heartbeat;
                bool connected = h.Connected != 0;
                _everConnected |= connected;

                Level(0, h.LinkUp == 0, "Error", "链路 Down: 网线拔出或对端无响应");
                // Raised only after a connection since this Start, so waiting for the first
                // connection raises nothing.
                Level(1, !connected && _everConnected, "Error", "主站连接中断");
                // A watchdog alarm stays current until the controller is connected again; each new trip counts.
                if (h.WatchdogTrips > _lastTrips)
                {
                    // Several trips within one tick raise once; the message carries the driver's
                    // running total.
                    Raise(2, "Error", "看门狗超时 (累计 " + h.WatchdogTrips + " 次)");
                }
                else if (connected && _current.Remove(AlarmIds[2]))
                {
                    _cleared++;
                }
                _lastTrips = h.WatchdogTrips;
                // An empty IOPS read never raises this alarm.
                Level(3, iops.Length > 0 && !PnSIoStatus.IsAllGood(iops), "Warning", "输入 IOPS 非 GOOD (主站数据无效)");
            }
            catch (Exception ex)
            {
                // A failed read is traced and the timer keeps running, so the next tick tries
                // again.
                string stack = ex.StackTrace ?? string.Empty;
                Trace.TraceError("[Garlavex.PnS.Service.PnSIoDevice] 映像监视失败: {0}: {1}\n{2}",
                    ex.GetType().Name, ex.Message, stack.Length > 500 ? stack.Substring(0, 500) : stack);
            }
        }
    }

    private void Level(int type, bool active, string severity, string message)
    {
        // Raises only on the change to active and clears only on the change to inactive, counting
        // each clear once.
        if (active && !_current.ContainsKey(AlarmIds[type]))
        {
            Raise(type, severity, message);
        }
        else if (!active && _current.Remove(AlarmIds[type]))
        {
            _cleared++;
        }
    }

    private void Raise(int type, string severity, string message)
    {
        string id = AlarmIds[type];
        DateTime now = DateTime.Now;
        // A repeat of a current alarm bumps Count and replaces the message. OccurredAt keeps the
        // first time.
        if (_current.TryGetValue(id, out PnSAlarmItem item))
        {
            item.Count++;
            item.Message = message;
        }
        else
        {
            item = new PnSAlarmItem { Id = id, Severity = severity, Message = message, Source = "PNIO", OccurredAt = now, Count = 1 };
            _current[id] = item;
        }
        // History holds a separate copy, so later Count bumps on the current item leave past
        // entries as they were.
        _history.Add(new PnSAlarmItem { Id = id, Severity = severity, Message = message, Source = "PNIO", OccurredAt = now, Count = item.Count });
        if (_history.Count > HistoryLimit)
        {
            _history.RemoveAt(0);
        }
        _raised++;
        // Type codes start at 1, so 0 remains the value before any alarm.
        _lastAlarmType = (uint)type + 1;
        _alarmSeq++;
        Console.WriteLine("PNIO 报警: " + item);
    }

    private static bool IsLicensed(PnSLicenseStatus status)
        => status == PnSLicenseStatus.Verified || status == PnSLicenseStatus.Trial;

    private static string LicenseRefusal(PnSLicenseStatus status)
        => "许可状态 " + status + ", 不启动 IO 设备; 购买许可: " + PnSAuthorization.PurchaseUrl;

    /// <summary>
    /// Values outside PnSState, including ones above int.MaxValue that cast negative, give Unknown.
    /// </summary>
    private static string StateName(uint raw)
        => Enum.IsDefined(typeof(PnSState), (int)raw) ? ((PnSState)raw).ToString() : nameof(PnSState.Unknown);
}
