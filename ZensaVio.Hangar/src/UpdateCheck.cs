using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZensaVio.Hangar;

/// <summary>
/// Does this add-on have something newer? Asks GitHub for the authors known to
/// publish their releases there, and otherwise says who can answer instead.
///
/// The release page is not trusted: tag_name is read as-is and only shown, and the
/// link handed back is used only when it is an https link on github.com; anything
/// else falls back to the repository's releases page.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// Creator is a fragment matched inside the package's Creator. Repo is the owner/name path used
    /// in GitHub URLs.
    /// </summary>
    public sealed record Source(string Creator, string Repo, string Name);

    /// <summary>
    /// Authors we know publish their releases on GitHub, matched by the package's
    /// Creator containing the fragment. Grow this list when you have confirmed one.
    /// </summary>
    public static readonly Source[] GitHub =
    {
        new("salty",          "saltysimulations/salty-747",   "Salty 747"),
        new("headwind",       "headwindsim/aircraft",          "Headwind A330-900"),
        new("heavy division", "Heavy-Division/B78XH",         "Heavy Division 787-10"),
    };

    /// <summary>
    /// For authors whose releases already have somewhere proper to live, the page
    /// that checks and installs them is theirs; pointing at it says so.
    /// Matched when the package's Creator contains the fragment or its Name starts
    /// with it. Grow it when you have confirmed one.
    /// </summary>
    public static readonly (string Creator, string Manager)[] Managers =
    {
        ("flybywire", "the FlyByWire Installer"),
        ("inibuilds", "iniBuilds Manager"),
        ("orbx", "Orbx Central"),
    };

    /// <summary>
    /// The first entry in array order whose fragment appears in Creator wins, ignoring case.
    /// </summary>
    public static Source? GitHubFor(Package p) =>
        GitHub.FirstOrDefault(s => p.Creator.Contains(s.Creator, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A match on either Creator or the start of Name counts; the first such entry in the array
    /// wins.
    /// </summary>
    public static string? ManagerFor(Package p) =>
        Managers.Where(m => p.Creator.Contains(m.Creator, StringComparison.OrdinalIgnoreCase)
                            || p.Name.StartsWith(m.Creator, StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Manager).FirstOrDefault();

    /// <summary>
    /// Dotted versions, natural order, forgiving of the v prefix, trailing words
    /// ("8.8.1-beta") and uneven lengths ("1.2" is "1.2.0"). Where there is nothing
    /// to go on, 0: never say "newer" without a number behind it.
    /// </summary>
    public static int Compare(string a, string b)
    {
        // Keeps only the leading run of digits and dots after any v prefix, so "v8.8.1-beta" gives
        // [8, 8, 1]. A string with no leading digits gives an empty list. A part that does not fit
        // in an int counts as 0.
        static List<int> Parts(string v) =>
            new string(v.TrimStart('v', 'V').TakeWhile(h => char.IsDigit(h) || h == '.').ToArray())
                .Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x, out var n) ? n : 0).ToList();
        var pa = Parts(a);
        var pb = Parts(b);
        for (int i = 0; i < Math.Max(pa.Count, pb.Count); i++)
        {
            // A missing part counts as 0, so "1.2" against "1.2.0" gives 0 and "1.10" against
            // "1.9" gives 1.
            var d = (i < pa.Count ? pa[i] : 0).CompareTo(i < pb.Count ? pb[i] : 0);
            if (d != 0) return d;
        }
        // Also reached when neither side has a number, so unreadable tags never count as newer.
        return 0;
    }

    /// <summary>
    /// Asks wherever this add-on can be asked: GitHub where the author is one we know
    /// posts there; otherwise the author's own manager, or the store listing, which
    /// only says where it is sold.
    /// </summary>
    public static async Task<UpdateAnswer> CheckAsync(HttpClient http, Package p, ForSaleListing? store)
    {
        var mine = p.Version.Length > 0 ? p.Version : "";

        // GitHub is asked first, so an author listed both here and under Managers is never sent to
        // the manager.
        var src = GitHubFor(p);
        if (src is not null)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"https://api.github.com/repos/{src.Repo}/releases/latest");
                // The GitHub API turns away requests that carry no User-Agent.
                req.Headers.UserAgent.ParseAdd("ZENSAVIO");
                req.Headers.Accept.ParseAdd("application/vnd.github+json");

                using var res = await http.SendAsync(req).ConfigureAwait(false);
                // Every 403 is reported as the hourly limit; other failures show the status code.
                // The link falls back to the releases page.
                if (!res.IsSuccessStatusCode)
                    return new("failed",
                        res.StatusCode == System.Net.HttpStatusCode.Forbidden
                            ? "GitHub says too many checks from this address this hour. Try again later."
                            : $"GitHub did not answer ({(int)res.StatusCode}).",
                        $"https://github.com/{src.Repo}/releases", "");

                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
                var tag = doc.RootElement.TryGetProperty("tag_name", out var t) ? t.GetString() ?? "" : "";
                var url = doc.RootElement.TryGetProperty("html_url", out var u) ? u.GetString() ?? "" : "";
                // Ordinal, so the scheme and host must be lowercase exactly as written; any other
                // link is replaced by the repository's releases page.
                if (!url.StartsWith("https://github.com/", StringComparison.Ordinal))
                    url = $"https://github.com/{src.Repo}/releases";

                if (tag.Length == 0)
                    return new("failed", "GitHub has no release for it yet.", url, "");
                // With no local version there is nothing to compare, so any release found is
                // offered as "newer".
                if (mine.Length == 0)
                    return new("newer", $"The latest on GitHub is {tag}. Your copy does not say its version.", url, tag);

                // Only a strictly higher tag is "newer"; an equal or unreadable tag reports
                // "current".
                return Compare(tag, mine) > 0
                    ? new("newer", $"{tag} is out on GitHub. You have {mine}.", url, tag)
                    : new("current", $"You have the latest: {mine} (GitHub's is {tag}).", url, tag);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                // HttpClient reports a timeout as TaskCanceledException, so a slow answer also
                // lands here.
                return new("failed", "GitHub could not be reached. Try again when you are online.",
                    $"https://github.com/{src.Repo}/releases", "");
            }
        }

        var manager = ManagerFor(p);
        if (manager is not null)
            return new("manager", $"{manager} keeps it up to date. Open that to check." +
                                  (mine.Length > 0 ? $" You have {mine}." : ""), "", "");

        // A listing whose link is not https is passed over, and the answer falls through to
        // "none".
        if (store is not null && store.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return new("store", $"{store.Store} sells it, but doesn't publish version numbers, " +
                                "so ZENSAVIO can't say whether yours is the latest." +
                                (mine.Length > 0 ? $" You have {mine}." : ""), store.Url, "");

        return new("none", "ZENSAVIO can't check this one." + (mine.Length > 0 ? $" You have {mine}." : "") +
                           " Help, Add-ons, Update check lists what it can check.", "", "");
    }
}
