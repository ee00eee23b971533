namespace Garlavex.PnS;

/// <summary>
/// PROFINET I/O 状态快照 (只读视图)。
/// <para>
/// 每字节取值 0x80 视为 GOOD, 其余视为非 GOOD。
/// 输出 IOCS 全为 0x80 表示主站已消费输出; 输入/输出 IOPS 全为 0x80 且读取成功表示对应过程数据有效。
/// </para>
/// </summary>
public sealed class PnSIoStatus
{
    internal PnSIoStatus(byte[] inputIops, byte[] inputIocs,
        byte[] outputIops, byte[] outputIocs,
        bool inputValid, bool outputValid)
    {
        // The arrays are copied, so later changes by the caller cannot alter this snapshot. A null
        // argument is treated as an empty array.
        _inputIops = (byte[])(inputIops ?? Array.Empty<byte>()).Clone();
        _inputIocs = (byte[])(inputIocs ?? Array.Empty<byte>()).Clone();
        _outputIops = (byte[])(outputIops ?? Array.Empty<byte>()).Clone();
        _outputIocs = (byte[])(outputIocs ?? Array.Empty<byte>()).Clone();
        _inputValid = inputValid;
        _outputValid = outputValid;
        // The derived flags are computed once here. Empty arrays are never GOOD, so a zero-length
        // area leaves every flag false.
        _inputDataGood = inputValid && IsAllGood(_inputIops);
        _outputDataGood = outputValid && IsAllGood(_outputIops);
        // The consumed flag ignores outputValid, so only the IOCS bytes decide it.
        _outputConsumed = IsAllGood(_outputIocs);
        _allGood = _inputDataGood && _outputDataGood && _outputConsumed;
    }

    /// <summary>输入(IOPS)长度 (字节)。</summary>
    public int InputLength => _inputIops.Length;

    /// <summary>输出(IOPS)长度 (字节)。</summary>
    public int OutputLength => _outputIops.Length;

    /// <summary>输入 IOPS, 返回防御性拷贝。</summary>
    public byte[] InputIops => (byte[])_inputIops.Clone();

    /// <summary>输入 IOCS, 返回防御性拷贝。</summary>
    public byte[] InputIocs => (byte[])_inputIocs.Clone();

    /// <summary>输出 IOPS(主站把输出标记为有效时应为 0x80), 返回防御性拷贝。</summary>
    public byte[] OutputIops => (byte[])_outputIops.Clone();

    /// <summary>输出 IOCS(输出被主站消费时应为 0x80), 返回防御性拷贝。</summary>
    public byte[] OutputIocs => (byte[])_outputIocs.Clone();

    /// <summary>输入状态最近一次是否读取成功。</summary>
    public bool InputValid => _inputValid;

    /// <summary>输出状态最近一次是否读取成功。</summary>
    public bool OutputValid => _outputValid;

    /// <summary>最近一次采样判定为 IOPS 全 GOOD 且输入读取成功。</summary>
    public bool InputDataGood => _inputDataGood;

    /// <summary>最近一次采样判定为 IOPS 全 GOOD 且输出读取成功。</summary>
    public bool OutputDataGood => _outputDataGood;

    /// <summary>最近一次采样判定主站已把输出标记为"已消费"(输出 IOCS 全 0x80)。</summary>
    public bool OutputConsumed => _outputConsumed;

    /// <summary>全链判定: <see cref="InputDataGood"/> 且 <see cref="OutputDataGood"/> 且 <see cref="OutputConsumed"/>。</summary>
    public bool AllGood => _allGood;

    /// <summary>判断单字节是否为 GOOD(0x80)。</summary>
    public static bool IsGood(byte ioxs) => ioxs == 0x80;

    /// <summary>判断一组 IO 字节是否全部为 GOOD。空数组返回 false。</summary>
    public static bool IsAllGood(byte[]? ioxs)
    {
        // Empty input returns false, so a snapshot with no data is never reported as GOOD.
        if (ioxs == null || ioxs.Length == 0) return false;
        for (int i = 0; i < ioxs.Length; i++)
        {
            if (ioxs[i] != 0x80) return false;
        }
        return true;
    }

    /// <summary>全链诊断摘要(面向现场排查的简短状态描述)。</summary>
    public override string ToString()
    {
        if (_allGood) return "IOPS=IOCS 全链 GOOD";
        return $"输入数据有效={_inputDataGood} / 输出数据有效={_outputDataGood} / 输出已消费={_outputConsumed}"
            + $" / 输入有效标记={_inputValid} / 输出有效标记={_outputValid}";
    }

    /// <summary>空快照(未启动或无数据)的占位,不分配实例时首选。</summary>
    public static PnSIoStatus Empty { get; } = new(
        Array.Empty<byte>(), Array.Empty<byte>(),
        Array.Empty<byte>(), Array.Empty<byte>(),
        false, false);

    // 字段(只读) + 防御性拷贝, 对外不泄露内部数组。

    /// <summary>输入 IOPS 快照。</summary>
    private readonly byte[] _inputIops;
    /// <summary>输入 IOCS 快照。</summary>
    private readonly byte[] _inputIocs;
    /// <summary>输出 IOPS 快照(主站把输出标记为有效时为 0x80)。</summary>
    private readonly byte[] _outputIops;
    /// <summary>输出 IOCS 快照(输出被主站消费时为 0x80)。</summary>
    private readonly byte[] _outputIocs;
    /// <summary>输入状态是否读取成功。</summary>
    private readonly bool _inputValid;
    /// <summary>输出状态是否读取成功。</summary>
    private readonly bool _outputValid;
    private readonly bool _inputDataGood;
    private readonly bool _outputDataGood;
    private readonly bool _outputConsumed;
    private readonly bool _allGood;
}
