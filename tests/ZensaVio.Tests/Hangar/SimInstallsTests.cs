/*
 * Tests SimInstalls.Find, which reads UserCfg.opt files under a roaming and a local app-data
 * folder. Find keeps only installs whose packages folder has a Community folder, and keeps only
 * the newest install of each edition. The test also builds launch URIs and arguments for a Steam
 * install and a store install.
 */
using ZensaVio.Hangar;

namespace ZensaVio.Tests.Hangar;

public class SimInstallsTests
{
    [Fact]
    public void Installs_are_found_from_UserCfg_opt_and_the_newest_one_of_an_edition_wins()
    {
        using var w = new HangarWorld();
        var appData = Path.Combine(w.Root, "Roaming");
        var local = Path.Combine(w.Root, "Local");
        // On Windows these are folders; here the backslash paths are one file name each.
        void UserCfg(string root, string rel, string packages, DateTime written)
        {
            var file = Path.Combine(root, rel);
            // Find reads the packages folder from the quoted InstalledPackagesPath line.
            HangarWorld.Write(file, $"Version 1\nInstalledPackagesPath \"{packages}\"\n");
            File.SetLastWriteTimeUtc(file, written);
        }
        var store = Path.Combine(w.Root, "store-packages");
        Directory.CreateDirectory(Path.Combine(store, "Community"));
        // This store install is the same edition as the one on the next line but has an older
        // write time, so the next one wins.
        UserCfg(local, "Packages\\Microsoft.Limitless_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt", store, new DateTime(2025, 1, 1));
        UserCfg(appData, "Microsoft Flight Simulator 2024\\UserCfg.opt", w.Packages, new DateTime(2025, 6, 1));
        // A 2020 install whose packages folder has no Community folder is not one.
        UserCfg(appData, "Microsoft Flight Simulator\\UserCfg.opt", Path.Combine(w.Root, "nothing"), new DateTime(2025, 6, 1));

        // One install is left: the store install lost on write time, and the other edition has no
        // Community folder.
        var sim = Assert.Single(SimInstalls.Find(appData, local));

        Assert.Equal(("msfs2024", "Steam", w.Community), (sim.Id, sim.Source, sim.Community));
        Assert.Equal("steam://rungameid/2537590", SimInstalls.LaunchUri(sim));
        Assert.Equal("steam://run/2537590//-FastLaunch%20-dx12/", SimInstalls.LaunchUri(sim, " -FastLaunch  \"-dx12\"; "));
        // For Steam the arguments go in the URI, so LaunchArgs is null. For the store install they
        // are returned separately.
        Assert.Null(SimInstalls.LaunchArgs(sim, "-FastLaunch"));
        var storeSim = sim with { Source = "Microsoft Store" };
        Assert.Equal("shell:AppsFolder\\Microsoft.Limitless_8wekyb3d8bbwe!App", SimInstalls.LaunchUri(storeSim, "-FastLaunch"));
        Assert.Equal("-FastLaunch", SimInstalls.LaunchArgs(storeSim, "-FastLaunch"));
    }
}
