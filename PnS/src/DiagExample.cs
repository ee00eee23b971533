/*
 * Connects to the service at an explicit address and port, starts the device, prints the
 * connection flag and two fields of one diagnostic snapshot, then stops. A PnSServiceException
 * from any of these steps is reported and gives exit code 1; a not-ready service or a failed Start
 * also returns 1.
 */
using System;
using Garlavex.PnS;

// ============================================================
// Garlavex.PnS.RallaNo C#SDK—— 诊断示例（诊断快照）
//
// 使用方式：工程默认不编译本文件（DefaultItemExcludes=*Example.cs）。
// 任选其一：
//   · 独立项：新建控制台工程，引用 Garlavex/RallaNo.cs
//   · 或临时加入排除：<Compile Remove="*Example.cs" /> + <Compile Include="DiagExample.cs" />
// 先用 RallaNoSvc.cmd install 装载 Windows 服务，再以管理员权限运行；编译前确保 service/RallaNoSvc.exe 已存在，否则构建失败。
// ============================================================
internal static class DiagExample
{
    private static int Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        if (!RallaNo.IsServiceReady)
        {
            Console.WriteLine("服务未就绪: " + RallaNo.LastError);
            return 1;
        }

        try
        {
            // The using declaration disposes the driver whenever the try block is left, whether on
            // success, early return or exception.
            using var driver = RallaNo.Connect("127.0.0.1", 18840);
            var er = driver.Start();
            if (er != PnSErrorCode.PnSErrorOK)
            {
                Console.WriteLine("启动失败: " + er + " (" + driver.LastServiceError + ")");
                return 1;
            }

            Console.WriteLine("Connected=" + driver.Connected);

            // DiagSnapshot is read once into snap, and both printed fields come from that same
            // object.
            var snap = driver.DiagSnapshot;
            Console.WriteLine("IocrActive=" + snap.IocrActive);
            Console.WriteLine("RxRtFrames=" + snap.RxRtFrames);

            driver.Stop();
        }
        catch (PnSServiceException e)
        {
            Console.WriteLine("读诊断失败: " + e.Message);
            return 1;
        }

        Console.WriteLine("示例完成。");
        return 0;
    }
}
