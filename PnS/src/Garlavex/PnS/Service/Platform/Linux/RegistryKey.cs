/*
 * Gives a registry-style key API. On Windows it forwards to Microsoft.Win32.RegistryKey; on other
 * systems it maps each key to a directory under a state root and keeps the key's values in a
 * RegistryKeyFile in that directory. OpenBaseKey builds the hive root directory. OpenSubKey and
 * CreateSubKey walk or create child directories one segment at a time, matching names
 * case-insensitively. The value methods read or rewrite that key's JSON file. Every public member
 * checks OperatingSystem.IsWindows on each call, so on Windows only _win32 is used, and elsewhere
 * only the directory fields are.
 */
using System.Globalization;
using System.Runtime.Versioning;

namespace Garlavex.PnS.Service.Platform.Linux;

internal sealed class RegistryKey : IDisposable
{
    /// <summary>
    /// Set only by the Windows constructor; null on other systems, where the directory fields carry
    /// the key instead.
    /// </summary>
    private readonly Microsoft.Win32.RegistryKey? _win32;
    private const string StateDirEnvVar = "GARLAVEX_PNS_STATE_DIR";
    private const string DefaultStateDir = "/var/lib/garlavex/pns";
    private readonly string _hiveName;
    private readonly string _directory;
    /// <summary>
    /// On-disk spellings of the path below the hive, so Name reflects the directory names actually
    /// found rather than the caller's casing.
    /// </summary>
    private readonly string[] _segments;
    /// <summary>
    /// Checked only by CreateSubKeyCore; reads and value writes do not consult it.
    /// </summary>
    private readonly bool _writable;
    /// <summary>
    /// Left null on Windows; every use of it sits after the IsWindows early return.
    /// </summary>
    private readonly RegistryKeyFile _file;

    private RegistryKey(Microsoft.Win32.RegistryKey win32)
    {
        _win32 = win32;
        _hiveName = string.Empty;
        _directory = string.Empty;
        _segments = [];
        _writable = false;
        _file = null!;
    }

    /// <summary>
    /// Builds a non-Windows key. The RegistryKeyFile is given a null state root, so its
    /// ancestor-directory mode tightening returns at once and only the leaf directory is chmodded.
    /// </summary>
    private RegistryKey(string hiveName, string directory, string[] segments, bool writable)
    {
        _hiveName = hiveName;
        _directory = directory;
        _segments = segments;
        _writable = writable;
        _file = new RegistryKeyFile(directory, BuildName(hiveName, segments), null);
    }

    /// <summary>
    /// Joins with backslashes in registry style. For example, hive HKEY_CURRENT_USER with segments
    /// [Software, App] gives HKEY_CURRENT_USER\Software\App, and no segments gives just the hive
    /// name.
    /// </summary>
    private static string BuildName(string hiveName, string[] segments)
        => segments.Length == 0 ? hiveName : $"{hiveName}\\{string.Join("\\", segments)}";

    internal string Name
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return _win32?.Name ?? "";
            }
            return _segments is null ? _hiveName : BuildName(_hiveName, _segments);
        }
    }

    /// <summary>
    /// On non-Windows the view argument is ignored, and the hive root is always writable. With the
    /// state-directory variable unset, LocalMachine maps to
    /// /var/lib/garlavex/pns/registry/HKEY_LOCAL_MACHINE.
    /// </summary>
    internal static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        if (OperatingSystem.IsWindows())
        {
            return new RegistryKey(Microsoft.Win32.RegistryKey.OpenBaseKey(MapHive(hive), MapView(view)));
        }

        string hiveName = hive switch
        {
            RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
            RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
            _ => throw new ArgumentOutOfRangeException(nameof(hive), hive, "不支持的注册表配置单元 (只实现 LocalMachine / CurrentUser)"),
        };
        // StateDirectory rereads the environment variable here, so each OpenBaseKey call can land
        // under a different root if the variable changes.
        string directory = Path.Combine(StateDirectory, "registry", hiveName);
        return new RegistryKey(hiveName, directory, [], writable: true);
    }

    internal RegistryKey? OpenSubKey(string name) => OpenSubKey(name, writable: false);

    /// <summary>
    /// Returns null when any segment is missing and creates nothing. An empty or separator-only
    /// name yields zero segments and opens another handle on the same directory.
    /// </summary>
    internal RegistryKey? OpenSubKey(string name, bool writable)
    {
        if (OperatingSystem.IsWindows())
        {
            Microsoft.Win32.RegistryKey? child = _win32!.OpenSubKey(name, writable);
            return child is null ? null : new RegistryKey(child);
        }

        string[] requested = ParseSegments(name);
        if (!TryResolve(_directory, requested, create: false,
            out string directory, out string[] actual))
        {
            return null;
        }
        // Appends the resolved on-disk names. For example, asking for software\foo when the disk
        // holds Software/Foo gives segments [..., Software, Foo].
        return new RegistryKey(_hiveName, directory, Concat(_segments!, actual), writable);
    }

    internal RegistryKey CreateSubKey(string name) => CreateSubKeyCore(name, writable: true);

    /// <summary>
    /// Only ReadWriteSubTree produces a writable child; Default and ReadSubTree both give a
    /// read-only key.
    /// </summary>
    internal RegistryKey CreateSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
        => CreateSubKeyCore(name, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree);

    internal RegistryKey CreateSubKey(string name, bool writable) => CreateSubKeyCore(name, writable);

    /// <summary>
    /// Creates every missing directory along the path and reuses existing ones whatever their case.
    /// The child's writability comes from the argument, not from the parent.
    /// </summary>
    private RegistryKey CreateSubKeyCore(string name, bool writable)
    {
        if (OperatingSystem.IsWindows())
        {
            return new RegistryKey(_win32!.CreateSubKey(name, writable)!);
        }

        // A key opened read-only may not create children, even though the directory creation
        // itself would succeed.
        if (!_writable)
        {
            throw new UnauthorizedAccessException(
                $"注册表键只读, 不能创建子键 (key={Name}, subkey={name})");
        }

        string[] requested = ParseSegments(name);
        // With create set to true, TryResolve only returns false if it fails in some other way;
        // directory errors surface as exceptions from EnsureDirectory first.
        if (!TryResolve(_directory, requested, create: true, out string directory, out string[] actual))
        {
            throw new IOException($"注册表建键失败 (key={Name}, subkey={name})");
        }
        return new RegistryKey(_hiveName, directory, Concat(_segments!, actual), writable);
    }

    internal object? GetValue(string name) => GetValue(name, null, RegistryValueOptions.None);

    internal object? GetValue(string name, object? defaultValue) => GetValue(name, defaultValue, RegistryValueOptions.None);

    /// <summary>
    /// Each call rereads and parses the whole values.json file; nothing is cached. Name lookup is
    /// case-insensitive because ReadValues builds an OrdinalIgnoreCase dictionary.
    /// </summary>
    internal object? GetValue(string name, object? defaultValue, RegistryValueOptions options)
    {
        if (OperatingSystem.IsWindows())
        {
            return _win32!.GetValue(name, defaultValue,
                options == RegistryValueOptions.DoNotExpandEnvironmentNames
                    ? Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames
                    : Microsoft.Win32.RegistryValueOptions.None);
        }

        if (name is null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        Dictionary<string, RegistryValueEntry> values = _file.ReadValues();
        // A missing file gives an empty dictionary, so an absent value and an absent file both
        // return defaultValue.
        if (!values.TryGetValue(name, out RegistryValueEntry? entry) || entry is null)
        {
            return defaultValue;
        }

        // Kind holds the enum name written by ToStoredValue (for example "DWord"), so the case
        // labels compare against nameof of the same members.
        switch (entry.Kind)
        {
            case nameof(RegistryValueKind.DWord):
                // The explicit cast keeps the low 32 bits unchecked, so a stored 4294967295 reads
                // back as -1.
                return entry.Number is long lng ? (int)lng : defaultValue;
            case nameof(RegistryValueKind.QWord):
                return entry.Number is long lng2 ? lng2 : defaultValue;
            case nameof(RegistryValueKind.Binary):
                return entry.Base64 is null ? defaultValue : Convert.FromBase64String(entry.Base64);
            case nameof(RegistryValueKind.MultiString):
                // A MultiString entry with a null array returns an empty array rather than
                // defaultValue.
                return entry.Strings ?? [];
            case nameof(RegistryValueKind.ExpandString):
                string text = entry.Text ?? "";
                // Expansion replaces %NAME% references from the current process environment at
                // read time; the stored text stays unexpanded.
                return options == RegistryValueOptions.DoNotExpandEnvironmentNames
                    ? text
                    : Environment.ExpandEnvironmentVariables(text);
            default:
                // String, None, Unknown and any unrecognised kind all fall back to Text, which is
                // null only for entries not written by ToStoredValue.
                return entry.Text ?? defaultValue;
        }
    }

    /// <summary>
    /// The conversion happens before Mutate takes any lock, so a bad value or type throws without
    /// touching the file. The store always rewrites, even when the value is unchanged.
    /// </summary>
    internal void SetValue(string name, object? value, RegistryValueKind kind)
    {
        if (OperatingSystem.IsWindows())
        {
            _win32!.SetValue(name, value!, MapValueKind(kind));
            return;
        }

        if (name is null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        RegistryValueEntry stored = ToStoredValue(value, kind);
        // The callback may run up to WriteAttempts times on fresh reads; it only assigns a
        // captured value, so repeating it is harmless.
        _file.Mutate(values =>
        {
            values[name] = stored;
            return true;
        }, "写入值");
    }

    internal void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (OperatingSystem.IsWindows())
        {
            _win32!.DeleteValue(name, throwOnMissingValue);
            return;
        }

        // An exception from the callback leaves Mutate and its lock guard without writing
        // anything.
        _file.Mutate(values =>
        {
            bool removed = values.Remove(name);
            if (!removed && throwOnMissingValue)
            {
                throw new ArgumentException($"注册表值不存在: {name}", nameof(name));
            }
            // Returning true even when nothing was removed means a delete of a missing value, with
            // throwOnMissingValue false, still rewrites the file.
            return true;
        }, "删除值");
    }

    /// <summary>
    /// Lists child directories only, so values.json, values.lock and temporary files never appear
    /// as subkeys. The names are sorted case-insensitively; a missing key directory gives an empty
    /// array.
    /// </summary>
    internal string[] GetSubKeyNames()
    {
        if (OperatingSystem.IsWindows())
        {
            return _win32!.GetSubKeyNames();
        }

        var names = new List<string>();
        if (!Directory.Exists(_directory))
        {
            return names.ToArray();
        }
        foreach (string child in Directory.GetDirectories(_directory))
        {
            names.Add(Path.GetFileName(child));
        }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names.ToArray();
    }

    /// <summary>
    /// On non-Windows nothing is held open, so disposal does nothing.
    /// </summary>
    public void Dispose()
    {
        if (OperatingSystem.IsWindows())
        {
            _win32?.Dispose();
        }
    }

    [SupportedOSPlatform("windows")]
    private static Microsoft.Win32.RegistryHive MapHive(RegistryHive hive) => hive switch
    {
        RegistryHive.LocalMachine => Microsoft.Win32.RegistryHive.LocalMachine,
        RegistryHive.CurrentUser => Microsoft.Win32.RegistryHive.CurrentUser,
        _ => throw new ArgumentOutOfRangeException(nameof(hive), hive, "不支持的注册表配置单元"),
    };

    /// <summary>
    /// Any view other than the two explicit ones, including Default, maps to the platform default
    /// view.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Microsoft.Win32.RegistryView MapView(RegistryView view) => view switch
    {
        RegistryView.Registry32 => Microsoft.Win32.RegistryView.Registry32,
        RegistryView.Registry64 => Microsoft.Win32.RegistryView.Registry64,
        _ => Microsoft.Win32.RegistryView.Default,
    };

    /// <summary>
    /// String and any value not listed map to String.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Microsoft.Win32.RegistryValueKind MapValueKind(RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.DWord => Microsoft.Win32.RegistryValueKind.DWord,
        RegistryValueKind.QWord => Microsoft.Win32.RegistryValueKind.QWord,
        RegistryValueKind.Binary => Microsoft.Win32.RegistryValueKind.Binary,
        RegistryValueKind.MultiString => Microsoft.Win32.RegistryValueKind.MultiString,
        RegistryValueKind.ExpandString => Microsoft.Win32.RegistryValueKind.ExpandString,
        RegistryValueKind.None => Microsoft.Win32.RegistryValueKind.None,
        RegistryValueKind.Unknown => Microsoft.Win32.RegistryValueKind.Unknown,
        _ => Microsoft.Win32.RegistryValueKind.String,
    };

    /// <summary>
    /// A whitespace-only or unset variable falls back to the default; otherwise surrounding
    /// whitespace is trimmed.
    /// </summary>
    private static string StateDirectory
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable(StateDirEnvVar);
            return string.IsNullOrWhiteSpace(configured) ? DefaultStateDir : configured.Trim();
        }
    }

    /// <summary>
    /// Accepts both separators and drops empty pieces, so "a\\\\b/" gives [a, b]. Rejecting "." and
    /// ".." keeps every segment a real child name, so resolution can only move downward.
    /// </summary>
    private static string[] ParseSegments(string subKey)
    {
        if (subKey is null)
        {
            throw new ArgumentNullException(nameof(subKey));
        }
        string[] pieces = subKey.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        foreach (string piece in pieces)
        {
            if (piece == "." || piece == "..")
            {
                throw new ArgumentException($"非法注册表键路径段 \"{piece}\"", nameof(subKey));
            }
            foreach (char c in piece)
            {
                // Rejects any code point below 0x20, for example a tab (0x09) or newline (0x0A).
                if (c < ' ')
                {
                    throw new ArgumentException(
                        $"注册表键路径含控制字符 (code=0x{((int)c).ToString("X2", CultureInfo.InvariantCulture)})");
                }
            }
        }
        return pieces;
    }

    /// <summary>
    /// Walks from root one segment at a time. On success, directory is the final path and actual
    /// holds each segment's on-disk name. Without create, the first missing segment makes it return
    /// false with an empty actual.
    /// </summary>
    private static bool TryResolve(string root, string[] segments, bool create,
        out string directory, out string[] actual)
    {
        directory = root;
        var real = new List<string>(segments.Length);
        foreach (string requested in segments)
        {
            string? existing = FindChildDirectory(directory, requested);
            if (existing is null)
            {
                if (!create)
                {
                    actual = [];
                    return false;
                }
                // A newly created directory takes the requested spelling, since no existing name
                // was matched.
                string next = Path.Combine(directory, requested);
                EnsureDirectory(next);
                existing = next;
            }
            real.Add(Path.GetFileName(existing));
            directory = existing;
        }
        actual = real.ToArray();
        return true;
    }

    /// <summary>
    /// Returns the first case-insensitive match in enumeration order. If two siblings differ only
    /// by case, which one is chosen depends on the order GetDirectories returns them.
    /// </summary>
    private static string? FindChildDirectory(string parent, string name)
    {
        if (!Directory.Exists(parent))
        {
            return null;
        }
        foreach (string child in Directory.GetDirectories(parent))
        {
            if (string.Equals(Path.GetFileName(child), name, StringComparison.OrdinalIgnoreCase))
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Sets owner-only 0700 on the leaf; intermediate directories created by CreateDirectory keep
    /// the process default mode. A chmod failure is only logged, so creation still succeeds.
    /// </summary>
    private static void EnsureDirectory(string path)
    {
        Directory.CreateDirectory(path);
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                File.SetUnixFileMode(path,
                    UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(
                    $"PnS 注册表适配层: 目录权限收紧失败 (path={path}): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Returns head itself when there is nothing to add, so keys may share one segments array; none
    /// of the arrays are modified after construction.
    /// </summary>
    private static string[] Concat(string[] head, string[] tail)
    {
        if (tail.Length == 0)
        {
            return head;
        }
        var combined = new string[head.Length + tail.Length];
        Array.Copy(head, 0, combined, 0, head.Length);
        Array.Copy(tail, 0, combined, head.Length, tail.Length);
        return combined;
    }

    private static RegistryValueEntry ToStoredValue(object? value, RegistryValueKind kind)
    {
        // Stores the enum member name as text; GetValue's nameof cases depend on this exact
        // spelling.
        var entry = new RegistryValueEntry { Kind = kind.ToString() };
        switch (kind)
        {
            case RegistryValueKind.DWord:
            case RegistryValueKind.QWord:
                // Convert.ToInt64 accepts any convertible value. A string "42" becomes 42, a null
                // becomes 0, and an out-of-range or non-numeric input throws.
                entry.Number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                break;
            case RegistryValueKind.Binary:
                // A value that is not a byte array throws InvalidCastException here, before the
                // file is touched.
                entry.Base64 = Convert.ToBase64String((byte[])value!);
                break;
            case RegistryValueKind.MultiString:
                entry.Strings = (string[])value!;
                break;
            default:
                // Uses invariant formatting, so 1.5 is stored as "1.5" under any current culture.
                entry.Text = value is null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
                break;
        }
        return entry;
    }
}
