/*
 * Starts the device and writes the output area Q in several ways in turn: a four-byte block write,
 * typed element writes, a single-byte write, and a typed ref mapping of ToPlc when Q is long
 * enough. It then prints up to 16 bytes of the output shadow and stops. The exit code is 1 if the
 * service is not ready or Start fails, and 0 otherwise.
 */
using System;
using System.Runtime.InteropServices;
using Garlavex.PnS;

// ============================================================
// Garlavex.PnS.RallaNo C#SDK—— 写 IO 示例
//
// 使用方式：工程默认不编译本文件（DefaultItemExcludes=*Example.cs）。
// 任选其一：
//   · 独立项：新建控制台工程，引用 Garlavex/RallaNo.cs
//   · 或临时加入排除：<Compile Remove="*Example.cs" /> + <Compile Include="WriteIoExample.cs" />
// 先用 RallaNoSvc.cmd install 装载 Windows 服务，再以管理员权限运行；编译前确保 service/RallaNoSvc.exe 已存在，否则构建失败。
// C# 版无需薄垫片：服务启动/托管与易用写导出全部由 SDK 提供。
// 本示例演示「输出 Q 写」：整段写、元素访问器写、单字节写与类型化钉页映射。
// ============================================================
internal static class WriteIoExample
{
    private static int Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        if (!RallaNo.IsServiceReady)
        {
            Console.WriteLine("服务未就绪: " + RallaNo.LastError);
            return 1;
        }

        using (var driver = RallaNo.Connect())
        {
            var er = driver.Start();
            if (er != PnSErrorCode.PnSErrorOK)
            {
                Console.WriteLine("启动失败: " + er + " (" + driver.LastServiceError + ")");
                return 1;
            }

            var q = new byte[] { 0x11, 0x22, 0x33, 0x44 };
            var err = driver.Write(q);
            Console.WriteLine("整段写 Q 前 4 字节: " + err);

            // Q 段长度 = 参数设定值（OutputLength）
            Console.WriteLine("Q 长度契约: OutputLength=" + driver.OutputLength);

            // 元素访问器按声明类型写 Q（推荐）
            driver.ProcessData.Out[0].Content = 1;
            driver.ProcessData.Out[1].Content = 0;
            driver.ProcessData.Out[2].AsUInt16 = 0x1234;
            Console.WriteLine("元素视图已写 Out[0]=0x01 Out[2]=0x1234");

            driver.SetByteAt(0, 0xAA);
            // This readback of Out[0] follows SetByteAt(0, 0xAA), which writes the same index that
            // Out[0].Content = 1 set earlier.
            Console.WriteLine("Q[0] 已置 0xAA (回读=" + driver.ProcessData.Out[0].Content + ")");

            // 类型化 Q 区钉页（OutputsMapping<T>，ref 指针式）：对 ref 赋字段直接写进周期影子；Q 短于 T 时跳过
            byte[] outShadow;
            // OutputLength is compared with the marshalled size of ToPlc, so the mapping is taken
            // only when Q covers the whole struct.
            if (driver.OutputLength >= Marshal.SizeOf<ToPlc>())
            {
                // outPage is a ref local, so the field assignments and the values printed below go
                // through the mapped storage rather than a copy.
                ref var outPage = ref driver.ProcessData.OutputsMapping<ToPlc>();
                outPage.Ready = 1;
                outPage.Busy = 0;
                Console.WriteLine("钉页 Q: Ready=" + outPage.Ready + " Busy=" + outPage.Busy +
                    " (写下的下个周期发出)");
            }
            else
            {
                Console.WriteLine("Q 段 " + Marshal.SizeOf<ToPlc>() + " 字节不足, 跳过钉页映射");
            }

            // This is read after both branches, so the dump shows Q as every earlier write left
            // it, whether or not the mapping ran.
            outShadow = driver.ProcessData.Outputs;
            Console.WriteLine("回读 Q 影子 (" + outShadow.Length + " 字节): " + ToHex(outShadow, 16));

            driver.Stop();
            Console.WriteLine("IO 设备已停止");
        }
        Console.WriteLine("示例完成。");
        return 0;
    }

    /// <summary>
    /// Formats at most max bytes as two uppercase hex digits plus a space each, then trims the
    /// trailing space; for example, {0x11, 0x22} gives "11 22", and an empty array gives an empty
    /// string.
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
    /// Turns a value 0–15 into '0'–'9' or 'A'–'F'.
    /// </summary>
    private static char GetHex(int v) => (char)(v < 10 ? '0' + v : 'A' + v - 10);
}
