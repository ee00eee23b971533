/*
 * Brings up and locates the local control plane that SDK calls reach on a fixed loopback port.
 * EnsureReady is the entry point. On Windows it queries the user service through the Service
 * Control Manager and refuses to start it while the machine-wide UserStopped registry flag is set,
 * unless the start is forced. Otherwise it starts the service if needed, polls until the service
 * reports running, then polls the TCP port. On other hosts it only waits for the port. Separately,
 * the internal API header value is read once, lazily, from the first candidate key file that holds
 * 64 hex digits, either plain or DPAPI-sealed. Most helpers report failure as an empty string,
 * false or a Win32 error code rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Garlavex.PnS;

internal static class PnSControlPlane
{
    internal const string DriverServiceName = "GarlavexRT_PnS";
    internal const string UserServiceName = "RallaNoService";
    internal const int ApiPort = 18840;

    private const uint SERVICE_RUNNING = 4;
    private const uint SERVICE_START_PENDING = 2;
    private const uint SERVICE_STOP_PENDING = 3;
    /// <summary>
    /// Ten-second bound reused by WaitUntilRunning and WaitPort; the clock is only checked between
    /// attempts, so a wait can run slightly past it.
    /// </summary>
    private const int WaitMs = 10000; // 10 秒 (秒级加载对齐)

    // The control-plane secret file may be sealed with DPAPI; the SDK decrypts it on read.
    private const string Dpapi1Prefix = "DPAPI1:";

    // Machine-global UserStopped lives under the service key.
    private const string UserStoppedValueName = "UserStopped";
    /// <summary>
    /// KEY_READ access and the REG_DWORD type code, used only by IsUserStopped.
    /// </summary>
    private const uint KeyRead = 0x20019;
    private const uint RegDword = 4;

    /// <summary>
    /// Win32 error codes that EnsureServiceRunning maps to distinct messages; any other nonzero
    /// code falls through to a generic one.
    /// </summary>
    private const uint ERROR_ACCESS_DENIED = 5;
    private const uint ERROR_SERVICE_ALREADY_RUNNING = 1056;
    private const uint ERROR_SERVICE_DISABLED = 1058;
    private const uint ERROR_SERVICE_DOES_NOT_EXIST = 1060;

    /// <summary>
    /// Connect and query-status rights suffice for QueryServiceState, while StartWindowsService
    /// also asks for start rights, which a non-elevated caller may be refused.
    /// </summary>
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_START = 0x0010;

    /// <summary>
    /// Mirrors the Win32 DATA_BLOB layout (byte count, then pointer) that CryptUnprotectData reads
    /// and fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        uint dwFlags,
        ref DataBlob pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyExW(
        IntPtr hKey,
        string lpSubKey,
        uint ulOptions,
        uint samDesired,
        out IntPtr phkResult);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(
        IntPtr hKey,
        string lpValueName,
        IntPtr lpReserved,
        out uint lpType,
        byte[] lpData,
        ref uint lpcbData);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(IntPtr hKey);

    // Service Manager status path — no sc.exe subprocess, no Process.WaitForExit.
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr serviceHandle, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceW(IntPtr serviceHandle, uint numServiceArgs, IntPtr serviceArgVectors);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Matches the Win32 SERVICE_STATUS field order; only dwCurrentState is read here, compared
    /// with the running and pending constants above.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    // Internal API header name.
    internal static readonly string InternalApiHeaderName =
        Encoding.UTF8.GetString(Array.ConvertAll(new byte[] {
            0x02, 0x77, 0x1E, 0x3B, 0x28, 0x28, 0x3B, 0x77, 0x13, 0x34, 0x2E, 0x3F, 0x28, 0x34, 0x3B, 0x36
        }, b => (byte)(b ^ 0x5A)));

    /// <summary>
    /// File name looked up under each candidate config directory built by
    /// InternalApiKeyCandidateFiles.
    /// </summary>
    private static readonly string InternalApiKeyName = ".internal-api";
    private static readonly string UserServiceRegistryPath = @"SYSTEM\CurrentControlSet\Services\RallaNoService";
    /// <summary>
    /// Predefined HKEY_LOCAL_MACHINE handle; the unchecked cast keeps the high bit so the value
    /// sign-extends to the handle form the registry API expects on 64-bit processes.
    /// </summary>
    private static readonly IntPtr HkeyLocalMachine = new IntPtr(unchecked((int)0x80000002));

    /// <summary>
    /// ExecutionAndPublication lets only one thread run LoadInternalApiKey, and its result, an
    /// empty string included, is cached for the life of the process, so a key file that appears
    /// later is not picked up.
    /// </summary>
    private static readonly Lazy<string> InternalApiKeyCache =
        new Lazy<string>(LoadInternalApiKey, LazyThreadSafetyMode.ExecutionAndPublication);

    internal static string InternalApiHeaderValue => InternalApiKeyCache.Value;

    /// <summary>
    /// Returns the first nonempty key in candidate order; no usable file, or any exception, yields
    /// an empty string, so the Lazy never caches an exception.
    /// </summary>
    private static string LoadInternalApiKey()
    {
        try
        {
            foreach (string candidate in InternalApiKeyCandidateFiles())
            {
                string key = TryReadInternalApiFile(candidate);
                if (key.Length > 0)
                    return key;
            }
            return string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Candidate order: the config folder beside the registered service executable, then folders
    /// relative to the application base directory, then two fixed install folders on non-Windows
    /// hosts.
    /// </summary>
    private static List<string> InternalApiKeyCandidateFiles()
    {
        List<string> paths = new List<string>();

        // Empty when the service key is absent or the registry calls fail, as on non-Windows
        // hosts, because ReadServiceExePath turns every failure into an empty string.
        string serviceDir = ResolveServiceExeDir();
        if (serviceDir.Length > 0)
            paths.Add(Path.Combine(serviceDir, "config", InternalApiKeyName));

        // Trailing separators are stripped, and a null or empty base directory skips the four
        // relative candidates.
        string baseDir = (AppContext.BaseDirectory ?? string.Empty).TrimEnd('\\', '/');
        if (baseDir.Length > 0)
        {
            paths.Add(Path.Combine(baseDir, "config", InternalApiKeyName));
            paths.Add(Path.Combine(baseDir, "..", "Service", "config", InternalApiKeyName));
            paths.Add(Path.Combine(baseDir, "..", "..", "Service", "config", InternalApiKeyName));
            paths.Add(Path.Combine(baseDir, "Service", "config", InternalApiKeyName));
        }

        if (!PnSNativeLibrary.IsWindows)
        {
            paths.Add(Path.Combine("/opt/garlavex/pns", "Service", "config", InternalApiKeyName));
            paths.Add(Path.Combine("/opt/garlavex/pns", "config", InternalApiKeyName));
        }

        return paths;
    }

    private static string ResolveServiceExeDir()
    {
        string servicePath = ReadServiceExePath();
        if (servicePath.Length == 0)
            return string.Empty;
        try
        {
            return Path.GetDirectoryName(servicePath) ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reads the service ImagePath in two calls: the first, with a null buffer, returns the byte
    /// size, and the second fills a buffer of that size. Access 0x0001 | 0x0100 is query-value
    /// rights plus the 64-bit registry view, so a 32-bit process still reads the real service key.
    /// </summary>
    private static string ReadServiceExePath()
    {
        IntPtr serviceKey = IntPtr.Zero;
        try
        {
            int openResult = RegOpenKeyExW(
                HkeyLocalMachine,
                UserServiceRegistryPath,
                0,
                0x0001 | 0x00000100,
                out serviceKey);
            if (openResult != 0)
                return string.Empty;

            uint valueType;
            uint size = 0;
            int sizeResult = RegQueryValueExW(
                serviceKey,
                "ImagePath",
                IntPtr.Zero,
                out valueType,
                null,
                ref size);
            if (sizeResult != 0 || size == 0)
                return string.Empty;

            byte[] buffer = new byte[size];
            int readResult = RegQueryValueExW(
                serviceKey,
                "ImagePath",
                IntPtr.Zero,
                out valueType,
                buffer,
                ref size);
            // Only REG_SZ (1) and REG_EXPAND_SZ (2) are accepted; any other type gives an empty
            // path.
            if (readResult != 0 || (valueType != 1u && valueType != 2u))
                return string.Empty;

            // The bytes are UTF-16, and the stored NUL terminator is cut before normalizing.
            string raw = Encoding.Unicode.GetString(buffer).TrimEnd('\0').Trim();
            return NormalizeServiceExePath(raw);
        }
        catch (Exception)
        {
            return string.Empty;
        }
        finally
        {
            // The key handle is closed on every path, including early returns and exceptions.
            if (serviceKey != IntPtr.Zero)
                RegCloseKey(serviceKey);
        }
    }

    /// <summary>
    /// Extracts the executable path from a service command line after expanding environment
    /// variables. A quoted value keeps the text inside the first pair of quotes, so "C:\Svc\a
    /// b.exe" -run gives C:\Svc\a b.exe. An unquoted value is cut just after the first ".exe", so
    /// C:\Svc\a b.exe -run gives the same path. Without ".exe", the first space-separated token is
    /// kept.
    /// </summary>
    private static string NormalizeServiceExePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        string text = Environment.ExpandEnvironmentVariables(raw.Trim());
        if (text.Length > 0 && text[0] == '"')
        {
            int closingQuote = text.IndexOf('"', 1);
            // A closing quote at index 1 (an empty quoted part), or no closing quote at all, falls
            // back to stripping quote characters from both ends.
            text = closingQuote > 1 ? text.Substring(1, closingQuote - 1) : text.Trim('"');
        }
        else
        {
            int exeIndex = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            text = exeIndex >= 0 ? text.Substring(0, exeIndex + 4) : text.Split(' ')[0];
        }

        return text.Trim();
    }

    /// <summary>
    /// Text starting with the DPAPI1: prefix is base64 of a DPAPI-sealed key; otherwise the whole
    /// trimmed text must itself be 64 hex digits. Missing files and read errors give an empty
    /// string, which LoadInternalApiKey treats as a cue to try the next candidate.
    /// </summary>
    private static string TryReadInternalApiFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return string.Empty;
            // Trimming drops a trailing newline, so it does not break the 64-character length
            // check.
            string raw = File.ReadAllText(path, Encoding.ASCII).Trim();
            if (raw.StartsWith(Dpapi1Prefix, StringComparison.Ordinal))
                return TryUnprotectDpapi(raw.Substring(Dpapi1Prefix.Length));
            return IsHex64(raw) ? raw : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9, A-F or a-f, in any mix of case; 63 digits, or a 'g'
    /// anywhere, returns false.
    /// </summary>
    private static bool IsHex64(string text)
    {
        if (text.Length != 64)
            return false;
        foreach (char ch in text)
        {
            bool hex = (ch >= '0' && ch <= '9')
                || (ch >= 'A' && ch <= 'F')
                || (ch >= 'a' && ch <= 'f');
            if (!hex)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Decodes the base64 payload and copies it to unmanaged memory for CryptUnprotectData. The
    /// plaintext is accepted only if it is exactly 64 bytes of hex text. No entropy is passed, and
    /// the UI-forbidden flag keeps DPAPI from prompting. Malformed base64 throws inside the try and
    /// ends as an empty string.
    /// </summary>
    private static string TryUnprotectDpapi(string base64)
    {
        try
        {
            byte[] sealedData = Convert.FromBase64String(base64);
            if (sealedData.Length == 0)
                return string.Empty;

            DataBlob input = default(DataBlob);
            DataBlob output = default(DataBlob);
            // The input buffer is freed with FreeHGlobal in the finally below, even on the early
            // return when unprotecting fails.
            input.pbData = Marshal.AllocHGlobal(sealedData.Length);
            try
            {
                input.cbData = sealedData.Length;
                Marshal.Copy(sealedData, 0, input.pbData, sealedData.Length);
                if (!CryptUnprotectData(
                        ref input,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN,
                        ref output))
                    return string.Empty;
            }
            finally
            {
                if (input.pbData != IntPtr.Zero)
                    Marshal.FreeHGlobal(input.pbData);
            }

            try
            {
                // DPAPI allocates the output buffer, which must be released with LocalFree, hence
                // the separate finally; any length other than 64 is rejected before copying.
                if (output.pbData == IntPtr.Zero || output.cbData != 64)
                    return string.Empty;
                byte[] plain = new byte[64];
                Marshal.Copy(output.pbData, plain, 0, 64);
                string text = Encoding.ASCII.GetString(plain);
                return IsHex64(text) ? text : string.Empty;
            }
            finally
            {
                if (output.pbData != IntPtr.Zero)
                    LocalFree(output.pbData);
            }
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private const uint CRYPTPROTECT_UI_FORBIDDEN = 0x0001;

    public static bool IsLocalHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return true;
        string trimmed = host.Trim();
        return string.Equals(trimmed, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "::1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "0.0.0.0", StringComparison.OrdinalIgnoreCase);
    }

    // forceStart: explicit user action only (sdk start command). Default false respects UserStopped.
    public static bool EnsureReady(out string error, bool forceStart = false)
    {
        error = string.Empty;
        // Outside Windows the SDK never starts the service; readiness only means the port accepts
        // a loopback connection within the wait.
        if (!PnSNativeLibrary.IsWindows)
        {
            if (WaitPort(ApiPort, WaitMs))
                return true;
            error = "控制面未就绪: Linux 下 SDK 不代为启动服务, 请先启动 RallaNoService 并确认本机 "
                + ApiPort + " 端口可连接。";
            return false;
        }

        // The service is handled first, then the port, since a running service may not yet be
        // listening; together the two waits can take about twenty seconds.
        if (!EnsureServiceRunning(UserServiceName, false, out string svcError, forceStart))
        {
            error = svcError;
            return false;
        }

        if (!WaitPort(ApiPort, WaitMs))
        {
            error = "服务已发出启动, 但控制面尚未就绪。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the machine-wide UserStopped DWORD from the service key. Any failure reads as false,
    /// so the flag blocks starts only when it is present and nonzero. Failures include a missing
    /// key or value, a non-DWORD type, or a value larger than the four-byte buffer.
    /// </summary>
    internal static bool IsUserStopped
    {
        get
        {
            IntPtr key = IntPtr.Zero;
            try
            {
                int openResult = RegOpenKeyExW(HkeyLocalMachine, UserServiceRegistryPath, 0, KeyRead, out key);
                if (openResult != 0)
                    return false;

                byte[] buf = new byte[4];
                uint size = (uint)buf.Length;
                int queryResult = RegQueryValueExW(key, UserStoppedValueName, IntPtr.Zero, out uint valueType, buf, ref size);
                if (queryResult != 0)
                    return false;
                if (valueType != RegDword || size < 4)
                    return false;
                return BitConverter.ToUInt32(buf, 0) != 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (key != IntPtr.Zero)
                    RegCloseKey(key);
            }
        }
    }

    /// <summary>
    /// Maps the current state to an action: running succeeds at once, stop-pending fails, and
    /// start-pending waits. A stopped service is started unless the UserStopped rule applies.
    /// isDriver only selects driver or service wording in the errors.
    /// </summary>
    private static bool EnsureServiceRunning(string name, bool isDriver, out string error, bool forceStart = false)
    {
        error = string.Empty;

        uint queryResult = QueryServiceState(name, out uint current);
        // Query failures are sorted first: not installed, then access denied, then any other code,
        // which gives a generic cannot-query message.
        if (queryResult == ERROR_SERVICE_DOES_NOT_EXIST)
        {
            error = isDriver ? "驱动未安装，请先运行安装程序。" : "服务未安装，请先运行安装程序。";
            return false;
        }
        if (queryResult == ERROR_ACCESS_DENIED)
        {
            error = "需要管理员权限。";
            return false;
        }
        if (queryResult != 0)
        {
            error = isDriver ? "无法查询驱动状态。" : "无法查询服务状态。";
            return false;
        }

        // A running service is accepted even when UserStopped is set, because that check comes
        // only after this one.
        if (current == SERVICE_RUNNING)
            return true;
        // No start is attempted while the service is stopping; the caller gets an error telling
        // the user to try again later.
        if (current == SERVICE_STOP_PENDING)
        {
            error = isDriver ? "驱动卡在停止中，需要重启一次后再启动。" : "服务卡在停止中，请稍后再启动。";
            return false;
        }
        if (current == SERVICE_START_PENDING)
            return WaitUntilRunning(name, isDriver, out error);

        // UserStopped is machine-global. A user stop must not be undone merely
        // because an injected editor process constructs a PnS client. Keep the
        // service down until an explicit sdk/manager start operation.
        if (!forceStart && name == UserServiceName && IsUserStopped)
        {
            error = "服务已被手动停止，保持停止。请显式启动服务。";
            return false;
        }

        // ERROR_SERVICE_ALREADY_RUNNING counts as success, since the service may have been started
        // between the query and this call; both cases still wait for the running state. Access
        // denied from opening with start rights ends in the generic failure message below.
        uint startResult = StartWindowsService(name);
        if (startResult == 0 || startResult == ERROR_SERVICE_ALREADY_RUNNING)
            return WaitUntilRunning(name, isDriver, out error);
        if (startResult == ERROR_SERVICE_DISABLED)
        {
            error = isDriver ? "驱动已禁用，请先运行安装程序。" : "服务已禁用，请先运行安装程序。";
            return false;
        }

        error = isDriver ? "驱动未能启动。" : "服务未能启动。";
        return false;
    }

    /// <summary>
    /// Polls every 200 ms for up to ten seconds; query errors during the wait are silently retried,
    /// so only a timeout fails.
    /// </summary>
    private static bool WaitUntilRunning(string name, bool isDriver, out string error)
    {
        error = string.Empty;
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < WaitMs)
        {
            uint queryResult = QueryServiceState(name, out uint current);
            if (queryResult == 0 && current == SERVICE_RUNNING)
                return true;
            Thread.Sleep(200);
        }
        error = isDriver ? "驱动启动超时。" : "服务启动超时。";
        return false;
    }

    /// <summary>
    /// Each attempt waits up to 400 ms for a loopback connect, then sleeps 200 ms, so a ten-second
    /// wait makes about sixteen or seventeen attempts. A connect still pending when the wait ends
    /// is abandoned as the client is disposed.
    /// </summary>
    private static bool WaitPort(int port, int timeoutMs)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                using TcpClient tcp = new TcpClient();
                IAsyncResult attempt = tcp.BeginConnect("127.0.0.1", port, null, null);
                if (attempt.AsyncWaitHandle.WaitOne(400) && tcp.Connected)
                    return true;
            }
            catch (Exception ex)
            {
                // The local-service port races normal startup. Do not turn that
                // expected connection refusal into a user-visible exception.
                string stack = ex.StackTrace ?? string.Empty;
                // Only the first 500 characters of the stack go to the trace, keeping each
                // repeated entry short.
                if (stack.Length > 500)
                    stack = stack.Substring(0, 500);
                Trace.TraceError("[Garlavex.PnS.PnSControlPlane] WaitPort {0} 尚未监听 (等待中): {1}: {2}\n{3}",
                    port, ex.GetType().Name, ex.Message, stack);
            }
            Thread.Sleep(200);
        }
        return false;
    }

    /// <summary>
    /// Returns 0 and the current state on success; otherwise it returns the Win32 error code and
    /// leaves the state at 0. The nested finally blocks close the handles in reverse order of
    /// opening.
    /// </summary>
    private static uint QueryServiceState(string serviceName, out uint currentState)
    {
        currentState = 0;
        IntPtr scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero)
            return (uint)Marshal.GetLastWin32Error();
        try
        {
            IntPtr service = OpenServiceW(scm, serviceName, SERVICE_QUERY_STATUS);
            if (service == IntPtr.Zero)
                return (uint)Marshal.GetLastWin32Error();
            try
            {
                if (!QueryServiceStatus(service, out SERVICE_STATUS status))
                    return (uint)Marshal.GetLastWin32Error();
                currentState = status.dwCurrentState;
                return 0;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Returns 0 when StartServiceW accepts the request, otherwise its Win32 error code; success
    /// only means the start was issued, so callers then wait for the running state.
    /// </summary>
    private static uint StartWindowsService(string serviceName)
    {
        IntPtr scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero)
            return (uint)Marshal.GetLastWin32Error();
        try
        {
            IntPtr service = OpenServiceW(scm, serviceName, SERVICE_QUERY_STATUS | SERVICE_START);
            if (service == IntPtr.Zero)
                return (uint)Marshal.GetLastWin32Error();
            try
            {
                if (StartServiceW(service, 0, IntPtr.Zero))
                    return 0;
                return (uint)Marshal.GetLastWin32Error();
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }
}
