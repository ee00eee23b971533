/*
 * Raises the runtime events without letting subscriber code block or break the caller. Each
 * internal Raise method picks a level and a readable message. It hands them to AutoLog, which
 * queues the Logged event only when someone subscribes, and then queues its own typed event.
 * FireAsync snapshots the subscribers and runs them one after another on a single thread-pool work
 * item. A subscriber exception is traced and then reported to NoteDropped, which atomically bumps
 * the counter read through EventsDropped.
 */
using System.Diagnostics;
using System.Threading;

namespace Garlavex.PnS;

/// <summary>
/// <see cref="RallaNo"/> 事件触发的安全外壳: 在线程池上逐个派发每个订阅者,
/// 捕获订阅者异常后以 Trace.TraceError 定位 (类型名 + 前 500 字符栈)。
/// 本类型仅供 RallaNo 内部使用。
/// </summary>
internal static class PnSEventDispatch
{
    /// <summary>
    /// args is passed unchanged to DynamicInvoke, so its count and types must match the event's
    /// signature. A null handler means no subscribers, and nothing is queued.
    /// </summary>
    public static void FireAsync(Delegate? handler, Action<Exception>? onDropped, params object[]? args)
    {
        if (handler == null)
        {
            return;
        }

        // Delegates are immutable, so this list is fixed at raise time; subscribers added or
        // removed afterwards do not affect this dispatch.
        var invocationList = handler.GetInvocationList();
        var emitter = new WaitCallback(_ =>
        {
            // Subscribers run sequentially on one pool thread, and a throwing subscriber does not
            // stop the ones after it.
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    // DynamicInvoke wraps a subscriber's exception in TargetInvocationException,
                    // so that wrapper is what gets traced and passed to onDropped.
                    invocationList[i].DynamicInvoke(args);
                }
                catch (Exception ex)
                {
                    // StackTrace can be null, so it falls back to empty. For example, a
                    // 1200-character stack is cut to its first 500 characters.
                    var stack = ex.StackTrace ?? string.Empty;
                    if (stack.Length > 500)
                    {
                        stack = stack.Substring(0, 500);
                    }

                    Trace.TraceError(
                        "[Garlavex.PnS.PnSEventDispatch] 事件订阅者异常 (FireAsync 派发): {0}: {1}\n{2}",
                        ex.GetType().Name,
                        ex.Message,
                        stack);

                    // Counting happens per failing subscriber, not per event: two throwing
                    // subscribers on one raise add 2.
                    if (onDropped != null)
                    {
                        // The callback's own exception is swallowed so the loop still reaches the
                        // remaining subscribers.
                        try
                        {
                            onDropped(ex);
                        }
                        catch (Exception cbEx)
                        {
                            Trace.TraceError(
                                "[Garlavex.PnS.PnSEventDispatch] 计数回调异常 (已忽略): {0}: {1}",
                                cbEx.GetType().Name,
                                cbEx.Message);
                        }
                    }
                }
            }
        });
        // This returns immediately, so the raising thread never waits on subscribers.
        // UnsafeQueueUserWorkItem does not flow the caller's ExecutionContext into the work item.
        ThreadPool.UnsafeQueueUserWorkItem(emitter, null);
    }
}

/// <summary>
/// PROFINET Slave 运行期事件集合: 订阅外壳(<see cref="PnSEventDispatch"/>)负责异常吞掉并记入日志,
/// 不影响轮询与客户端消费。
/// </summary>
public sealed class PnSEvents
{
    /// <summary>
    /// Incremented from pool threads, so it is only touched through Interlocked.
    /// </summary>
    private long _eventsDropped;

    /// <summary>连接态变化 (Info: 已连接; 非连接: 区分曾连接后掉线 vs 始终未连接)。</summary>
    public event EventHandler<PnSConnectedChangedEventArgs>? ConnectedChanged;
    /// <summary>运行态变化。</summary>
    public event EventHandler<PnSStateChangedEventArgs>? StateChanged;
    /// <summary>运行期错误。</summary>
    public event EventHandler<PnSErrorEventArgs>? ErrorOccurred;
    /// <summary>IOPS BAD 计数变化 (批量事件仅汇总计数; 逐位状态查询 <see cref="RallaNo.IoStatus"/>)。</summary>
    public event EventHandler<PnSIoStatusChangedEventArgs>? IoStatusChanged;
    /// <summary>PROFINET 链路 Up/Down (探测自诊断 <see cref="RallaNo.DiagSnapshot"/>.LinkUp)。</summary>
    public event EventHandler<PnSLinkChangedEventArgs>? LinkChanged;
    /// <summary>库生成的可读日志消息 (仅带订阅者时触发; 原始 Trace 行为保持不变)。</summary>
    public event Action<PnSEventLevel, string>? Logged;

    /// <summary>订阅者抛出异常而计入丢弃的事件数。</summary>
    public long EventsDropped => Interlocked.Read(ref _eventsDropped);

    /// <summary>
    /// The exception itself is discarded; only the count is kept.
    /// </summary>
    private void NoteDropped(Exception ex) => Interlocked.Increment(ref _eventsDropped);

    internal void RaiseConnected(bool connected, bool everConnected)
    {
        // Connected gives the connected text. Not connected with everConnected true gives the
        // dropped text; otherwise the never-connected text.
        var message = connected
            ? "主站已连接，周期数据交换已启动"
            : everConnected ? "主站未连接（掉线）" : "主站未连接";
        var level = connected ? PnSEventLevel.Info : PnSEventLevel.Warn;

        // The log entry and the typed event are separate work items, so subscribers may see them
        // in either order.
        AutoLog(level, message);
        PnSEventDispatch.FireAsync(ConnectedChanged, NoteDropped,
            this, new PnSConnectedChangedEventArgs(connected, everConnected, level));
    }

    internal void RaiseState(PnSState oldState, PnSState newState)
    {
        const PnSEventLevel level = PnSEventLevel.Info;
        AutoLog(level, $"运行态 {oldState} → {newState}");
        PnSEventDispatch.FireAsync(StateChanged, NoteDropped,
            this, new PnSStateChangedEventArgs(oldState, newState, level));
    }

    internal void RaiseError(int errorCode, string message)
    {
        const PnSEventLevel level = PnSEventLevel.Warn;
        // A null or empty message leaves only the code; for example, code 5 with "" logs "错误码 5".
        AutoLog(level, $"错误码 {errorCode}" + (string.IsNullOrEmpty(message) ? "" : " — " + message));
        PnSEventDispatch.FireAsync(ErrorOccurred, NoteDropped,
            this, new PnSErrorEventArgs(errorCode, message, level));
    }

    internal void RaiseIoStatus(int iopsBad)
    {
        // Zero gives Info, and any positive count gives Warn. A negative value would also give
        // Info.
        var level = iopsBad > 0 ? PnSEventLevel.Warn : PnSEventLevel.Info;
        AutoLog(level, $"IOPS BAD: {iopsBad}");
        PnSEventDispatch.FireAsync(IoStatusChanged, NoteDropped,
            this, new PnSIoStatusChangedEventArgs(iopsBad, level));
    }

    internal void RaiseLink(bool linkUp)
    {
        var level = linkUp ? PnSEventLevel.Info : PnSEventLevel.Warn;
        AutoLog(level, linkUp ? "链路 Up" : "链路 Down");
        PnSEventDispatch.FireAsync(LinkChanged, NoteDropped,
            this, new PnSLinkChangedEventArgs(linkUp, level));
    }

    /// <summary>有订阅者时派发可读日志消息; 无订阅者时直接返回。</summary>
    private void AutoLog(PnSEventLevel level, string message)
    {
        // A local copy keeps the null check and the dispatch on the same delegate, even if a
        // subscriber leaves in between.
        var logged = Logged;
        if (logged == null)
        {
            return;
        }
        // Logged takes (level, message) as arguments rather than a sender, and its subscriber
        // failures also count toward EventsDropped.
        PnSEventDispatch.FireAsync(logged, NoteDropped, level, message);
    }
}

/// <summary>连接态变化。</summary>
public sealed class PnSConnectedChangedEventArgs : EventArgs
{
    public PnSConnectedChangedEventArgs(bool connected, bool everConnected, PnSEventLevel level)
    {
        Connected = connected;
        EverConnected = everConnected;
        Level = level;
    }

    public bool Connected { get; }
    /// <summary>曾连接过再掉线时为 true; 非连接时可据此区分"掉线" / "从未连接"。</summary>
    public bool EverConnected { get; }
    public PnSEventLevel Level { get; }
}

/// <summary>运行态变化。</summary>
public sealed class PnSStateChangedEventArgs : EventArgs
{
    public PnSStateChangedEventArgs(PnSState oldState, PnSState newState, PnSEventLevel level)
    {
        OldState = oldState;
        NewState = newState;
        Level = level;
    }

    public PnSState OldState { get; }
    public PnSState NewState { get; }
    public PnSEventLevel Level { get; }
}

/// <summary>
/// 运行期错误码, 与 <c>PnSDiagSnapshot.ErrorCode</c> 同为原始 int。
/// </summary>
public sealed class PnSErrorEventArgs : EventArgs
{
    public PnSErrorEventArgs(int errorCode, string message, PnSEventLevel level)
    {
        ErrorCode = errorCode;
        // Null is normalized to "", so Message is never null for subscribers.
        Message = message ?? "";
        Level = level;
    }

    public int ErrorCode { get; }
    /// <summary>非 0 错误码附带的可读详情。</summary>
    public string Message { get; }
    public PnSEventLevel Level { get; }
}

/// <summary>IOPS BAD 计数变化 (批量事件仅汇总条数; 逐通道状态直接读 <see cref="RallaNo.IoStatus"/>)。</summary>
public sealed class PnSIoStatusChangedEventArgs : EventArgs
{
    public PnSIoStatusChangedEventArgs(int iopsBad, PnSEventLevel level)
    {
        IopsBad = iopsBad;
        Level = level;
    }

    /// <summary>IOPS 非 GOOD 的计数 (0 = 全链 GOOD)。</summary>
    public int IopsBad { get; }
    public PnSEventLevel Level { get; }
}

/// <summary>链路状态变化 (探测自诊断 DiagSnapshot.LinkUp)。</summary>
public sealed class PnSLinkChangedEventArgs : EventArgs
{
    public PnSLinkChangedEventArgs(bool linkUp, PnSEventLevel level)
    {
        LinkUp = linkUp;
        Level = level;
    }

    public bool LinkUp { get; }
    public PnSEventLevel Level { get; }
}
