using System;
using System.Runtime.InteropServices;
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
    /// Read sample: reads all of I, then single elements and a typed accessor, then the FromPlc
    /// struct when I is long enough. Returns 0 on success and 1 on any early failure.
    /// </summary>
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

            // 1) 整段读输入 I
            var err = driver.Read(out var iBuf);
            if (err == PnSErrorCode.PnSErrorOK && iBuf != null)
            {
                Console.WriteLine("读 I (" + iBuf.Length + " 字节): " + ToHex(iBuf, 16));
            }
            else
            {
                Console.WriteLine("读 I 失败: " + err + " (" + driver.LastServiceError + ")");
            }

            // 2) 元素访问器读 I（只读）
            Console.WriteLine("In[0]=" + driver.ProcessData.In[0].Content +
                " In[2].AsUInt16=0x" + driver.ProcessData.In[2].AsUInt16.ToString("X4"));

            // 3) 类型化读 I（FromPlc）；I 短于结构体时跳过
            if (driver.ProcessData.Inputs.Length >= Marshal.SizeOf<FromPlc>())
            {
                var fromPlc = new FromPlc();
                var rc = driver.ProcessData.Read(ref fromPlc);
                Console.WriteLine("FromPlc: rc=" + rc + " Present=" + fromPlc.Present + " Status=" + fromPlc.Status);
            }
            else
            {
                Console.WriteLine("I 段 " + Marshal.SizeOf<FromPlc>() + " 字节不足, 跳过 FromPlc 读取");
            }

            driver.Stop();
            Console.WriteLine("IO 设备已停止");
        }
        Console.WriteLine("示例完成。");
        return 0;
    }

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
