// Stand-in (stub) for the darrart_pns kernel module, its NIC and the PROFINET controller (PLC).
// These machines have neither the device nor a PLC: this program publishes /dev/darrart_pns as a
// plain file with the shared-image layout (header + input area + output area) and plays the
// controller's side of the cyclic exchange in it. The controller program is a loopback: every cycle
// it sends back, as the device's input payload, what the device's output payload holds.
// stdin: "down" pulls the cable, "up" plugs it back. Written from the image contract alone.
//
// Usage: dotnet run --project stubs/darrart_pns -- [input bytes] [output bytes]   (root: creates the node)
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

const string Node = "/dev/darrart_pns";
const int HeaderSize = 224, AreaSize = 1440, ImageSize = HeaderSize + 2 * AreaSize;
const int InputPrefix = 4, InputTrailer = 1, OutputPrefix = 3;
const uint Version = 0x00010000, DataExchange = 5, Aborted = 6;
const byte Good = 0x80, Bad = 0x00;
// Header offsets (little-endian, natural alignment of the C header).
const int OffSize = 0, OffVersion = 4, OffState = 16, OffLinkUp = 20, OffConnected = 24, OffActiveIocr = 28,
    OffHeartbeat = 32, OffCycle = 40, OffRx = 56, OffTx = 64, OffRxRt = 72, OffTxRt = 80, OffWatchdog = 104,
    OffLastRxTsc = 112, OffLastTxTsc = 120, OffInOffset = 128, OffInLength = 132, OffOutOffset = 136, OffOutLength = 140,
    OffInputValid = 144, OffOutputDirty = 148, OffIocrActive = 152, OffIocrHealthy = 156, OffCpmCycle = 160;

int inputBytes = args.Length > 0 ? int.Parse(args[0]) : 16;
int outputBytes = args.Length > 1 ? int.Parse(args[1]) : 16;
int inputArea = InputPrefix + inputBytes + InputTrailer, outputArea = OutputPrefix + outputBytes;
if (inputBytes < 0 || outputBytes < 0 || inputArea > AreaSize || outputArea > AreaSize)
{
    Console.Error.WriteLine($"长度非法: 输入 {inputBytes}, 输出 {outputBytes} (每区连前缀最多 {AreaSize} 字节)");
    return 2;
}
int inputOffset = HeaderSize, outputOffset = HeaderSize + AreaSize;

using (var create = new FileStream(Node, FileMode.Create, FileAccess.ReadWrite))
{
    create.SetLength(ImageSize);
}
using var file = MemoryMappedFile.CreateFromFile(Node, FileMode.Open, null, ImageSize, MemoryMappedFileAccess.ReadWrite);
using var image = file.CreateViewAccessor(0, ImageSize);
image.Write(OffInOffset, (uint)inputOffset);
image.Write(OffInLength, (uint)inputArea);
image.Write(OffOutOffset, (uint)outputOffset);
image.Write(OffOutLength, (uint)outputArea);
image.Write(OffVersion, Version);
image.Write(OffSize, (uint)ImageSize);

var stop = new CancellationTokenSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
bool cable = true;
var stdin = new Thread(() =>
{
    // An empty or closed stdin (started in the background) ends this reader only, not the stand-in.
    string? line;
    while ((line = Console.In.ReadLine()) != null)
    {
        switch (line.Trim().ToLowerInvariant())
        {
            case "down":
                if (cable) image.Write(OffWatchdog, image.ReadUInt64(OffWatchdog) + 1);
                cable = false;
                Console.WriteLine("网线已拔出 (link down)");
                break;
            case "up":
                cable = true;
                Console.WriteLine("网线已插回 (link up)");
                break;
        }
    }
}) { IsBackground = true };
stdin.Start();
Console.WriteLine($"{Node} 已创建: 输入 {inputBytes} 字节, 输出 {outputBytes} 字节; 输入 down / up 拔插网线, Ctrl+C 退出");

var payload = new byte[Math.Min(inputBytes, outputBytes)];
ulong cycle = 0;
while (!stop.IsCancellationRequested)
{
    cycle++;
    bool up = cable;
    image.Write(OffHeartbeat, cycle);
    image.Write(OffCycle, cycle);
    image.Write(OffState, up ? DataExchange : Aborted);
    image.Write(OffLinkUp, up ? 1u : 0u);
    image.Write(OffConnected, up ? 1u : 0u);
    image.Write(OffActiveIocr, up ? 2u : 0u);
    image.Write(OffIocrActive, up ? 2u : 0u);
    image.Write(OffIocrHealthy, up ? 2u : 0u);
    image.Write(OffInputValid, up ? 1u : 0u);
    byte ioxs = up ? Good : Bad;
    for (int i = 0; i < InputPrefix; i++) image.Write(inputOffset + i, ioxs);
    image.Write(inputOffset + InputPrefix + inputBytes, ioxs);
    for (int i = 0; i < OutputPrefix; i++) image.Write(outputOffset + i, ioxs);
    if (up)
    {
        // The controller's program: loop the device's Q back into its I.
        image.ReadArray(outputOffset + OutputPrefix, payload, 0, payload.Length);
        image.WriteArray(inputOffset + InputPrefix, payload, 0, payload.Length);
        if (image.ReadUInt32(OffOutputDirty) != 0) image.Write(OffOutputDirty, 0u);
        ulong tsc = (ulong)Environment.TickCount64;
        foreach (int counter in new[] { OffRx, OffTx, OffRxRt, OffTxRt })
            image.Write(counter, image.ReadUInt64(counter) + 1);
        image.Write(OffCpmCycle, cycle);
        image.Write(OffLastRxTsc, tsc);
        image.Write(OffLastTxTsc, tsc);
    }
    Thread.Sleep(2);
}

image.Dispose();
file.Dispose();
File.Delete(Node);
Console.WriteLine($"{Node} 已移除");
return 0;
