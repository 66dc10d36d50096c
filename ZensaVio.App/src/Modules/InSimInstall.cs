using System.IO;
using ZensaVio.Hangar;

namespace ZensaVio.App.Modules;

/// <summary>
/// Puts the in-sim add-on where the sim will see it. The add-on's files ship inside ZENSAVIO; they
/// are copied once per shipped version into a per-user folder, and the MSFS Community folder takes a
/// Windows junction to that copy, not a copy of its own. A junction, because a second copy in the
/// shared Community folder would be a second thing to keep current and a second way for ours to go
/// wrong.
/// </summary>
public static class InSimInstall
{
    /// <summary>
    /// The last note Once passed on, held for the app's lifetime, so the same Community problem is
    /// reported once and not at every sim reading.
    /// </summary>
    private static string? _said;

    /// <summary>The add-on inside the shipped app: read straight off disk.</summary>
    public static string Shipped => Path.Combine(AppContext.BaseDirectory, "insim", "zensavio-insim");

    /// <summary>
    /// The only thing this ever copies: the sim can't link into the shipped app, it's inside a
    /// directory it can't see at all (an MSIX package's app has a mapped form you can't reference
    /// directly). The junction below holds the whole sim-side identity.
    /// </summary>
    public static string Home => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZensaVio", "insim");

    /// <summary>
    /// The per-user copy the junction points at; ".new" and ".old" siblings beside it exist only
    /// while Ensure is swapping it.
    /// </summary>
    public static string Copy => Path.Combine(Home, "zensavio-insim");

    /// <summary>
    /// One line runs this at every settled sim reading. It gets to nothing on any later call but two
    /// small file reads, and the copy is replaced through a rename-and-remove rather than in place, so
    /// a sim that listed the folder a moment before a file disappeared reads a whole add-on or its
    /// previous one.
    /// </summary>
    public static string? Ensure(IEnumerable<SimInstall> sims, bool simRunning)
    {
        string source = Shipped;
        // The shipped version is read from ship.txt one level above the add-on folder; an empty id
        // (missing or unreadable file) means no shipped add-on and stops everything.
        string ship = ShipId(Path.GetDirectoryName(source)!);
        if (ship.Length == 0 || !File.Exists(Path.Combine(source, "layout.json")))
            return null;

        SimInstall? msfs = sims.FirstOrDefault(s =>
            s.Id == "msfs2024" && s.Community.Length > 0 && Directory.Exists(s.Community));
        if (msfs is null)
            return null; // sim not installed: nothing to do, and nothing to report

        // A copy that's already there is left alone while the sim is running: minutes-scale loads
        // only ever read it, so reloading into this session buys nothing and risks everything.
        if (simRunning)
            return null;

        string? copied = null;
        // A copy is remade when Home's ship.txt differs from the shipped one, or when the copy
        // lost its layout.json even if the ids agree.
        if (ShipId(Home) != ship || !File.Exists(Path.Combine(Copy, "layout.json")))
        {
            Directory.CreateDirectory(Home);
            string fresh = Copy + ".new";
            string stale = Copy + ".old";
            // A ".new" left by an interrupted run is removed first, since CopyTree's File.Copy
            // does not overwrite and would throw on the old files.
            if (Directory.Exists(fresh))
                Directory.Delete(fresh, true);
            CopyTree(source, fresh);
            if (Directory.Exists(Copy))
            {
                if (Directory.Exists(stale))
                    Directory.Delete(stale, true);
                Directory.Move(Copy, stale);
            }
            // Between the two moves Copy is briefly absent, but the junction never points at a
            // half-written tree: the full copy is built under ".new" before this rename.
            Directory.Move(fresh, Copy);
            if (Directory.Exists(stale))
                Directory.Delete(stale, true);
            // ship.txt is written only after the swap succeeds, so a failure part way leaves the
            // old id and the next call tries again.
            File.WriteAllText(Path.Combine(Home, "ship.txt"), ship);
            copied = $"the in-sim add-on {ship} copied into {Copy}";
        }

        // The junction is the real in-sim identity: anything already at zensavio-insim that isn't a
        // junction to OUR copy is left as it is and reported.
        // If it's a junction it already points at our copy and the update above is all there is to do.
        string link = Path.Combine(msfs.Community, "zensavio-insim");
        if (Junction.IsLink(link))
        {
            string? aim = Junction.Target(link);
            if (aim is not null &&
                string.Equals(Path.GetFullPath(aim).TrimEnd('\\'), Path.GetFullPath(Copy).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                NoteLink(link); // so an update that took the install path down can take the junction with it
                return copied;
            }
            // A junction elsewhere is never repointed; Once keeps this message from repeating on
            // every call.
            return Once($"Community's zensavio-insim is a link to {aim ?? "somewhere unreadable"}, not " +
                        "ZENSAVIO's own copy: left as it is");
        }
        // Anything real at the name, folder or file, blocks the junction; Junction.Create is
        // reached only when the name is free.
        if (Directory.Exists(link) || File.Exists(link))
            return Once("Community has a real zensavio-insim folder (a copy unzipped by hand?): left as " +
                        "it is, and that copy is the one the sim uses");

        Junction.Create(link, Copy);
        // The marker is how the app finds the junction again and takes it first.
        NoteLink(link);
        return (copied is null ? "" : copied + "; ") +
               $"the in-sim add-on linked into MSFS 2024's Community ({link})";
    }

    /// <summary>Whether the per-user copy is in place.</summary>
    public static bool Installed => File.Exists(Path.Combine(Copy, "layout.json"));

    /// <summary>Whether Community holds ZENSAVIO's link to the copy.</summary>
    public static bool Linked(IEnumerable<SimInstall> sims) =>
        sims.FirstOrDefault(s => s.Id == "msfs2024" && s.Community.Length > 0) is { } msfs
        && Junction.IsLink(Path.Combine(msfs.Community, "zensavio-insim"));

    /// <summary>Whether the copy in place is older than the shipped add-on: Ensure replaces it once the sim is closed.</summary>
    public static bool Waiting => ShipId(Home) is { Length: > 0 } have && have != ShipId(Path.GetDirectoryName(Shipped)!);

    /// <summary>Passes a note on only when it differs from the last one passed on.</summary>
    private static string? Once(string text)
    {
        if (_said == text)
            return null;
        _said = text;
        return text;
    }

    /// <summary>
    /// Rewrites linked.txt only when the recorded path changed, keeping the repeated calls down to
    /// reads.
    /// </summary>
    private static void NoteLink(string link)
    {
        string note = Path.Combine(Home, "linked.txt");
        try
        {
            if (!File.Exists(note) || File.ReadAllText(note).Trim() != link)
                File.WriteAllText(note, link);
        }
        catch (IOException) { /* best effort: the link itself is what does the work */ }
    }

    private static string ShipId(string dir)
    {
        try { return File.ReadAllText(Path.Combine(dir, "ship.txt")).Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Recursive copy of files and subfolders; the target must not already hold the same file
    /// names.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.EnumerateDirectories(from))
            CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
