/*
 * Holds the disk store behind the non-Windows registry keys: a values.json file in each key
 * directory, a libc-based flock file lock, and the JSON shapes. Reads parse the file directly
 * without locking. Mutate takes a process-wide monitor, then an exclusive flock on values.lock,
 * reads a byte snapshot, applies the caller's change, and writes only if the file bytes still
 * match that snapshot. Writes go to a uniquely named temporary file that is renamed over
 * values.json, so a reader sees either the old or the new file. Directory and file modes are
 * tightened to owner-only, and failures to do so are logged, not thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garlavex.PnS.Service.Platform.Linux;

/// <summary>
/// Thin P/Invoke layer over libc. Every import that sets errno uses SetLastError, so callers read
/// the failure code with Marshal.GetLastPInvokeError straight after the call.
/// </summary>
internal static class LibcInterop
{
    internal const int O_RDWR = 2;
    internal const int O_CREAT = 0x40;
    internal const int O_CLOEXEC = 0x80000;
    internal const int LOCK_SH = 1;
    internal const int LOCK_EX = 2;
    internal const int LOCK_NB = 4;
    internal const int LOCK_UN = 8;
    /// <summary>
    /// With LOCK_NB, flock reports a lock held elsewhere with this code rather than blocking.
    /// </summary>
    internal const int EWOULDBLOCK = 11;
    internal const int EINTR = 4;
    internal const int ETIMEDOUT = 110;
    /// <summary>
    /// Bounds open retries, so a steady stream of signals cannot spin forever.
    /// </summary>
    internal const int InterruptRetryLimit = 8;
    internal const int PROT_READ = 0x1;
    internal const int PROT_WRITE = 0x2;
    internal const int MAP_SHARED = 0x1;
    /// <summary>
    /// 384 is octal 0600, owner read and write; the same value appears as 0x180 in
    /// KeyFileLock.Acquire.
    /// </summary>
    internal const int ModeUserReadWrite = 384;
    internal const int F_DUPFD_CLOEXEC = 1030;

    internal static readonly IntPtr MapFailed = new(-1);

    private const string Libc = "libc";

    [DllImport(Libc, SetLastError = true, EntryPoint = "open")]
    private static extern int OpenRaw([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport(Libc, SetLastError = true, EntryPoint = "open")]
    private static extern int OpenWithModeRaw(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, int mode);

    internal static int Open(string path, int flags)
        => OpenInterruptible(() => OpenRaw(path, flags));

    /// <summary>
    /// Retries only when open failed with EINTR. After eight interrupted attempts it returns the
    /// last negative descriptor, and errno still holds EINTR for the caller to report.
    /// </summary>
    private static int OpenInterruptible(Func<int> openOnce)
    {
        int fd = -1;
        for (int attempt = 0; attempt < InterruptRetryLimit; attempt++)
        {
            fd = openOnce();
            // The error is read right after the call, before any other interop can overwrite it.
            bool interrupted = fd < 0 && Marshal.GetLastPInvokeError() == EINTR;
            if (!interrupted)
            {
                return fd;
            }
        }
        return fd;
    }

    internal static int OpenWithMode(string path, int flags, int mode)
        => OpenInterruptible(() => OpenWithModeRaw(path, flags, mode));

    [DllImport(Libc, SetLastError = true, EntryPoint = "close")]
    internal static extern int Close(int fd);

    [DllImport(Libc, SetLastError = true, EntryPoint = "fcntl")]
    private static extern int Fcntl(int fd, int cmd, int arg);

    internal static int DupAtLeast(int fd, int minFd)
        => Fcntl(fd, F_DUPFD_CLOEXEC, minFd);

    [DllImport(Libc, SetLastError = true, EntryPoint = "ioctl")]
    internal static extern int Ioctl(int fd, nuint request, nint arg);

    [DllImport(Libc, SetLastError = true, EntryPoint = "mmap")]
    internal static extern nint MMap(nint addr, nuint length, int prot, int flags, int fd, nint offset);

    [DllImport(Libc, SetLastError = true, EntryPoint = "munmap")]
    internal static extern int MUnmap(nint addr, nuint length);

    /// <summary>
    /// Returns 0 on success and -1 with errno on failure; the lock belongs to the open file
    /// description, not to the path.
    /// </summary>
    [DllImport(Libc, SetLastError = true, EntryPoint = "flock")]
    internal static extern int Flock(int fd, int operation);

    [DllImport(Libc, EntryPoint = "strerror")]
    private static extern nint StrError(int errno);

    /// <summary>
    /// Turns an errno into diagnostic text. Zero and negative values get fixed explanations instead
    /// of a strerror lookup, and a missing or empty strerror result falls back to the bare number.
    /// </summary>
    internal static string Describe(int errno)
    {
        if (errno == 0)
        {
            return "errno=0 (调用失败但系统未设置 errno)";
        }
        if (errno < 0)
        {
            return $"errno={errno} (非法负值, 调用方取错了错误来源)";
        }
        string? text;
        try
        {
            // The returned pointer is owned by libc and is only copied into a managed string,
            // never freed here.
            nint pointer = StrError(errno);
            text = pointer == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(pointer);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            text = $"strerror 不可用: {ex.GetType().Name}";
        }
        return string.IsNullOrEmpty(text) ? $"errno={errno}" : $"errno={errno} ({text})";
    }
}

/// <summary>
/// One serialized value. Only the property that matches Kind is filled: Number for DWord and QWord,
/// Base64 for Binary, Strings for MultiString, and Text for everything else.
/// </summary>
internal sealed class RegistryValueEntry
{
    /// <summary>
    /// Entries read from JSON that omit Kind default to the String branch in GetValue.
    /// </summary>
    public string Kind { get; set; } = nameof(RegistryValueKind.String);
    public string? Text { get; set; }
    public long? Number { get; set; }
    public string? Base64 { get; set; }
    public string[]? Strings { get; set; }
}

/// <summary>
/// Per-key store bound to one directory. Instances hold no open handles, so any number of them can
/// point at the same key.
/// </summary>
internal sealed class RegistryKeyFile
{
    /// <summary>
    /// Static, so it serializes every Mutate call in the process across all keys and instances; the
    /// flock then excludes other processes.
    /// </summary>
    private static readonly object StoreGate = new();

    internal const string ValuesFileName = "values.json";

    private const string LockFileName = "values.lock";
    /// <summary>
    /// Total time a writer waits for another holder before giving up, measured by a Stopwatch.
    /// </summary>
    private const int LockWaitMilliseconds = 10000;
    /// <summary>
    /// Shared sleep between flock polls and between write retries.
    /// </summary>
    private const int LockPollMilliseconds = 2;
    /// <summary>
    /// Number of read-change-compare rounds Mutate tries before throwing.
    /// </summary>
    private const int WriteAttempts = 5;
    private const int Eintr = LibcInterop.EINTR;
    // 注册表键文件格式版本号. 只在字段形状发生不兼容改变时递增 (删改字段、改变值语义);
    // 纯新增可选字段不必递增 — 旧程序读新文件会经 JsonUnmappedMemberHandling.Skip 跳过未知成员继续工作,
    // 递增反而会让旧程序把仍可安全读取的文件当成未知版本拒绝.
    // 当前格式 1: KeyFileDto 持有 Version 与 Values; RegistryValueEntry 持有 Kind/Text/Number/Base64/Strings.
    private const int FileFormatVersion = 1;

    private readonly string _directory;
    private readonly string _keyName;
    /// <summary>
    /// When null or empty, only the leaf key directory gets its mode tightened.
    /// </summary>
    private readonly string? _stateRoot;

    internal RegistryKeyFile(string directory, string keyName, string? stateRoot)
    {
        _directory = directory;
        _keyName = keyName;
        _stateRoot = stateRoot;
    }

    internal Dictionary<string, RegistryValueEntry> ReadValues()
        => ReadValuesSnapshot(out _);

    /// <summary>
    /// Returns an OrdinalIgnoreCase dictionary plus the raw bytes parsed, which Mutate later
    /// compares against the file. A missing file gives an empty dictionary with a null snapshot. An
    /// empty file, a null parse, a version mismatch or a missing values node all throw.
    /// </summary>
    internal Dictionary<string, RegistryValueEntry> ReadValuesSnapshot(out byte[]? snapshot)
    {
        string src = Path.Combine(_directory, ValuesFileName);
        snapshot = null;
        try
        {
            if (!File.Exists(src))
            {
                return new Dictionary<string, RegistryValueEntry>(StringComparer.OrdinalIgnoreCase);
            }
            // The whole file is read in one call, so the snapshot and the parsed dictionary come
            // from the same bytes.
            byte[] bytes = File.ReadAllBytes(src);
            snapshot = bytes;
            if (bytes.Length == 0)
            {
                throw new InvalidDataException("values.json 为空文件");
            }
            KeyFileDto? dto = JsonSerializer.Deserialize<KeyFileDto>(bytes, JsonOptions);
            if (dto is null)
            {
                throw new InvalidDataException($"values.json 反序列化为空 (path={src})");
            }
            if (dto.Version != FileFormatVersion)
            {
                // 任何与当前支持版本不符(更旧或更新) 均拒绝接管, 且绝不覆盖/清空原文件:
                // 更旧的文件可能仍承载业务字段(仅来不及被本程序重写格式), 盲接就会删库 ·
                // 更新的文件来自高版本程序, 低版本降级运行强写会永久覆盖高版本数据.
                string reason = dto.Version > FileFormatVersion
                    ? $"values.json 版本高于本程序支持 (读到 {dto.Version}, 本程序支持 {FileFormatVersion}), 疑似高版本降级运行"
                    : $"values.json 版本低于本程序支持 (读到 {dto.Version}, 本程序支持 {FileFormatVersion}), 文件损坏或非本程序写出";
                reason += $"; 已拒绝读取并保留原文件不动 (不当全新账本, 不清空) (path={src})";
                Console.Error.WriteLine($"PnS Linux 注册表: {reason}");
                throw new InvalidDataException(reason);
            }
            if (dto.Values is null)
            {
                throw new InvalidDataException($"values.json 缺少 values 节点 (path={src})");
            }
            // Copying into a new dictionary makes lookups case-insensitive whatever comparer the
            // deserializer used. If the JSON holds two names differing only by case, this copy
            // throws.
            return new Dictionary<string, RegistryValueEntry>(dto.Values, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Every failure, including the InvalidDataException cases above, leaves as an
            // IOException with the original as inner exception.
            throw StoreFailure("读取键值", src, ex);
        }
    }

    /// <summary>
    /// Lock order is always the process monitor first, then the file lock. The callback receives a
    /// freshly read dictionary and may be run once per attempt, so it must give the same result
    /// when repeated. Returning false ends the call without writing.
    /// </summary>
    internal void Mutate(Func<Dictionary<string, RegistryValueEntry>, bool> mutate, string operation)
    {
        lock (StoreGate)
        {
            // Creates the key directory if needed before locking, so the first write to a new key
            // also creates its directory.
            KeyFileLock guard = KeyFileLock.Acquire(_directory, _keyName, _stateRoot);
            using (guard)
            {
                for (int attempt = 1; ; attempt++)
                {
                    Dictionary<string, RegistryValueEntry> values = ReadValuesSnapshot(out byte[]? snapshot);
                    if (!mutate(values))
                    {
                        return;
                    }
                    // Writes only if the file still has the exact bytes just read. Otherwise the
                    // next round rereads and reapplies the change instead of overwriting the newer
                    // content.
                    if (TryWriteIfUnchanged(values, snapshot))
                    {
                        return;
                    }
                    // For example, with WriteAttempts at 5, the fifth mismatch throws rather than
                    // sleeping again.
                    if (attempt >= WriteAttempts)
                    {
                        throw new IOException(
                            $"Linux 注册表{operation}失败 (key={_keyName}): 键文件在 {attempt} 轮内被其它进程持续改写, "
                            + "已放弃写入以免覆盖对方数据");
                    }
                    // Sleeping while still holding both locks keeps the retry inside the same
                    // exclusive section.
                    Thread.Sleep(LockPollMilliseconds);
                }
            }
        }
    }

    /// <summary>
    /// Rereads the file and compares bytes. A file still absent on both reads counts as unchanged,
    /// so the first write to a new key goes ahead.
    /// </summary>
    private bool TryWriteIfUnchanged(Dictionary<string, RegistryValueEntry> values, byte[]? snapshot)
    {
        string src = Path.Combine(_directory, ValuesFileName);
        byte[]? current;
        try
        {
            current = File.Exists(src) ? File.ReadAllBytes(src) : null;
        }
        catch (Exception ex)
        {
            throw StoreFailure("写入前校验键文件", src, ex);
        }
        if (!SnapshotsEqual(snapshot, current))
        {
            return false;
        }
        WriteValues(values);
        return true;
    }

    /// <summary>
    /// Two nulls are equal; a null and an existing file are not, so a file created or deleted in
    /// between forces a retry.
    /// </summary>
    private static bool SnapshotsEqual(byte[]? left, byte[]? right)
    {
        if (left is null || right is null)
        {
            return left is null && right is null;
        }
        return left.AsSpan().SequenceEqual(right);
    }

    // 同一键可被任意数量的本进程内服务实例共享 —— 临时文件名必须逐次唯一(带 GUID), 可并发写出; 目标文件改名走原子改写, 并发读要么取得旧快照要么取得新快照
    private void WriteValues(Dictionary<string, RegistryValueEntry> values)
    {
        // Serializes a new file, always stamped with the current format version.
        string src = Path.Combine(_directory, ValuesFileName);
        // The N format gives 32 hex digits with no dashes, so the name is a single path segment
        // next to values.json.
        string tmp = src + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            // Recreates the directory if it was removed after the lock was taken, so the temporary
            // file can be created.
            if (!Directory.Exists(_directory))
            {
                EnsureDirectory(_directory, _stateRoot);
            }
            var dto = new KeyFileDto
            {
                Version = FileFormatVersion,
                Values = new Dictionary<string, RegistryValueEntry>(values, StringComparer.OrdinalIgnoreCase),
            };
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(dto, JsonOptions);
            // CreateNew fails instead of overwriting if a file with that temporary name already
            // exists.
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flushing to disk before the rename means the renamed file already holds its full
                // contents.
                stream.Flush(true);
            }
            // Mode is tightened on the temporary file before it becomes visible as values.json,
            // and again afterwards for the final name.
            ApplyFileMode(tmp);
            File.Move(tmp, src, true);
            ApplyFileMode(src);
        }
        catch (Exception ex)
        {
            // A partial temporary file is removed before the failure is rethrown as an
            // IOException; a failed cleanup is only logged.
            TryDeleteQuiet(tmp);
            throw StoreFailure("写入键值", src, ex);
        }
    }

    /// <summary>
    /// Creates the directory and its missing parents, chmods the leaf to 0700, then tightens each
    /// level between the state root and the leaf.
    /// </summary>
    internal static void EnsureDirectory(string path, string? stateRoot)
    {
        Directory.CreateDirectory(path);
        ApplyDirectoryMode(path);
        ApplyAncestorDirectoryModes(path, stateRoot);
    }

    // Directory.CreateDirectory 会顺手建出中间目录, 却只给叶子目录设 0700; 当整条链都是本函数建的,
    // 这些中间目录(即 registry/ 与状态目录自身)就会以默认 umask 落盘 —— 在 umask 放宽到 022 的服务账户下是 0755,
    // 把本该只属进程账户的状态树撑成全员可读写. 状态树收敛为「根;其下每一层中间目录都收紧到 0700」.
    private static void ApplyAncestorDirectoryModes(string path, string? stateRoot)
    {
        // On Windows, or with no state root, nothing beyond the leaf is touched.
        if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(stateRoot))
        {
            return;
        }
        string root;
        string target;
        try
        {
            // Full paths are compared, so relative and absolute spellings of the same location
            // match.
            root = Path.GetFullPath(stateRoot);
            target = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            Console.Error.WriteLine($"PnS Linux 注册表: 目录权限收紧跳过 (path={path}): 路径解析失败 {ex.GetType().Name}: {ex.Message}");
            return;
        }
        // The trailing separator stops a root of /a/b from matching a target of /a/bc.
        string rootPrefix = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        // A target outside the root, or the root itself, gets only its own mode applied.
        if (!target.StartsWith(rootPrefix, StringComparison.Ordinal))
        {
            ApplyDirectoryMode(target);
            return;
        }
        // The root is not chmodded by the loop. For root /s and target
        // /s/registry/HKEY_CURRENT_USER, the loop tightens /s/registry and then
        // /s/registry/HKEY_CURRENT_USER.
        string current = root;
        foreach (string segment in Path.GetRelativePath(root, target)
                     .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            ApplyDirectoryMode(current);
        }
    }

    private static void ApplyDirectoryMode(string path)
        => SetUnixMode(path, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead, "目录");

    private static void ApplyFileMode(string path)
        => SetUnixMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead, "文件");

    /// <summary>
    /// Applies the mode on non-Windows systems; a failure is written to standard error and never
    /// thrown, so a filesystem without Unix modes still works.
    /// </summary>
    private static void SetUnixMode(string path, UnixFileMode mode, string kind)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            File.SetUnixFileMode(path, mode);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"PnS Linux 注册表: {kind}权限收紧失败 (path={path}): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Best-effort removal: a missing file is skipped, and any error is logged rather than thrown.
    /// </summary>
    internal static void TryDeleteQuiet(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(
                $"PnS Linux 注册表: 临时文件清理失败 (path={path}): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps the original exception as InnerException and also copies its type and message into the
    /// text.
    /// </summary>
    internal static IOException StoreFailure(string operation, string path, Exception ex)
        => new(
            $"Linux 注册表{operation}失败 (path={path}): {ex.GetType().Name}: {ex.Message}",
            ex);

    // flock(2) 取锁 fd; 持有期间独占注册表某一键文件, 跨不同进程间接力, 进程消亡(含 SIGKILL)由内核独家回收不残留;
    // 只由 Mutate 在 StoreGate 之内取用, 取锁顺序恒为 StoreGate -> 文件锁, 释放顺序反之, 故键内不会因取锁顺序而死锁.
    private sealed class KeyFileLock : IDisposable
    {
        /// <summary>
        /// Descriptor from open(2); it stays valid until Dispose closes it.
        /// </summary>
        private readonly int _handle;
        private readonly string _path;

        private KeyFileLock(int handle, string path)
        {
            _handle = handle;
            _path = path;
        }

        /// <summary>
        /// Ensures the directory exists, opens or creates values.lock, then polls a non-blocking
        /// exclusive flock every 2 ms for up to 10 seconds. On any failure after open, the
        /// descriptor is closed before throwing.
        /// </summary>
        internal static KeyFileLock Acquire(string directory, string keyName, string? stateRoot)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    EnsureDirectory(directory, stateRoot);
                }
            }
            catch (Exception ex)
            {
                throw StoreFailure($"创建键目录 (key={keyName})", directory, ex);
            }

            string path = Path.Combine(directory, LockFileName);
            // O_CLOEXEC keeps child processes from inheriting the descriptor and its lock. 0x180
            // is octal 0600. The lock file is created once and never deleted.
            int handle = LibcInterop.OpenWithMode(path, LibcInterop.O_RDWR | LibcInterop.O_CREAT | LibcInterop.O_CLOEXEC, 0x180);
            if (handle < 0)
            {
                int errno = Marshal.GetLastPInvokeError();
                throw new IOException(
                    $"Linux 注册表取锁失败 (key={keyName}, lock={path}): open: {LibcInterop.Describe(errno)}");
            }
            // ApplyFileMode already logs its own failures, so this handler only catches anything
            // else it might throw; the lock attempt goes on either way.
            try
            {
                RegistryKeyFile.ApplyFileMode(path);
            }
            catch (Exception modeEx)
            {
                Console.Error.WriteLine(
                    $"PnS Linux 注册表: 锁文件权限收紧失败 (path={path}): {modeEx.GetType().Name}: {modeEx.Message}");
            }

            // Stopwatch gives monotonic elapsed time, so clock changes do not shorten or stretch
            // the 10-second wait.
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // The non-blocking attempt lets this loop enforce its own timeout instead of
                // sleeping in the kernel.
                int rc = LibcInterop.Flock(handle, LibcInterop.LOCK_EX | LibcInterop.LOCK_NB);
                if (rc == 0)
                {
                    return new KeyFileLock(handle, path);
                }
                int errno = Marshal.GetLastPInvokeError();
                // EINTR 传信号及竞争释放与尝试持有时刻偶碰, 作瞬时取消轮询; EWOULDBLOCK 是被其它持有者占用;
                // 超时则归 TimeoutException 与其它竞争超时一致。
                bool interrupted = errno == LibcInterop.EINTR;
                if (interrupted)
                {
                    continue;
                }
                // Any other errno is treated as permanent and fails at once without waiting.
                if (errno != LibcInterop.EWOULDBLOCK)
                {
                    LibcInterop.Close(handle);
                    throw new IOException(
                        $"Linux 注册表取锁失败 (key={keyName}, lock={path}): "
                        + $"flock: {LibcInterop.Describe(errno)} (该文件系统可能不支持 flock)");
                }
                // Checked only after a busy result, so the total wait can exceed the limit by up
                // to one poll interval.
                if (watch.ElapsedMilliseconds >= LockWaitMilliseconds)
                {
                    LibcInterop.Close(handle);
                    throw new TimeoutException(
                        $"Linux 注册表取锁超时 (key={keyName}, lock={path}, {LockWaitMilliseconds} ms): 另一进程长期持有该键的写锁");
                }
                Thread.Sleep(LockPollMilliseconds);
            }
        }

        /// <summary>
        /// Unlocks, then closes. Each step's failure is logged and never thrown, so disposal inside
        /// Mutate's using cannot hide an exception already propagating.
        /// </summary>
        public void Dispose()
        {
            if (LibcInterop.Flock(_handle, LibcInterop.LOCK_UN) < 0)
            {
                int errno = Marshal.GetLastPInvokeError();
                Console.Error.WriteLine($"PnS Linux 注册表: 释放锁失败 (path={_path}): " + LibcInterop.Describe(errno));
            }
            // Closing the only descriptor for this open file description also drops the flock,
            // even if the explicit unlock above failed.
            if (LibcInterop.Close(_handle) < 0)
            {
                int errno = Marshal.GetLastPInvokeError();
                Console.Error.WriteLine($"PnS Linux 注册表: 关闭锁文件失败 (path={_path}): " + LibcInterop.Describe(errno));
            }
        }
    }

    /// <summary>
    /// Top-level JSON shape. With no naming policy, the properties are written and matched as
    /// Version and Values.
    /// </summary>
    private sealed class KeyFileDto
    {
        public int Version { get; set; }
        public Dictionary<string, RegistryValueEntry>? Values { get; set; }
    }

    /// <summary>
    /// Shared by reads and writes, so both use the same property names and the same handling of
    /// unknown members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        // 版本节点与值结构是既定契约; 多写入末代文件只会增不会删字段, 用 Skip 容错高版本残留
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    };
}
