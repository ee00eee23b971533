namespace Garlavex.PnS;

// DeployNameConst
// 部署标识统一常量。XOR 编码源名，不让完整外部标识以字面量出现在程序集中。
// 覆盖：NIC 标识值名、RT Client/GUI 互斥、PnS 服务名、绑定窗体名、netcfg 工具名。
internal static class DeployNameConst
{
    /// <summary>
    /// Each code is XORed with 0x5A to give one UTF-16 char, so the output length always equals the
    /// array length and an empty array gives an empty string.
    /// </summary>
    private static string FromCodes(int[] codes)
    {
        var sb = new char[codes.Length];
        for (int i = 0; i < codes.Length; i++) sb[i] = (char)(codes[i] ^ 0x5A);
        return new string(sb);
    }

    // PnS NIC 注册表标识值名。
    private static readonly int[] NicRegValueNameCodes =
        { 20, 63, 46, 25, 60, 61, 19, 52, 41, 46, 59, 52, 57, 63, 19, 62 };

    // RT Client 单例互斥锁名。
    private static readonly int[] RtClientMutexNameCodes =
    {
        29, 54, 53, 56, 59, 54, 6, 30, 59, 40, 40, 59, 10, 52, 9, 5, 8,
        63, 59, 54, 46, 51, 55, 63, 25, 54, 51, 63, 52, 46
    };

    // GUI 单例互斥锁名。
    private static readonly int[] GuiMutexNameCodes =
    {
        29, 54, 53, 56, 59, 54, 6, 30, 59, 40, 40, 59, 116, 10, 52, 9, 116, 29, 15, 19, 5, 9,
        51, 52, 61, 54, 63, 19, 52, 41, 46, 59, 52, 57, 63
    };

    // PnS SCM 服务名。
    private static readonly int[] PnsServiceNameCodes =
        { 30, 59, 40, 40, 59, 8, 14, 5, 10, 52, 9 };

    // PnS 绑定窗体名。
    private static readonly int[] BindFormNameCodes =
        { 30, 59, 40, 40, 59, 8, 14, 10, 52, 9 };

    // 外部占位名（netcfg）。
    private static readonly int[] NetcfgToolNameCodes =
        { 52, 63, 46, 57, 60, 61 }; // "netcfg"

    /// <summary>
    /// Static readonly fields run in textual order, so the code arrays above must stay declared
    /// before these decoded fields or FromCodes would receive null.
    /// </summary>
    internal static readonly string NicRegValueName    = FromCodes(NicRegValueNameCodes);
    internal static readonly string RtClientMutexName  = FromCodes(RtClientMutexNameCodes);
    internal static readonly string GuiMutexName       = FromCodes(GuiMutexNameCodes);
    /// <summary>
    /// The service, form and mutex names are decoded once per process; every caller that matches
    /// them against live objects depends on these exact arrays.
    /// </summary>
    internal static readonly string PnsServiceName     = FromCodes(PnsServiceNameCodes);
    internal static readonly string BindFormName       = FromCodes(BindFormNameCodes);
    internal static readonly string NetcfgToolName     = FromCodes(NetcfgToolNameCodes);
}
