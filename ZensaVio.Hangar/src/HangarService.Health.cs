/*
 * Turns the hangar's view of the library and the sim's Community folder into the health panel's
 * findings, and runs a separate on-demand check of the add-on folders. For any finding that names
 * add-ons, WhereFor and WhereOf work out where each add-on actually sits: its library folder, each
 * Community entry by kind, and the other sim's link. Health reads the shared fields (_library,
 * _community, _notMoved, _sameName, the conflict list) and builds a list of HangarItem rows. It
 * then applies the user's saved OK marks by key. RunChecks copies the subjects under _gate, then
 * reads disk through AddonChecks outside the lock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZensaVio.Hangar;

// The model behind ZENSAVIO's front-end.
public sealed partial class HangarService
{
    /// <summary>
    /// Places are gathered in a fixed order: library folder, each matching Community entry, an off
    /// note for this sim, then the other sim. An add-on with no places is dropped by WhereFor.
    /// </summary>
    private AddonWhere WhereOf(string name)
    {
        var places = new List<WherePlace>();
        // When no sim is current, the labels read "The sim", not a generic phrase.
        var simName = CurrentSim()?.Name ?? "The sim"; // the sim named, never 'the other sim'
        var p = _library.GetValueOrDefault(name);
        if (p != null) places.Add(new WherePlace("Its files, in your library", p.Folder));
        // every entry of that name in the sim's Community
        foreach (var e in from e in _community where (e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) select e)
        {
            switch (e.Kind)
            {
                case Kind.Folder:
                    places.Add(new WherePlace($"A real folder in {simName}'s Community, which {simName} always loads", e.Path));
                    break;
                case Kind.OurLink:
                    places.Add(new WherePlace(simName + " finds it through ZENSAVIO's link", e.Path));
                    break;
                case Kind.OtherLink:
                    places.Add(new WherePlace(simName + " finds it through another app's link", e.Path));
                    // The target line is added only when the link reports a non-empty target.
                    if ((e.Target ?? "") is { Length: > 0 } tg) places.Add(new WherePlace("Which points to", tg));
                    break;
                case Kind.BrokenLink:
                    places.Add(new WherePlace(simName + "'s link in Community", e.Path));
                    places.Add(new WherePlace("Which points to a folder that has gone", e.Target ?? ""));
                    break;
            }
            // A name not in the library takes its package, and so its title, from the first
            // matching Community entry that has one.
            p ??= e.Package;
        }
        // "Off" is shown only for library add-ons with neither a ZENSAVIO link nor a real folder
        // for this sim. Another app's link does not count as on here.
        if (p != null && _library.ContainsKey(name) &&
            !_community.Any(e => e.Kind == Kind.OurLink && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) &&
            !_community.Any(e => e.Kind == Kind.Folder && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            places.Add(new WherePlace($"Off in {simName}: no link in its Community", ""));
        // the OTHER sim's Community too
        if (_otherSim.Length > 0 && _library.ContainsKey(name))
        {
            // The other sim is only described when one is configured and the add-on is in the
            // library.
            if (_otherLinked.TryGetValue(name, out var ol)) places.Add(new WherePlace($"{_otherSim} finds it through this link", ol));
            else places.Add(new WherePlace($"Off in {_otherSim}: no link in its Community", ""));
        }
        var title = p?.Title;
        // An empty or missing title falls back to the folder name.
        return new AddonWhere(title is { Length: > 0 } ? title : name, places);
    }

    // The place(s) a health finding's add-ons actually are, from the one model the hangar holds.
    private IReadOnlyList<AddonWhere>? WhereFor(IEnumerable<string> names)
    {
        // Names are deduplicated case-insensitively. For example, 15 distinct names gives the
        // first 12 looked up, those with no places dropped, plus an "and 3 more" entry with no
        // places. With no names at all, the result is null.
        var all = names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (all.Count == 0) return null;
        var w = all.Take(12).Select(WhereOf).Where(x => x.Places.Count > 0).ToList();
        if (all.Count > 12) w.Add(new AddonWhere($"and {all.Count - 12} more", Array.Empty<WherePlace>()));
        return w.Count > 0 ? w : null;
    }

    // The health list for the panel: what needs doing first, then what reads fine. A finding with a
    // key can be marked OK; a marked one stays listed, without its tone, and can be shown again.
    private List<HangarItem> Health(List<PackageRow> rows)
    {
        // Plural suffix: 1 gives "", and 0 or 2 give "s".
        static string S(int k) => k == 1 ? "" : "s";
        var items = new List<HangarItem>();
        // The journal is only reported while no library move is running, so a move in progress
        // isn't shown as unfinished.
        if (!_libMoving && File.Exists(MoveJournalPath))
        {
            var journal = UnfinishedMove();
            if (journal != null)
                items.Add(new HangarItem("bad", "Moving your library didn't finish",
                    $"From {journal.From} to {journal.To}. The add-ons not moved yet still work from where they are. Press Finish moving for the rest.",
                    "moveLibraryResume", "", "", ""));
        }
        if (_libOffline)
            items.Add(new HangarItem("warn", "Your Library folder isn't reachable",
                _s.Library + " can't be found. Connect that drive and ZENSAVIO will pick your add-ons up again. Your add-ons' files are safe, and so are your on and off choices: nothing is cleared or switched while the folder is away.",
                "", "", "", ""));
        // The bulk clear-up item appears only when two or more of ZENSAVIO's own links are broken.
        // Its count goes in the Arg.
        var gone = _community.Count(IsOursBroken);
        if (gone > 1)
            items.Add(new HangarItem("bad", $"{gone} add-ons' files have gone",
                "Their folders in your Library were moved or deleted, so the sim can't load them. Clear them all up takes away the links they left in Community, and asks first. Links that belong to other apps are not touched by it: clear those one at a time. No add-on files are touched.",
                "removeLinks", gone.ToString(), "", ""));
        // Links into a library that is currently offline are skipped, matching the promise that
        // nothing is cleared while the folder is away.
        foreach (var link in _community.Where(e => e.Kind == Kind.BrokenLink && !IsOfflineLibraryLink(e)))
        {
            // If the folder can be found elsewhere in the library, the finding offers relink
            // instead of removal, and Details shows both the old and new names.
            var moved = MovedTo(link);
            if (moved != null)
                items.Add(new HangarItem("bad", moved.Title + " moved inside your Library",
                    "You moved it to " + RelToLibrary(moved.Folder) + ", so the sim can't find it. Fix it tells the sim where it is now. Nothing else moves.",
                    "relink", link.Name, "", "") { Where = WhereFor(new[] { link.Name, moved.Name }) });
            else
                items.Add(new HangarItem("bad", link.Name + "'s files have gone",
                    "Its folder was moved or deleted outside ZENSAVIO, so the sim can't load it. Clear it up takes away what's left in Community. No files are touched.",
                    "removeLink", link.Name, "", "") { Where = WhereFor(new[] { link.Name }) });
        }
        List<KeyValuePair<string, string>> conflicts;
        // The conflict list is copied under its lock, so building items never holds _conflictGate.
        lock (_conflictGate) conflicts = _adoptConflicts.ToList();
        foreach (var (name, why) in conflicts)
            items.Add(new HangarItem("warn", name + " is in your Library and in Community",
                why + ". Keep the copy you want in File Explorer and move the other out; ZENSAVIO puts the rest right next time it starts.",
                "", "", "adoptconflict:" + name, "") { Where = WhereFor(new[] { name }) });
        // A not-moved note is shown only while a real folder of that name is still in Community.
        foreach (var f in _notMoved.Where(f => _community.Any(e => e.Kind == Kind.Folder && e.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase))))
            items.Add(new HangarItem("bad", f.Name + " couldn't be moved", "Because " + f.Why + ". " + f.Fix,
                "", "", "notmoved:" + f.Name, "") { Where = WhereFor(new[] { f.Name }) });
        // Lowercased and sorted ordinally so that the same set of folders always yields the same
        // hash below.
        var loose = _community.Where(e => e.Kind == Kind.Folder && !_library.ContainsKey(e.Name))
            .Select(e => e.Name.ToLowerInvariant()).Order(StringComparer.Ordinal).ToList();
        if (loose.Count > 0)
        {
            var always = loose.Count;
            // The key hashes that exact set of loose folders, taking the first 16 hex characters
            // of SHA-256. An OK mark therefore covers only that set: adding or removing a loose
            // folder makes a new key, and the finding shows again.
            items.Add(new HangarItem("warn", $"{always} add-on{S(always)} {(always == 1 ? "is" : "are")} always on",
                always == 1
                    ? "It's in the sim's Community folder, so the sim always loads it. Move it into your Library to switch it on and off here. Your flights look the same."
                    : "They're in the sim's Community folder, so the sim always loads them. Move them into your Library to switch them on and off here. Your flights look the same.",
                "adopt", "", "incommunity:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", loose))))[..16].ToLowerInvariant(), "")
            { Where = WhereFor(_community.Where(e => e.Kind == Kind.Folder && !_library.ContainsKey(e.Name)).Select(e => e.Name)) });
        }
        // Both other apps' links and real folders count as duplicates of a library add-on. The
        // indexing into _library below depends on the ContainsKey filter.
        foreach (var dup in _community.Where(e => e.Kind is Kind.OtherLink or Kind.Folder && _library.ContainsKey(e.Name)))
        {
            // Only real folders are checked for a newer version. Another app's link always falls
            // through to the two-copies finding.
            var newer = dup.Kind == Kind.Folder ? NewerInCommunity(dup.Name) : "";
            if (newer.Length > 0)
            {
                var title = dup.Package?.Title;
                var shown = title is { Length: > 0 } ? title : dup.Name;
                var old = _library[dup.Name].Version;
                items.Add(new HangarItem("warn", $"An update to {shown} ({newer}) is waiting",
                    $"Its installer put {newer} in Community, so you can't switch it here. Use the newer one moves {newer} into your Library. The old {old} is kept beside your Library as \"safe to delete\" for you to delete when you're happy.",
                    "useNewer", dup.Name, $"newer:{dup.Name}:{newer}", "") { Where = WhereFor(new[] { dup.Name }) });
            }
            else
                items.Add(new HangarItem("attn", "You have two copies of " + dup.Name,
                    "One is in your Library and one in Community and the sim loads the Community one. Delete the copy you don't want in File Explorer: Details shows where each is.",
                    "", "", "both:" + dup.Name, "") { Where = WhereFor(new[] { dup.Name }) });
        }
        foreach (var (name, folders) in _sameName)
        {
            // rel[0] is named as the one switched, matching "The one ZENSAVIO switches" for index
            // 0 in Where below.
            var rel = folders.Select(w => RelToLibrary(w)).ToList();
            // The first folder in the list is the one described as switched. The Where places use
            // the same index 0, so the text and Details agree.
            items.Add(new HangarItem("warn", $"{folders.Count} add-ons in your library are called {name}",
                $"They're in {string.Join(" and ", rel)}. Community can only hold one add-on with that name, so ZENSAVIO switches the one in {rel[0]} and leaves the other alone. Keep the one you want and move the other out of your library.",
                "", "", "samename:" + name.ToLowerInvariant(), "")
            { Where = new[] { new AddonWhere(name, folders.Select((w, i) => new WherePlace(i == 0 ? "The one ZENSAVIO switches" : "Left alone", w)).ToList()) } });
        }
        // Only add-ons that are on are counted. Their space-separated ICAO codes are flattened and
        // grouped. For example, on rows "EGLL EGKK" and "EGLL" give one finding for EGLL with 2
        // add-ons.
        foreach (var g in rows.Where(r => r.On && r.Icao.Length > 0)
                     .SelectMany(r => r.Icao.Split(' ').Select(i => (Icao: i, r.Title, r.Name)))
                     .GroupBy(x => x.Icao).Where(g => g.Count() > 1))
            items.Add(new HangarItem("attn", $"{g.Count()} add-ons for {g.Key} are on",
                string.Join(" and ", g.Select(x => x.Title)) + (g.Count() == 2
                    ? ". The sim can only show one: switch the other off in the Library."
                    : ". The sim can only show one: switch the others off in the Library."),
                "", "", "sameairport:" + g.Key, "") { Where = WhereFor(g.Select(x => x.Name)) });
        // Library packages plus packages behind Community entries other than ZENSAVIO's own links.
        // These feed both the unread findings and the clean count.
        var read = _library.Values.Concat(_community.Where(e => e.Kind != Kind.OurLink).Select(e => e.Package).OfType<Package>()).ToList();
        foreach (var p in read.Where(p => p.Problem != null))
            items.Add(new HangarItem("warn", p.Title + " could not be read", p.Problem!,
                "", "", "unread:" + p.Name, "") { Where = WhereFor(new[] { p.Name }) });
        var others = _community.Count(e => e.Kind == Kind.OtherLink);
        if (others > 0)
            items.Add(new HangarItem("", $"{others} add-on{S(others)} linked by another app", "ZENSAVIO shows them and leaves them alone.", "", "", "", ""));
        // When the index has no entries, the panel says the list comes from the sim instead of
        // giving a count.
        var known = Index.Count;
        items.Add(known <= 0
            ? new HangarItem("", "No airport list yet", "It is learnt from MSFS the first time the sim runs with ZENSAVIO open; until then only airports with an add-on are known.", "", "", "", "")
            : new HangarItem("good", $"{known:N0} airports known, so any airport can be found before the sim starts", Index.Describe(), "", "", "", ""));
        var clean = read.Count(p => p.Problem == null);
        items.Add(new HangarItem("good", $"{clean} add-on{S(clean)} read cleanly", "Checked each time ZENSAVIO reads your folders.", "", "", "", ""));
        // Items without a key can't be marked. Items that already have an action keep it and get
        // healthOk or healthShow as a second action. Keyless-action items get it as their main
        // action, with the key as Arg. A marked item loses its tone but stays in the list.
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (it.Key.Length == 0) continue;
            var ok = _s.HealthOk.Contains(it.Key, StringComparer.OrdinalIgnoreCase);
            if (it.Action.Length > 0)
                items[i] = ok
                    ? it with { Tone = "", Text = it.Text + " You said OK to this.", Also = "healthShow" }
                    : it with { Also = "healthOk" };
            else
                items[i] = ok
                    ? it with { Tone = "", Text = it.Text + " You said OK to this.", Action = "healthShow", Arg = it.Key }
                    : it with { Action = "healthOk", Arg = it.Key };
        }
        return items;
    }

    /// <summary>
    /// Builds a report of broken layouts, file clashes between enabled add-ons, and GSX profile
    /// coverage for enabled airports.
    /// </summary>
    public CheckReport RunChecks()
    {
        List<(Package P, string Folder, bool Enabled)> subjects;
        lock (_gate)
        {
            // Library add-ons count as enabled only when linked. Community folders and other apps'
            // links are always enabled, and for a link the checked folder is its target, or its
            // own path when the target is null.
            subjects = _library.Values.Select(p => (p, p.Folder, _linked.ContainsKey(p.Name)))
                .Concat(_community.Where(e => e.Kind is Kind.OtherLink or Kind.Folder && e.Package != null)
                    .Select(e => (e.Package!, e.Kind == Kind.OtherLink ? e.Target ?? e.Path : e.Path, true)))
                .ToList();
        }
        var perPackage = new List<(string Name, string Title, List<string> Folders)>();
        var broken = new List<Broken>();
        foreach (var (p, folder, enabled) in subjects)
        {
            // Layout gives the add-on's folder list and kind. These are passed to Check and reused
            // for clash detection.
            var folders = AddonChecks.Layout(folder, out var kind);
            var b = AddonChecks.Check(folder, p.Name, p.Title, folders, kind);
            if (b != null) broken.Add(b);
            // Only enabled add-ons whose layout could be read take part in clash detection.
            if (enabled && folders != null) perPackage.Add((p.Name, p.Title, folders));
        }
        var clashes = AddonChecks.Clashes(perPackage);
        // Without a GSX folder, the GSX list stays empty and the report records an empty path.
        var gsxPath = AddonChecks.GsxFolder();
        var gsx = new List<GsxRow>();
        if (gsxPath != null)
        {
            var profiles = AddonChecks.GsxProfiles(gsxPath);
            // The Guessed test is on the package, so either all of a package's airports are used
            // or none of them are.
            foreach (var (p, _, enabled) in subjects.Where(x => x.Enabled && x.P.Kind == "airport"))
                foreach (var a in p.Airports.Where(a => !p.Guessed))
                    gsx.Add(new GsxRow(a.Icao, p.Title, profiles.TryGetValue(a.Icao, out var ps) ? ps : new List<string>()));
        }
        Say("info", $"Check my add-ons: {subjects.Count} read, {clashes.Count} clash(es), {broken.Count} broken, GSX {(gsxPath == null ? "not found" : $"{gsx.Count} airport(s) looked at")}");
        // Broken entries are sorted by title. GSX rows with zero or several profiles come before
        // those with exactly one, then sort by ICAO.
        return new CheckReport(clashes,
            broken.OrderBy(b => b.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            gsxPath ?? "", gsx.OrderBy(g => g.Profiles.Count == 1 ? 1 : 0).ThenBy(g => g.Icao, StringComparer.Ordinal).ToList(),
            subjects.Count, DateTime.UtcNow);
    }
}
