using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ZensaVio.Hangar;

/// <summary>
/// NTFS junctions (mount-point reparse points), made without any tool: CreateFileW opens the
/// folder, DeviceIoControl stamps the reparse data, and on any failure the empty folder left
/// behind is taken away again.
/// </summary>
public static class Junction
{
    private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
    private const int FSCTL_SET_REPARSE_POINT = 0x000900A4;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 0x1, FILE_SHARE_WRITE = 0x2, FILE_SHARE_DELETE = 0x4;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, int code,
        byte[] input, int inputSize, nint output, int outputSize,
        out int returned, nint overlapped);

    /// <summary>True when <paramref name="path"/> is a folder link of any kind.</summary>
    public static bool IsLink(string path)
    {
        try
        {
            var attr = File.GetAttributes(path);
            return attr.HasFlag(FileAttributes.Directory) && attr.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
        {
            // A missing path is just "not a link"; only other failures, such as denied access, are
            // traced.
            System.Diagnostics.Trace.TraceWarning($"hangar: a folder could not be checked for a link: {path}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        catch { return false; }
    }

    /// <summary>Where a link points, in full, or null for a folder that is no link.</summary>
    public static string? Target(string link)
    {
        try
        {
            var t = new DirectoryInfo(link).LinkTarget;
            if (string.IsNullOrEmpty(t)) return null;
            // A target read back from a junction can carry the NT \??\ prefix, which GetFullPath
            // does not understand.
            if (t.StartsWith(@"\??\", StringComparison.Ordinal)) t = t[4..];
            // A relative target is taken from the folder that holds the link, not from the working
            // directory.
            return Path.GetFullPath(t, Path.GetDirectoryName(Path.GetFullPath(link)) ?? "");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"hangar: a link's target could not be read: {link}: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The folder a path really lands in, following any link all the way down.</summary>
    public static string Resolve(string path)
    {
        try
        {
            var p = Path.GetFullPath(path);
            if (!IsLink(p)) return p;
            // Passing true follows a chain of links to the final folder rather than stopping after
            // one hop.
            var r = new DirectoryInfo(p).ResolveLinkTarget(true);
            return r is null ? p : Path.GetFullPath(r.FullName);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"hangar: a link could not be followed: {path}: {ex.GetType().Name}: {ex.Message}");
            // On failure the path comes back as given, not made full.
            return path;
        }
    }

    /// <summary>
    /// Creates <paramref name="link"/> pointing at <paramref name="target"/>. Refuses an existing
    /// path rather than overwriting anything.
    /// </summary>
    public static void Create(string link, string target)
    {
        target = Path.GetFullPath(target);
        if (!Directory.Exists(target))
            throw new DirectoryNotFoundException(target + " does not exist");
        // IsLink also catches a link whose target is gone, which Directory.Exists reports as
        // missing.
        if (Directory.Exists(link) || File.Exists(link) || IsLink(link))
            throw new IOException(link + " already exists");
        // The junction is stamped onto an empty folder, so one must exist before CreateFileW opens
        // it.
        Directory.CreateDirectory(link);
        try
        {
            // Backup semantics are needed to open a folder at all, and open-reparse-point keeps
            // the handle on the new folder rather than on anything it might already point to.
            using var h = CreateFileW(link, GENERIC_WRITE,
                FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
                0, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, 0);
            if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            // the printed name carries no \??\ prefix, so it reads as a plain path
            var print = target.TrimEnd('\\');
            var subst = Encoding.Unicode.GetBytes(@"\??\" + print);
            var pass  = Encoding.Unicode.GetBytes(print);
            // The reparse data is an 8-byte mount-point header plus both names, each followed by a
            // two-byte null; a 40-character target gives 8 + 88 + 2 + 80 + 2 = 180.
            int dataLen = 8 + subst.Length + 2 + pass.Length + 2;
            // The first 8 bytes hold the tag, the data length and two reserved bytes, so the
            // buffer is dataLen plus 8.
            var buf = new byte[8 + dataLen];
            BitConverter.GetBytes(IO_REPARSE_TAG_MOUNT_POINT).CopyTo(buf, 0);
            // The length fields are ushort, so a very long target path would not fit in them.
            BitConverter.GetBytes((ushort)dataLen).CopyTo(buf, 4);
            BitConverter.GetBytes((ushort)0).CopyTo(buf, 8);
            BitConverter.GetBytes((ushort)subst.Length).CopyTo(buf, 10);
            // The print name starts right after the substitute name and its null terminator, hence
            // the offset of subst.Length + 2.
            BitConverter.GetBytes((ushort)(subst.Length + 2)).CopyTo(buf, 12);
            BitConverter.GetBytes((ushort)pass.Length).CopyTo(buf, 14);
            subst.CopyTo(buf, 16);
            // Names begin at byte 16, after the 8-byte header and the four offset and length
            // fields.
            pass.CopyTo(buf, 16 + subst.Length + 2);
            if (!DeviceIoControl(h, FSCTL_SET_REPARSE_POINT, buf, buf.Length, 0, 0, out _, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        catch
        {
            // Only the empty folder made above is removed; the original failure is then rethrown
            // unchanged.
            try { Directory.Delete(link); } catch { }
            throw;
        }
    }

    /// <summary>Removes the link, never the folder it points at.</summary>
    public static void Remove(string link)
    {
        if (!IsLink(link)) throw new IOException(link + " is not a link, so it was left alone");
        // Without recursion only the link entry is removed, so nothing in the target folder is
        // touched.
        Directory.Delete(link, false);
    }
}
