using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ZensaVio.Hangar;

/// Checks on the add-ons folder:
///   - add-ons that supply the same file;
///   - an add-on that is one folder too deep, has no manifest.json, has a layout.json that
///     will not read, or whose layout.json names a file that is not there;
///   - GSX's .ini files (the profiles), grouped by the airport code at the start of each name.
/// All of it read-only; it changes nothing.
public sealed record Clash(string A, string ATitle, string B, string BTitle, int Files, IReadOnlyList<string> Examples);
public sealed record Broken(string Name, string Title, string What, string Text);
public sealed record GsxRow(string Icao, string Title, IReadOnlyList<string> Profiles);
public sealed record CheckReport(IReadOnlyList<Clash> Clashes, IReadOnlyList<Broken> Broken,
string? GsxFolder, IReadOnlyList<GsxRow> Gsx, int Read, DateTime At);

public static class AddonChecks
{
	/// Files every package has of its own.
private static bool Own(string path) =>
path.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)
|| path.Equals("layout.json", StringComparison.OrdinalIgnoreCase)
|| path.StartsWith("ContentInfo/", StringComparison.OrdinalIgnoreCase)
|| path.StartsWith("ContentHistory", StringComparison.OrdinalIgnoreCase)
|| path.EndsWith("/thumbnail.jpg", StringComparison.OrdinalIgnoreCase)
|| path.EndsWith("/thumbnail_small.jpg", StringComparison.OrdinalIgnoreCase);

/// The paths an add-on's layout.json says it has, or null if there is no layout.json, or
/// null with `problem` filled in if it cannot be read.
public static List<string>? Layout(string folder, out string? problem)
{
problem = null;
string lj = Path.Combine(folder, "layout.json");
if (!File.Exists(lj))
{
return null;
}
try
{
using var stream = File.OpenRead(lj);
// Trailing commas and comments are tolerated; any read or parse exception becomes `problem`
// instead.
using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
if (!doc.RootElement.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
{
problem = "its layout.json has no list of files";
return null;
}
var paths = new List<string>();
foreach (var f in content.EnumerateArray())
{
if (f.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String)
{
string? s = p.GetString();
if (s is { Length: > 0 })
{
// Backslashes become '/' so Own's prefixes match and paths compare alike across add-ons.
paths.Add(s.Replace('\\', '/'));
}
}
}
return paths;
}
catch (Exception ex)
{
problem = "its layout.json will not read (" + ex.GetType().Name + ")";
return null;
}
}

/// The add-ons that share files between them, most shared first. `addons` is one entry per
/// add-on: its name, title, and the paths it says it has (compared without regard to case).
public static List<Clash> Clashes(IEnumerable<(string Name, string Title, List<string> Paths)> addons)
{
// Each path remembers only the first add-on that listed it. A path shared by add-ons 0, 1 and 2
// yields pairs (0,1) and (0,2), never (1,2).
var owner = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
var list = addons.ToList();
var pair = new Dictionary<(int, int), List<string>>();
for (int i = 0; i < list.Count; i++)
{
foreach (var path in list[i].Paths)
{
if (Own(path))
{
continue;
}
if (owner.TryGetValue(path, out int first))
{
// An add-on listing the same path twice does not clash with itself.
if (first != i)
{
// Lower index first, so (i, j) and (j, i) fill one entry.
var key = (Math.Min(i, first), Math.Max(i, first));
if (!pair.TryGetValue(key, out var ex))
{
pair[key] = ex = new List<string>();
}
ex.Add(path);
}
}
else
{
owner[path] = i;
}
}
}
// Files counts every shared path. Examples keeps only the first four in listing order.
return pair.Select(kv => new Clash(list[kv.Key.Item1].Name, list[kv.Key.Item1].Title, list[kv.Key.Item2].Name, list[kv.Key.Item2].Title, kv.Value.Count, kv.Value.Take(4).ToList()))
.OrderByDescending(c => c.Files).ToList();
}

/// One installed add-on's own problem, or none.
public static Broken? Check(string folder, string name, string title, List<string>? paths, string? layoutProblem)
{
	// Only one problem is reported per add-on, checked in this order: manifest, unreadable layout,
	// absent files.
	if (!File.Exists(Path.Combine(folder, "manifest.json")))
	{
		try
		{
			// It counts as "deep" only when exactly one subfolder holds a manifest.json. With
			// none, several, or a listing failure, it falls through to the plain "manifest"
			// problem.
			var one = Directory.GetDirectories(folder).Where(d => File.Exists(Path.Combine(d, "manifest.json"))).ToList();
			if (one.Count == 1)
			{
				return new Broken(name, title, "deep", "It is one folder too deep: the add-on is the folder " + Path.GetFileName(one[0]) + " inside it. Move that folder up into Community (or your library) in place of this one.");
			}
		}
		catch (Exception ex)
		{
			Trace.TraceWarning($"hangar: an add-on's folders could not be listed: {folder}: {ex.GetType().Name}: {ex.Message}");
		}
		return new Broken(name, title, "manifest", "It has no manifest.json, so the sim may not load it.");
	}
	if (layoutProblem != null)
	{
		return new Broken(name, title, "layout", "The sim may not load it: " + layoutProblem + ".");
	}
	// No layout.json means there is nothing to check files against.
	if (paths == null)
	{
		return null;
	}
	int missing = 0;
	string? first = null;
	foreach (var p in paths)
	{
		// ContentInfo entries are not checked for presence. Other Own files such as thumbnails
		// still are.
		if (Own(p) && p.StartsWith("ContentInfo", StringComparison.OrdinalIgnoreCase))
		{
			continue;
		}
		// Layout paths use '/', so they are turned back into the platform separator before the
		// lookup.
		if (!File.Exists(Path.Combine(folder, p.Replace('/', Path.DirectorySeparatorChar))))
		{
			missing++;
			first ??= p;
		}
	}
	if (missing > 0)
	{
		return new Broken(name, title, "layout", $"Its layout.json lists {missing:N0} file{(missing == 1 ? "" : "s")} that {(missing == 1 ? "is" : "are")} not there, like {first}. A download that did not finish, or files removed by hand, does this; installing it again usually fixes it.");
	}
	return null;
}

/// GSX's own folder (%APPDATA%\Virtuali\GSX\MSFS), or null if it is not there.
public static string? GsxFolder()
{
string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Virtuali", "GSX", "MSFS");
return Directory.Exists(p) ? p : null;
}

/// The *.ini files in GSX's folder, grouped by the airport code at the start of each name:
/// the leading run before the first '-', '_', ' ' or '.'.
public static Dictionary<string, List<string>> GsxProfiles(string folder)
{
var r = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
try
{
foreach (string ini in Directory.EnumerateFiles(folder, "*.ini", SearchOption.TopDirectoryOnly))
{
string stem = Path.GetFileNameWithoutExtension(ini);
// Requiring cut > 0 means a name starting with a separator keeps its whole stem. For example, "_x"
// stays "_X" and is then rejected by the length check.
int cut = stem.IndexOfAny(['-', '_', ' ', '.']);
// Upper-casing groups "uuee-1.ini" and "UUEE.ini" under one key.
string profile = (cut > 0 ? stem[..cut] : stem).ToUpperInvariant();
// An ICAO is 3-4 letters or digits ("UUEE", "1AK1"); anything else is not taken as a
// profile ("led-01-no-ground-servi.ini", "vao_loc.ini").
if (profile.Length is >= 3 and <= 4 && profile.All(char.IsAsciiLetterOrDigit))
{
if (!r.TryGetValue(profile, out var l))
{
r[profile] = l = new List<string>();
}
l.Add(Path.GetFileName(ini));
}
}
}
catch (Exception ex)
{
// GSX's folder as a whole could not be listed (gone, protected, unreadable).
Trace.TraceWarning($"hangar: GSX's profiles could not be listed: {folder}: {ex.GetType().Name}: {ex.Message}");
}
// If listing fails partway, the profiles gathered so far are returned; this may be empty.
return r;
}
}
