using System.Text.Json;
using ZensaVio.Health;

namespace ZensaVio.Tests.Health;

/// <summary>The sim's settings file read and compared, and the hunt for the add-on behind a crash.</summary>
public class SettingsAndHuntTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-settings-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    const string UserCfg = "Version 1\r\n{Graphics\r\n\t{Texture\r\n\t\tQuality 2\r\n\t\tMaxAnisotropy 16\r\n\t}\r\n\tPreset Custom\r\n}\r\n"
        + "{Video\r\n\tPosX 100\r\n\tDLSSMode 3\r\n\tResolutionVR 1 2\r\n\tResolution 2560 1440\r\n\tFrameLimiter 60\r\n}\r\n"
        + "{Sound\r\n\tVolume 80\r\n}\r\n";

    [Fact]
    public void The_sims_settings_are_read_from_its_file_and_compared()
    {
        var file = Path.Combine(_dir, "UserCfg.opt");
        File.WriteAllText(file, UserCfg);
        var before = SimSettings.ReadFile(file);
        Assert.Equal(new Dictionary<string, string>
        {
            ["Graphics.Texture.Quality"] = "2", ["Graphics.Texture.MaxAnisotropy"] = "16", ["Graphics.Preset"] = "Custom",
            ["Video.DLSSMode"] = "3", ["Video.Resolution"] = "2560 1440", ["Video.FrameLimiter"] = "60",
        }, before);

        var after = SimSettings.Read(UserCfg.Replace("Quality 2", "Quality 3").Replace("FrameLimiter 60", "FrameLimiter 30").Replace("PosX 100", "PosX 5"));
        Assert.Equal([("Video.FrameLimiter", "Frame rate limit", "60", "30"), ("Graphics.Texture.Quality", "Texture resolution", "2", "3")],
            SimSettings.Diff(before, after));
        var print = SimSettings.Print(before);
        Assert.Matches("^[0-9A-F]{12}$", print);
        Assert.Equal(print, SimSettings.Print(before.Reverse().ToDictionary()));
        Assert.NotEqual(print, SimSettings.Print(after));
        Assert.Equal("Water Foo", SimSettings.Name("Graphics.Water.Foo"));
        // A file cut short by a crash still says what it can; a missing one says nothing.
        Assert.Equal("2", SimSettings.Read("{Graphics\n{Texture\nQuality 2")["Graphics.Texture.Quality"]);
        Assert.Empty(SimSettings.ReadFile(Path.Combine(_dir, "none.opt")));
    }

    static CrashHunt Hunt()
    {
        var on = new[] { "a", "b", "c", "d", "e" };
        var needs = new Dictionary<string, string[]> { ["b"] = ["A"], ["e"] = ["d", "not-on"] };
        var units = CrashHunt.Units(on, n => needs.GetValueOrDefault(n, []));
        Assert.Equal([["a", "b"], ["c"], ["d", "e"]], units);
        return CrashHunt.Begin([.. on, "kept"], units, ["kept"], new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc));
    }

    [Fact]
    public void The_add_on_crash_hunt_halves_the_suspects_until_one_is_left_and_replays()
    {
        var h = Hunt();
        Assert.Equal(["kept"], h.OnNow());
        Assert.Equal(3, h.LaunchesLeft());
        Assert.Equal(3, CrashHunt.LaunchesFor(3));
        Assert.Equal("", h.Answer(false, DateTime.UtcNow));     // all off and no crash: one of them it is
        Assert.Equal(["d", "e"], h.OffNow());
        Assert.Equal("", h.Answer(true, DateTime.UtcNow));      // crashed with a, b and c on
        Assert.Equal(["c"], h.OffNow());
        Assert.Equal("found", h.Answer(false, DateTime.UtcNow));
        Assert.Equal(["c"], h.Found);
        Assert.Equal(0, h.LaunchesLeft());

        // Saved as JSON and replayed from its start with the first two answers.
        var saved = JsonSerializer.Deserialize<CrashHunt>(JsonSerializer.Serialize(h))!;
        var replay = CrashHunt.Replay(saved, 2);
        Assert.Equal(["c"], replay.OffNow());
        Assert.Equal(h.Rounds.Take(2).Select(r => r.At), replay.Rounds.Select(r => r.At));
        Assert.Equal("", replay.Result);
    }

    [Fact]
    public void A_crash_with_every_suspect_off_clears_them_all()
    {
        var h = Hunt();
        Assert.Equal("notThese", h.Answer(true, DateTime.UtcNow));
        Assert.Equal("notThese", h.Answer(false, DateTime.UtcNow));
        Assert.Single(h.Rounds);
    }
}
