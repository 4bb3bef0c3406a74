// Stand-in for the outside file-system library (Privobex.IO): FileEx, DirectoryEx and PathEx over this machine's files.
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Privobex.IO
{
    /// <summary>
    /// Path helpers that accept both '/' and '\' as separators. Off Windows, every '\' is read as '/'.
    /// </summary>
    public static class PathEx
    {
        /// <summary>
        /// Joins two paths; a rooted second path is returned alone. Off Windows, '\' separators in either part become '/'.
        /// </summary>
        public static string Combine(string path1, string path2) => Path.Combine(ToLocal(path1), ToLocal(path2));

        public static string GetDirectoryName(string path) => Path.GetDirectoryName(ToLocal(path));

        /// <summary>The last segment after either separator.</summary>
        public static string GetFileName(string path)
        {
            if (path == null)
                return null;

            int index = path.LastIndexOfAny(new[] { '/', '\\' });
            return index < 0 ? path : path.Substring(index + 1);
        }

        /// <summary>
        /// True for a path that starts at a root on any platform's terms: '/', '\' or a drive letter followed by ':'.
        /// </summary>
        public static bool IsPathRooted(this string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            if (path[0] == '/' || path[0] == '\\')
                return true;

            return path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]);
        }

        internal static string ToLocal(string path) => path == null || Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', '/');
    }

    public static class DirectoryEx
    {
        /// <summary>Creates the directory and any missing parents; an existing directory is left as it is.</summary>
        public static void Create(string path) => Directory.CreateDirectory(PathEx.ToLocal(path));
    }

    /// <summary>
    /// What <see cref="FileEx.GetInfo"/> reports about one file.
    /// </summary>
    public sealed class SlimFileInfo
    {
        internal SlimFileInfo(FileInfo info)
        {
            this.FullName = info.FullName;
            this.Name = info.Name;
            this.Size = info.Length;
            this.LastWriteTimeUtc = info.LastWriteTimeUtc;
        }

        public string FullName { get; }
        public string Name { get; }
        public long Size { get; }
        public DateTime LastWriteTimeUtc { get; }
    }

    public static class FileEx
    {
        public static bool Exists(string path) => File.Exists(PathEx.ToLocal(path));

        /// <summary>Size, write time and full name of an existing file; a missing file throws <see cref="FileNotFoundException"/>.</summary>
        public static SlimFileInfo GetInfo(string path)
        {
            var info = new FileInfo(PathEx.ToLocal(path));
            if (!info.Exists)
                throw new FileNotFoundException("File not found: " + path, path);

            return new SlimFileInfo(info);
        }

        /// <summary>
        /// Creates a symbolic link at <paramref name="linkPath"/> pointing to <paramref name="target"/>. A relative target is
        /// resolved by the OS from the link's folder; off Windows its '\' separators become '/'. Throws <see cref="IOException"/>
        /// when the OS refuses (for example when something already exists at the link path).
        /// </summary>
        public static void CreateSymbolicLink(string linkPath, string target)
        {
            if (string.IsNullOrEmpty(linkPath))
                throw new ArgumentNullException(nameof(linkPath));
            if (string.IsNullOrEmpty(target))
                throw new ArgumentNullException(nameof(target));

            if (PrivobexLib.IsWindows)
            {
                if (!NativeMethods.CreateSymbolicLinkW(linkPath, target, 0))
                    throw new IOException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            else
            {
                if (NativeMethods.symlink(PathEx.ToLocal(target), PathEx.ToLocal(linkPath)) != 0)
                {
                    int errno = Marshal.GetLastWin32Error();
                    throw new IOException($"Cannot create symbolic link {linkPath}: {Marshal.PtrToStringAnsi(NativeMethods.strerror(errno))} (errno {errno})");
                }
            }
        }

        private static class NativeMethods
        {
            [DllImport("libc", SetLastError = true)]
            public static extern int symlink(string target, string linkPath);

            [DllImport("libc")]
            public static extern IntPtr strerror(int errnum);

            [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool CreateSymbolicLinkW(string linkPath, string target, int flags);
        }
    }
}
