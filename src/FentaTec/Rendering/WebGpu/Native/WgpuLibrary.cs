/*
 * Directs .NET's P/Invoke lookup of "wgpu_native" to a library file chosen by operating system and
 * process architecture. Register hooks this assembly and Register(Assembly) hooks others, each at
 * most once under a shared lock, because the runtime allows only one resolver per assembly. On
 * lookup, Resolve tries the path in the override environment variable first, then fixed candidates
 * under the application base directory. If none loads it returns zero, so the runtime's default
 * search takes over.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.WebGpu.Native;

public static class WgpuLibrary
{
   public const string OverrideVariable = "FENTATEC_WGPU_NATIVE";

   private static readonly Lock Gate = new();
   /// <summary>
   /// Assemblies that already have a resolver; read and written only while holding Gate.
   /// </summary>
   private static readonly HashSet<Assembly> Registered = [];
   /// <summary>
   /// Set by the parameterless Register so that repeat calls return early.
   /// </summary>
   private static bool _registered;

   public static void Register()
   {
      if (OperatingSystem.IsBrowser())
         return;

      using Lock.Scope _ = Gate.EnterScope();
      if (_registered)
         return;

      // Built into one assembly with its callers, this assembly may already have come through
      // Register(Assembly); the set keeps it to one resolver either way.
      if (Registered.Add(typeof(WgpuLibrary).Assembly))
         NativeLibrary.SetDllImportResolver(typeof(WgpuLibrary).Assembly, Resolve);
      _registered = true;
   }

   public static void Register(Assembly assembly)
   {
      ArgumentNullException.ThrowIfNull(assembly);
      if (OperatingSystem.IsBrowser())
         return;

      using Lock.Scope _ = Gate.EnterScope();
      if (!Registered.Add(assembly))
         return;

      NativeLibrary.SetDllImportResolver(assembly, Resolve);
   }

   public static string FileName()
   {
      if (OperatingSystem.IsWindows())
         return "wgpu_native.dll";
      if (OperatingSystem.IsMacOS())
         return "libwgpu_native.dylib";
      return "libwgpu_native.so";
   }

   public static string RuntimeIdentifier()
   {
      // Architectures other than x64 and arm64 use the lowercased enum name, so Arm on Linux gives
      // "linux-arm".
      string architecture = RuntimeInformation.ProcessArchitecture switch
      {
         Architecture.X64 => "x64",
         Architecture.Arm64 => "arm64",
         var unsupported => unsupported.ToString().ToLowerInvariant(),
      };

      if (OperatingSystem.IsWindows())
         return $"win-{architecture}";
      if (OperatingSystem.IsMacOS())
         return $"osx-{architecture}";
      // Any system that is neither Windows nor macOS is treated as Linux.
      return $"linux-{architecture}";
   }

   /// <summary>
   /// Lazily yields probe paths in order; on Windows x64 these are base\wgpu_native.dll, then
   /// base\runtimes\win-x64\native\, then third-party\wgpu-native\win-x64\, then
   /// third-party\wgpu-native\.
   /// </summary>
   public static IEnumerable<string> Candidates(string baseDirectory)
   {
      ArgumentException.ThrowIfNullOrEmpty(baseDirectory);

      string file = FileName();
      string rid = RuntimeIdentifier();
      yield return Path.Combine(baseDirectory, file);
      yield return Path.Combine(
         [
            baseDirectory,
            "runtimes",
            rid,
            "native",
            file,
         ]
      );
      yield return Path.Combine(
         [
            baseDirectory,
            "third-party",
            "wgpu-native",
            rid,
            file,
         ]
      );
      yield return Path.Combine(
         [
            baseDirectory,
            "third-party",
            "wgpu-native",
            file,
         ]
      );
   }

   private static nint Resolve(
      string libraryName,
      Assembly assembly,
      DllImportSearchPath? searchPath
   )
   {
      // For any other library name it returns zero, leaving that library to its normal resolution.
      if (!string.Equals(libraryName, "wgpu_native", StringComparison.Ordinal))
         return IntPtr.Zero;

      string? overridePath = Environment.GetEnvironmentVariable(OverrideVariable);
      // An override that is blank or fails to load is not fatal; probing continues with the
      // candidates.
      if (
         !string.IsNullOrWhiteSpace(overridePath)
         && NativeLibrary.TryLoad(overridePath, out nint handle)
      )
         return handle;

      foreach (string candidate in Candidates(AppContext.BaseDirectory))
      {
         if (
            File.Exists(candidate)
            && NativeLibrary.TryLoad(candidate, out nint nativeHandle)
         )
            return nativeHandle;
      }

      return IntPtr.Zero;
   }
}
