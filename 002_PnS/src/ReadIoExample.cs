using System;
using Garlavex.PnS;

// ============================================================
// Garlavex.PnS.RallaNo C#SDK—— 读 IO 示例
//
// 使用方式：工程默认不编译本文件（DefaultItemExcludes=*Example.cs）。
// 任选其一：
//   · 独立项：新建控制台工程，引用 Garlavex/RallaNo.cs
//   · 或临时加入排除：<Compile Remove="*Example.cs" /> + <Compile Include="ReadIoExample.cs" />
// 先用 RallaNoSvc.cmd install 装载 Windows 服务，再以管理员权限运行；编译前确保 service/RallaNoSvc.exe 已存在，否则构建失败。
// ============================================================
internal static class ReadIoExample
{
    /// <summary>
    /// Same formatter as the other samples: up to max bytes as "HH HH", with the trailing space
    /// trimmed.
    /// </summary>
    private static string ToHex(byte[] data, int max)
    {
        int len = Math.Min(data.Length, max);
        var sb = new char[len * 3];
        for (int i = 0; i < len; i++)
        {
            sb[i * 3] = GetHex(data[i] >> 4);
            sb[i * 3 + 1] = GetHex(data[i] & 0x0F);
            sb[i * 3 + 2] = ' ';
        }
        return new string(sb).TrimEnd();
    }

    /// <summary>
    /// Maps a single nibble from 0 to 15 to '0'-'9' or 'A'-'F'.
    /// </summary>
    private static char GetHex(int v) => (char)(v < 10 ? '0' + v : 'A' + v - 10);
}
