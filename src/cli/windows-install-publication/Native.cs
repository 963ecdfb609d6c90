/*
 * Resolves, creates, pins and identifies install directories through Win32 calls, and removes the
 * non-directory entries beneath a staged directory as one all-or-nothing step. CanonicalPath
 * climbs to the nearest existing ancestor, asks the system for that ancestor's final path and
 * re-appends the missing names. Hold opens a directory without delete sharing and rejects reparse
 * points. Identity turns such a handle into a volume-and-index string. RemoveStagedProgramFiles
 * uses Hold to pin its root while it marks each leaf for delete-on-close, and on any failure it
 * undoes earlier marks and read-only changes before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

public static class InstallDirectory
{
    /// <summary>
    /// Takes the final path of the deepest existing ancestor and re-appends the absent tail. For
    /// C:\a\b\c where only C:\a exists, "c" then "b" are pushed, C:\a is resolved, and popping
    /// restores b before c.
    /// </summary>
    public static string CanonicalPath(string path)
    {
        var unresolved = new Stack<string>();
        var current = Path.GetFullPath(path);
        while (true)
        {
            // Access 0 with full sharing only queries metadata, and backup semantics is needed to
            // open a directory. Links are followed, so the result names their target.
            using var directory = CreateFile(current, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
            if (!directory.IsInvalid)
            {
                var buffer = new StringBuilder(32768);
                // Flags 0 asks for a normalized drive-letter path. A return at or above the
                // capacity is the size required, not a length, so it is treated as failure.
                var length = GetFinalPathNameByHandle(directory, buffer, (uint)buffer.Capacity, 0);
                if (length == 0 || length >= buffer.Capacity)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                var canonical = buffer.ToString();
                // Drops the extended-length prefix: \\?\UNC\srv\share\x becomes \\srv\share\x, and
                // \\?\C:\x becomes C:\x.
                if (canonical.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                    canonical = @"\\" + canonical.Substring(8);
                else if (canonical.StartsWith(@"\\?\", StringComparison.Ordinal))
                    canonical = canonical.Substring(4);

                while (unresolved.Count > 0)
                    canonical = Path.Combine(canonical, unresolved.Pop());
                return canonical;
            }

            var error = Marshal.GetLastWin32Error();
            // Only file-not-found (2) and path-not-found (3) mean a component is absent; any other
            // error stops the walk.
            if (error != 2 && error != 3)
                throw new Win32Exception(error);

            var parent = Path.GetDirectoryName(current);
            // Reaching the root without an existing directory reports the original not-found
            // error.
            if (string.IsNullOrEmpty(parent))
                throw new Win32Exception(error);

            unresolved.Push(Path.GetFileName(current));
            current = parent;
        }
    }

    public static void Create(string path)
    {
        // Fails if the directory already exists, as well as when its parent is missing.
        if (!CreateDirectory(path, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public static SafeFileHandle Hold(string path)
    {
        // Share mode 3 omits delete sharing, so while this handle lives others cannot delete or
        // rename the directory. The reparse-point flag opens a link itself instead of following
        // it.
        var handle = CreateFile(path, 0, 3, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        Information information;
        // Requires the directory bit with the reparse bit clear: 0x10 passes, and 0x410 or a plain
        // file fails.
        if (!GetFileInformationByHandle(handle, out information) || (information.Attributes & (0x10 | 0x400)) != 0x10)
        {
            handle.Dispose();
            throw new InvalidOperationException("Expected a directory without a reparse point: " + path);
        }
        return handle;
    }

    public static string Identity(SafeFileHandle handle)
    {
        Information information;
        if (!GetFileInformationByHandle(handle, out information))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Volume serial 0x1A2B with index 0:5 gives "00001A2B:0000000000000005".
        return information.Volume.ToString("X8") + ":" + information.IndexHigh.ToString("X8") + information.IndexLow.ToString("X8");
    }

    public static void RemoveStagedProgramFiles(string directory)
    {
        // Adds the extended-length prefix so long paths work: C:\p becomes \\?\C:\p and \\srv\s\p
        // becomes \\?\UNC\srv\s\p.
        if (!directory.StartsWith(@"\\?\", StringComparison.Ordinal))
            directory = directory.StartsWith(@"\\", StringComparison.Ordinal)
                ? @"\\?\UNC\" + directory.Substring(2)
                : @"\\?\" + directory;
        // Pins the root for the whole removal; Hold rejects a root that is itself a link.
        using var programHandle = Hold(directory);
        var held = new List<PendingRemoval>();
        try
        {
            foreach (var entry in ProgramLeaves(directory))
            {
                var removal = new PendingRemoval();
                // Added before the open so that the finally block disposes whatever handle this
                // entry receives.
                held.Add(removal);
                // Read-attributes plus delete access with no sharing gives exclusive use. Because
                // the entry is opened as itself, a link is removed rather than its target.
                removal.Handle = CreateFile(
                    entry, 0x00000080 | 0x00010000, 0, IntPtr.Zero, 3,
                    0x02000000 | 0x00200000, IntPtr.Zero);
                if (removal.Handle.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), entry);

                Information information;
                if (!GetFileInformationByHandle(removal.Handle, out information))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), entry);
                // A plain directory here means the tree changed after enumeration. Directories
                // that are reparse points pass and are removed as links.
                if ((information.Attributes & (0x10 | 0x400)) == 0x10)
                    throw new IOException("Program entry became a directory: " + entry);

                // A read-only file refuses a delete disposition. Attribute-only access is exempt
                // from share checks, so this second open succeeds beside the exclusive handle.
                if ((information.Attributes & 0x1) != 0)
                {
                    removal.AttributeHandle = CreateFile(
                        entry, 0x00000100, 7, IntPtr.Zero, 3,
                        0x02000000 | 0x00200000, IntPtr.Zero);
                    if (removal.AttributeHandle.IsInvalid)
                        throw new Win32Exception(Marshal.GetLastWin32Error(), entry);
                    SetAttributes(removal.AttributeHandle, information.Attributes & ~0x1U);
                    // Recorded only after the clear succeeds, so a failed clear leaves 0 and
                    // rollback skips this entry.
                    removal.OriginalAttributes = information.Attributes;
                }

                // Class 4 sets the delete disposition. A value of 1 deletes the file when its last
                // handle closes, so nothing disappears before the finally block.
                byte disposition = 1;
                if (!SetFileInformationByHandle(
                    removal.Handle, 4, ref disposition, 1))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), entry);
                removal.Marked = true;
            }
        }
        catch (Exception exception)
        {
            var failures = new List<Exception> { exception };
            // Only marked entries are unmarked. Clearing the flag while the handles are still open
            // leaves those files in place.
            foreach (var removal in held)
            {
                if (!removal.Marked)
                    continue;
                byte disposition = 0;
                if (!SetFileInformationByHandle(
                    removal.Handle, 4, ref disposition, 1))
                    failures.Add(new Win32Exception(Marshal.GetLastWin32Error(), "Could not cancel program deletion."));
            }
            foreach (var removal in held)
            {
                // Nonzero only where read-only was actually cleared.
                if (removal.OriginalAttributes == 0)
                    continue;
                try { SetAttributes(removal.AttributeHandle, removal.OriginalAttributes); }
                catch (Exception failure) { failures.Add(failure); }
            }
            throw new AggregateException("Program cleanup failed before commit.", failures);
        }
        finally
        {
            // On success, closing these handles is what commits the deletions; after a rollback it
            // only releases them.
            foreach (var removal in held)
            {
                if (removal.AttributeHandle != null) removal.AttributeHandle.Dispose();
                if (removal.Handle != null) removal.Handle.Dispose();
            }
        }
    }

    /// <summary>
    /// A lazy, depth-first iterator, so the search starts on the first MoveNext and each entry is
    /// marked before the next is read. A missing directory yields nothing.
    /// </summary>
    private static IEnumerable<string> ProgramLeaves(string directory)
    {
        var search = FindFirstFile(directory + @"\*", out var data);
        if (search == new IntPtr(-1))
        {
            int error = Marshal.GetLastWin32Error();
            if (error == 2)
                yield break;
            throw new Win32Exception(error, directory);
        }
        try
        {
            do
            {
                if (data.Name == "." || data.Name == "..")
                    continue;
                var path = directory + @"\" + data.Name;
                // Only ordinary directories are descended; a directory reparse point is yielded as
                // a leaf, so its target is never walked.
                if ((data.Attributes & (0x10 | 0x400)) == 0x10)
                {
                    foreach (var leaf in ProgramLeaves(path))
                        yield return leaf;
                }
                else
                    yield return path;
            }
            while (FindNextFile(search, out data));

            int error = Marshal.GetLastWin32Error();
            // Error 18 means no more files, which is the normal end of the listing.
            if (error != 18)
                throw new Win32Exception(error, directory);
        }
        finally { FindClose(search); }
    }

    private static void SetAttributes(SafeFileHandle handle, uint attributes)
    {
        // In basic information an attribute value of 0 means "leave unchanged," so an empty set
        // becomes 0x80 (normal). Clearing read-only from 0x1 gives 0, which is sent as 0x80.
        var information = new BasicInformation {
            Attributes = attributes == 0 ? 0x80U : attributes
        };
        // The zeroed timestamps also mean "leave unchanged," so only the attributes are written.
        if (!SetFileInformationByHandle(
            handle, 0, ref information, (uint)Marshal.SizeOf<BasicInformation>(information)))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Per-leaf rollback state: the exclusive delete handle, an optional attribute handle, the
    /// attributes to restore, and whether deletion was requested.
    /// </summary>
    private sealed class PendingRemoval
    {
        public SafeFileHandle Handle;
        public SafeFileHandle AttributeHandle;
        public uint OriginalAttributes;
        public bool Marked;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FindData
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation;
        public System.Runtime.InteropServices.ComTypes.FILETIME Access;
        public System.Runtime.InteropServices.ComTypes.FILETIME Write;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Reserved0;
        public uint Reserved1;
        /// <summary>
        /// File names are read into a fixed 260-character field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateName;
    }

    /// <summary>
    /// Pack 4 places the 64-bit times at 4-byte offsets, matching the native layout of paired
    /// 32-bit time words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct Information
    {
        public uint Attributes;
        public long Creation;
        public long Access;
        public long Write;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }

    private struct BasicInformation
    {
        public long Creation, Access, Write, Change;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref byte disposition, uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref BasicInformation information, uint size);

    [DllImport("kernel32.dll", EntryPoint = "FindFirstFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstFile(string pattern, out FindData data);

    [DllImport("kernel32.dll", EntryPoint = "FindNextFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextFile(IntPtr search, out FindData data);

    [DllImport("kernel32.dll", EntryPoint = "FindClose")]
    private static extern bool FindClose(IntPtr search);

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string path, uint access, uint share, IntPtr security, uint creation,
        uint flags, IntPtr template);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Information information);

    [DllImport("kernel32.dll", EntryPoint = "CreateDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateDirectory(string path, IntPtr security);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandle", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
}
