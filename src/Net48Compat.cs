// The .NET APIs the sources use that net48 lacks and the Polyfill package does not supply. Each
// keeps the shape of its .NET counterpart, so no call site changes.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace System.Collections.Generic
{
    /// <summary>
    /// The members match the .NET 5 interface, so ReadOnlyHashSet satisfies it with HashSet's own
    /// methods.
    /// </summary>
    internal interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
        bool IsProperSubsetOf(IEnumerable<T> other);
        bool IsProperSupersetOf(IEnumerable<T> other);
        bool IsSubsetOf(IEnumerable<T> other);
        bool IsSupersetOf(IEnumerable<T> other);
        bool Overlaps(IEnumerable<T> other);
        bool SetEquals(IEnumerable<T> other);
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// Matches .NET's shape: Load and GetExport throw instead of returning a zero handle.
    /// </summary>
    internal static class NativeLibrary
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);
        /// <summary>
        /// GetProcAddress takes ANSI export names, hence the ANSI charset with best-fit mapping
        /// turned off.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module);

        internal static IntPtr Load(string libraryPath)
        {
            var handle = LoadLibrary(libraryPath);
            // The system error text is added to the library path in the exception message.
            return handle != IntPtr.Zero ? handle : throw new DllNotFoundException(libraryPath + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }

        internal static IntPtr GetExport(IntPtr handle, string name)
        {
            var address = GetProcAddress(handle, name);
            return address != IntPtr.Zero ? address : throw new EntryPointNotFoundException(name);
        }

        /// <summary>
        /// FreeLibrary's result is ignored, so Free never reports a failure.
        /// </summary>
        internal static void Free(IntPtr handle) => FreeLibrary(handle);
    }
}

namespace PCOptimizer
{
    /// <summary>
    /// A HashSet that is also an IReadOnlySet, as the .NET 5+ HashSet is.
    /// </summary>
    internal sealed class ReadOnlyHashSet<T>(IEnumerable<T> collection, IEqualityComparer<T>? comparer) : HashSet<T>(collection, comparer), IReadOnlySet<T>;

    /// <summary>
    /// What the WinForms generator emits for .NET 6+ projects.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        internal static void Initialize()
        {
            // Must run before the first window is created, as WinForms requires. The false flag
            // selects GDI TextRenderer text for controls.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Net48Compat
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateSymbolicLinkW(string link, string target, int flags);

        /// <summary>
        /// A C# extension block adds double.IsFinite as a static member: NaN and both infinities
        /// give false, 1.0 gives true.
        /// </summary>
        extension(double)
        {
            internal static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(nint)
        {
            // Lets nint.Zero and nint.Add compile as they do on newer .NET, forwarding to IntPtr.
            internal static nint Zero => IntPtr.Zero;
            internal static nint Add(nint pointer, int offset) => IntPtr.Add(pointer, offset);
        }

        extension(Path)
        {
            /// <summary>
            /// Windows rules: a drive letter with a separator after the colon, or a UNC or device
            /// path starting with two separators.
            /// </summary>
            internal static bool IsPathFullyQualified(string path)
            {
                static bool Separator(char c) => c is '\\' or '/';
                // "C:\x" and "\\server\share" are true, and so is "\?\C:" because of the '?' case.
                // "C:x" (drive-relative) and "\x" are false. char.IsLetter also accepts non-ASCII
                // letters.
                return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && Separator(path[2])
                    || path.Length >= 2 && Separator(path[0]) && (Separator(path[1]) || path[1] == '?');
            }
        }

        extension(File)
        {
            /// <summary>
            /// A missing privilege (1314) surfaces as UnauthorizedAccessException, every other
            /// failure as IOException.
            /// </summary>
            internal static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget)
            {
                if (!CreateSymbolicLinkW(path, pathToTarget, 2))
                {
                    var error = Marshal.GetLastWin32Error();
                    var message = new Win32Exception(error).Message;
                    throw error == 1314 ? new UnauthorizedAccessException(message) : new IOException(message, error);
                }
                // Returns a FileInfo for the link path; the target is not checked.
                return new FileInfo(path);
            }
        }

        extension(HMACSHA256)
        {
            internal static byte[] HashData(byte[] key, byte[] source)
            {
                // A new HMAC is created and disposed for each call, so no keyed state outlives it.
                using var hmac = new HMACSHA256(key);
                return hmac.ComputeHash(source);
            }
        }

        extension(string text)
        {
            // Every comparison except OrdinalIgnoreCase falls back to the two-argument
            // case-sensitive Replace. For ignore-case, oldValue is escaped and "$" is doubled in
            // the replacement so both stay literal: "a.B" with ".b" replaced by "$x" gives "a$x".
            // A null newValue removes each match.
            internal string Replace(string oldValue, string? newValue, StringComparison comparison)
                => comparison != StringComparison.OrdinalIgnoreCase ? text.Replace(oldValue, newValue)
                    : Regex.Replace(text, Regex.Escape(oldValue), (newValue ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
