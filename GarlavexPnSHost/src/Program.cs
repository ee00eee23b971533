/*
 * Starts the host: it pins the working directory to the app's base directory, hooks an
 * assembly-resolving fallback, then runs the service's async Boot to completion and returns its
 * exit code. The hook must exist before Boot is compiled, so the two listed assemblies can load
 * from the base directory by simple name when default binding fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;

namespace Garlavex.PnS.Host;

static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        FrozenLeafBinding.Install();
        return Boot(args).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Not inlined, so compiling Main never resolves the service assembly before Install has run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Task<int> Boot(string[] args) => Garlavex.PnS.Service.Program.Boot(args);

    private static class FrozenLeafBinding
    {
        private static readonly string[] FrozenLineNames =
        {
            "Garlavex.PnS.Service",
            "GarlavexPnS",
        };

        public static void Install()
        {
            // Only the first call subscribes; later calls return without adding a second handler.
            if (Interlocked.Exchange(ref _installed, 1) != 0) return;
            AssemblyLoadContext.Default.Resolving += Resolve;
        }

        private static int _installed;

        private static Assembly? Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            // Only the simple name is compared, ordinally, so version and key mismatches still
            // bind; other names return null.
            if (name.Name is not { } simpleName || !FrozenLineNames.Contains(simpleName, StringComparer.Ordinal)) return null;
            var dllPath = Path.Combine(AppContext.BaseDirectory, simpleName + ".dll");
            if (!File.Exists(dllPath)) return null;

            try
            {
                var assembly = context.LoadFromAssemblyPath(dllPath);
                Log($"按简单名接上冻结线件: {name.FullName} → {assembly.FullName}");
                return assembly;
            }
            catch (Exception ex)
            {
                Log($"接冻结线件失败: {name.FullName} → {ex.GetType().Name}: {ex.Message} | {(ex.StackTrace ?? string.Empty)[..Math.Min((ex.StackTrace ?? string.Empty).Length, 500)]}");
                return null;
            }
        }

        private static void Log(string message)
        {
            // Logging errors are swallowed so they cannot break resolution.
            try { System.Diagnostics.EventLog.WriteEntry("Application", $"GarlavexPnSHost 绑定桥: {message}"); }
            catch (Exception) { }
        }
    }
}
