namespace Garlavex.PnS;

// LicenseRegistryConst
// 证书标识统一常量。
// 注册表路径、证书标识值名只以 XOR 编码形式保存，不以字面量出现。
//
// Registry 路径默认放 "SOFTWARE\" 形态相对路径，调用方按需前缀
// "HKEY_LOCAL_MACHINE\\" 或 "HKEY_CURRENT_USER\\" 自行组装。
internal static class LicenseRegistryConst
{
    /// <summary>
    /// Same XOR 0x5A decoding as DeployNameConst; an array encoded with a different key would
    /// decode to a different string.
    /// </summary>
    private static string FromCodes(int[] codes)
    {
        var sb = new char[codes.Length];
        for (int i = 0; i < codes.Length; i++) sb[i] = (char)(codes[i] ^ 0x5A);
        return new string(sb);
    }

    // 证书注册表路径
    private static readonly int[] PathCodes =
    {
        9, 21, 28, 14, 13, 27, 8, 31, 6, 30, 59, 40, 40, 59, 6, 10, 40, 53,
        60, 51, 52, 63, 46, 6, 22, 51, 57, 63, 52, 41, 63
    };

    // 证书注册表值名
    private static readonly int[] CertificateNameCodes =
        { 25, 63, 40, 46, 51, 60, 51, 57, 59, 46, 63 };

    /// <summary>
    /// The path is relative, with no hive prefix; callers prepend HKEY_LOCAL_MACHINE or
    /// HKEY_CURRENT_USER themselves.
    /// </summary>
    internal static readonly string RegistryPath        = FromCodes(PathCodes);
    internal static readonly string CertificateValueName = FromCodes(CertificateNameCodes);
}
