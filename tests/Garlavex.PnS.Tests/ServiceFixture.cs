using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garlavex.PnS.Tests;

/// <summary>
/// Starts what the jobs need as the README starts it: the device stand-in (it owns /dev/darrart_pns)
/// and GarlavexPnSHost with a fresh GARLAVEX_PNS_STATE_DIR and its own PnSConfig.xml; stops both after.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    internal const string Device = PnSNativeLibrary.LinuxDeviceNode;
    /// <summary>
    /// This is the parent of the test binaries' folder; stubs and Service sit under it.
    /// </summary>
    private static readonly string Out = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    private readonly Process _stub;
    private Process _host;

    public ServiceFixture()
    {
        StateDir = Directory.CreateTempSubdirectory("pns-state-").FullName;
        // This is set before any Launch, because started processes take this process's
        // environment.
        Environment.SetEnvironmentVariable("GARLAVEX_PNS_STATE_DIR", StateDir);
        ConfigPath = Path.Combine(StateDir, "PnSConfig.xml");
        // These 16/16 lengths and the 3-byte record at 1/2/48 are what SdkTests and
        // RecordsComeFromTheConfigFile assert.
        File.WriteAllText(ConfigPath, """
            <PnSConfig>
              <SlotLayout>
                <Module Slot="1"><InputLength>16</InputLength><OutputLength>16</OutputLength>
                  <Submodule Subslot="1"><IoItem Direction="Input" Offset="0" Length="2" /></Submodule>
                </Module>
              </SlotLayout>
              <UserRecords>
                <Record Slot="1" Subslot="2" Index="48">c0ffee</Record>
              </UserRecords>
            </PnSConfig>
            """);
        _stub = Launch("dotnet", Path.Combine(Out, "stubs", "darrart_pns", "darrart_pns.dll"));
        // The host starts only once the node exists at the full shared-image size, never on a
        // partly created node.
        WaitUntil(() => File.Exists(Device) && new FileInfo(Device).Length == PnSSharedImage.SharedMemorySize, "stand-in node");
        StartHost();
    }

    public string StateDir { get; }
    public string ConfigPath { get; }
    public static string HostPath => Path.Combine(Out, "Service", "GarlavexPnSHost");

    public void StartHost()
    {
        _host = Launch(HostPath, ConfigPath);
        // Readiness means the control-plane port accepts a TCP connection.
        WaitUntil(PortOpen, "control plane port");
    }

    /// <summary>Stops the service with SIGTERM (handled as Ctrl+C is); returns its exit code and what it printed.</summary>
    public (int ExitCode, string Output) StopHost()
    {
        // 15 is SIGTERM. After 10 s the process is killed outright.
        kill(_host.Id, 15);
        if (!_host.WaitForExit(10000)) _host.Kill();
        return (_host.ExitCode, _host.StandardOutput.ReadToEnd());
    }

    /// <summary>Types a line on the stand-in's stdin ("down" pulls the cable, "up" plugs it back).</summary>
    public void Cable(string line) => _stub.StandardInput.WriteLine(line);

    public static Process Launch(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        process.StandardInput.AutoFlush = true;
        return process;
    }

    /// <summary>
    /// The condition is polled every 50 ms. A TimeoutException naming what was awaited is thrown
    /// once timeoutMs has passed without success.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 20000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("等待超时: " + what);
            Thread.Sleep(50);
        }
    }

    private static bool PortOpen()
    {
        try
        {
            // A completed connect means the port is listening. A SocketException means it is not
            // listening yet.
            using var tcp = new TcpClient("127.0.0.1", PnSControlPlane.ApiPort);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // A host that has already exited is not signalled again.
        if (!_host.HasExited) StopHost();
        kill(_stub.Id, 15);
        _stub.WaitForExit(10000);
        // The state folder is removed only after both processes have ended.
        Directory.Delete(StateDir, true);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}
