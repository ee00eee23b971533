using System;
using Garlavex.PnS;

// ============================================================
// Garlavex.PnS.RallaNo C#SDK—— 基础示例
//
// 使用方式：工程默认不编译本文件（DefaultItemExcludes=*Example.cs）。
// 任选其一：
//   · 独立项：新建控制台工程，引用 Garlavex/RallaNo.cs
//   · 或临时加入排除：<Compile Remove="*Example.cs" /> + <Compile Include="BasicExample.cs" />
// 运行示例前先用 RallaNoSvc.cmd install 装载 Windows 服务，再以管理员权限运行本程序。
// 编译前确保 service/RallaNoSvc.exe 已存在，否则构建失败。
// C# 版无需薄垫片：服务启动/托管与易用导出全部由 SDK 提供。
// 本示例使用元素访问器 (Content) 与影子区读写。
// ============================================================

internal static class BasicExample
{
    private static int Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // 自检 SDK 版本，预检用可选 API：服务未就绪时按返回值分支，不抛异常
        Console.WriteLine("Garlavex Profinet Slave C# SDK 版本: " +
            typeof(RallaNo).Assembly.GetName().Version?.ToString());
        // These status values are static on RallaNo, so they can be printed before any driver
        // exists.
        Console.WriteLine("服务就绪: " + RallaNo.IsServiceReady);
        Console.WriteLine("主站已连接: " + RallaNo.ServiceConnected);
        Console.WriteLine("服务端状态: " + RallaNo.ServiceState + "  等待原因: " + RallaNo.ServiceWaitReason);
        Console.WriteLine("状态文案: " + RallaNo.ServiceStatusMessage);
        if (!RallaNo.IsServiceReady)
        {
            Console.WriteLine("服务未就绪: " + RallaNo.LastError + " (码 " + RallaNo.LastErrorCode + ")");
            return 1;
        }

        // The using block disposes the driver on every exit path, including the early return after
        // a failed Start.
        using (var driver = RallaNo.Connect())
        {
            var er = driver.Start();
            if (er != PnSErrorCode.PnSErrorOK)
            {
                Console.WriteLine("启动失败: " + er + " (" + driver.LastServiceError + ")");
                return 1;
            }
            Console.WriteLine("IO 设备已启动: attached=" + driver.Attached
                + " running=" + driver.IsRunning + " connected=" + driver.Connected);

            // 1) 整段回写输出 Q
            var q = new byte[] { 0x11, 0x22, 0x33, 0x44 };
            Console.WriteLine("写 Q 前 4 字节: " + driver.Write(q));

            // 2) 单字节写 Q
            driver.SetByteAt(0, 0xAA);
            Console.WriteLine("Q[0] 已置 0xAA");

            // 3) 读 I
            var err = driver.Read(out var iBuf);
            // The buffer is printed only when the call reports success and also hands back an
            // array.
            if (err == PnSErrorCode.PnSErrorOK && iBuf != null)
            {
                Console.WriteLine("读 I (" + iBuf.Length + " 字节): " + ToHex(iBuf, 8));
                Console.WriteLine("I[0]=" + driver.ByteAt(0) + " (控制器每周期就地覆盖)");
            }
            else
            {
                Console.WriteLine("读 I 失败: " + err + " (" + driver.LastServiceError + ")");
            }

            // 4) 元素级访问影子区
            Console.WriteLine("In[0]=" + driver.ProcessData.In[0].Content +
                " Out 影子 len=" + driver.ProcessData.Outputs.Length);
            driver.ProcessData.Out[0].Content = 0x55;
            Console.WriteLine("Out[0] 已写 0x55");

            // Stop is called explicitly before the using block disposes the driver.
            driver.Stop();
            Console.WriteLine("IO 设备已停止");
        }
        Console.WriteLine("示例完成。");
        return 0;
    }

    /// <summary>
    /// Formats at most max bytes as uppercase hex pairs separated by spaces. For example, {0x11,
    /// 0x22, 0x33, 0x44} with max 8 gives len 4 and a 12-char buffer, which becomes "11 22 33 44"
    /// after TrimEnd drops the last space. An empty array gives an empty string.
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
    /// Maps a nibble 0–15 to a hex digit: 9 gives '9', 10 gives 'A' and 15 gives 'F'.
    /// </summary>
    private static char GetHex(int v) => (char)(v < 10 ? '0' + v : 'A' + v - 10);
}
