using System.Text;
using NAudio.Wave;
using ZensaVio.App.Modules;

namespace ZensaVio.Tests.App.Modules;

/// <summary>
/// Audio-visual's jobs through what its handlers call (the module's constructor sets a thread apartment, which only
/// Windows has): a sound saved, played and exported, a ReShade preset read and a value changed, a screen look's ramp.
/// </summary>
public sealed class AvModuleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zv-app-av-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static SoundDef Bass(string name) => new() { Id = "bass1", Name = name, Simple = [0, 6, 0, 0, 0, 0, 0, 0, 0, 0] };

    [Fact]
    public void A_sound_saved_is_kept_in_audiovisual_json_and_plays_for_its_aircraft()
    {
        // A first file: each kind of aircraft gets a sound of its own.
        var s = AvModule.Read("{}");
        Assert.Equal(AvModule.Groups.Length - 1, s.Sounds.Count);
        Assert.Equal("", s.KindSound["other"]);

        // soundSave, as the page sends it: out-of-range sliders and a name another sound has.
        var edited = AvSounds.Clean(new SoundDef { Id = s.Sounds[0].Id, Name = s.Sounds[1].Name.ToUpperInvariant(), Simple = [30, -30, double.NaN, 1.26], Volume = 99 });
        edited.Name = AvSounds.UniqueName(edited.Name, s.Sounds.Where(x => x.Id != edited.Id).Select(x => x.Name));
        s.Sounds[0] = edited;
        s.Own.Add(new AvModule.AircraftSound { Key = "pkg:fenix-a320", Title = "Fenix A320", Kind = "airliner", Sound = s.Sounds[2].Id });

        var back = AvModule.Read(AvModule.Write(s));
        var kept = back.Sounds[0];
        Assert.Equal(s.Sounds[1].Name.ToUpperInvariant() + " (2)", kept.Name);
        Assert.Equal([12, -12, 0, 1.5, 0, 0, 0, 0, 0, 0], kept.Simple);
        Assert.Equal(12, kept.Volume);

        // Which sound plays: the one being shaped, then the aircraft's own, its package's, its kind's, then "other".
        var airliner = back.KindSound["airliner"];
        Assert.Equal((kept.Id, "shaping"), AvModule.Pick(back, kept.Id, "key", "jumbo", false));
        Assert.Equal((s.Sounds[2].Id, "own"), AvModule.Pick(back, null, "title:Fenix A320", "jumbo", false, "pkg:fenix-a320"));
        Assert.Equal((airliner, "kind"), AvModule.Pick(back, null, "title:Other", "jumbo", false));
        Assert.Equal(("", "kind"), AvModule.Pick(back, null, "", "zeppelin", false));
        back.KindSound["glider"] = "";
        Assert.Equal(("", "other"), AvModule.Pick(back, null, "", "glider", false));
        Assert.Equal(("", "none"), AvModule.Pick(back, null, "", "", false));
        back.Outside = true;
        back.OutsideSound = kept.Id;
        Assert.Equal((kept.Id, "outside"), AvModule.Pick(back, null, "title:Other", "jumbo", true));
        back.SoundFollow = false;
        Assert.Equal(("", "fixed"), AvModule.Pick(back, null, "title:Other", "jumbo", true));
    }

    /// <summary>A stereo tone at 48 kHz.</summary>
    sealed class Tone(double hz, float level) : ISampleProvider
    {
        int _n;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public int Read(float[] buffer, int offset, int count)
        {
            for (int i = 0; i + 1 < count; i += 2, _n++)
                buffer[offset + i] = buffer[offset + i + 1] = level * (float)Math.Sin(2 * Math.PI * hz * _n / 48000);
            return count;
        }
    }

    static double PeakOut(SoundDef sound, double hz)
    {
        var chain = new SoundChain(new Tone(hz, 0.25f));
        chain.Set(AvSounds.WithMine(sound, sound.Loud, sound.Stereo, "headphones"));
        var buf = new float[48000];
        chain.Read(buf, 0, buf.Length);   // settles
        chain.Read(buf, 0, buf.Length);
        return buf.Max(Math.Abs);
    }

    [Fact]
    public void The_sound_is_played_with_its_shape_and_held_under_the_ceiling()
    {
        var bass = AvSounds.Clean(Bass("Bass"));
        // The chain turns itself down by its largest lift, so the lifted band comes out at the level it went in
        // and the rest about 6 dB under it.
        Assert.Equal(6, SoundChain.MaxLift(AvSounds.Playing(bass)), 0);
        Assert.Equal(0.25, PeakOut(bass, 63), 1);
        Assert.Equal(0.25 / 2, PeakOut(bass, 1000), 1);
        // Loud: the ceiling holds the output at -1 dB whatever the volume asks for.
        var loud = AvSounds.Clean(new SoundDef { Name = "Loud", Volume = 12 });
        Assert.InRange(PeakOut(loud, 1000), 0.88, Math.Pow(10, -1 / 20.0) + 1e-6);
    }

    [Fact]
    public void Sounds_go_out_as_a_small_text_file_and_come_back_clean()
    {
        var bass = AvSounds.Clean(Bass("Big bass"));
        bass.Loud.Even = true;
        var air = AvSounds.Clean(new SoundDef { Id = "air1", Name = "Air", Detailed = true, Bands = [new() { Type = "highcut", Freq = 9000, Gain = 5 }, new() { Freq = 200, Gain = 3, On = false }] });
        var text = AvSounds.Export([bass, air], new Dictionary<string, string> { ["airliner"] = "Big bass" }, " Ann ", "1.2");

        var shared = AvSounds.ReadShared(Encoding.UTF8.GetBytes(text));
        Assert.Equal(("Ann", ""), (shared.From, shared.Refusal));
        Assert.Equal(["Big bass", "Air"], shared.Sounds!.Select(x => x.Name));
        Assert.Equal(bass.Simple, shared.Sounds![0].Simple);
        // The shape goes, a band switched off staying off; the sender's own loudness does not, and a cut keeps no gain.
        Assert.False(shared.Sounds[0].Loud.Even);
        Assert.Equal(("highcut", 9000d, 0d), (shared.Sounds[1].Bands[0].Type, shared.Sounds[1].Bands[0].Freq, shared.Sounds[1].Bands[0].Gain));
        Assert.False(shared.Sounds[1].Bands[1].On);
        Assert.Equal("Big bass", shared.Kinds["airliner"]);
        Assert.NotEqual(bass.Id, shared.Sounds[0].Id);

        // What isn't a sound file is refused with why.
        string Why(byte[] bytes) { var r = AvSounds.ReadShared(bytes); Assert.Null(r.Sounds); return r.Refusal; }
        Assert.StartsWith("That file is too big", Why(new byte[AvSounds.MaxShareBytes + 1]));
        Assert.StartsWith("That's a program or a zip", Why([0x50, 0x4B, 3, 4]));
        Assert.StartsWith("That file isn't plain text", Why([0x7B, 0xC3, 0x28]));
        Assert.StartsWith("That file has bytes in it", Why(Encoding.UTF8.GetBytes("{\u0001}")));
        Assert.Equal("That isn't a ZENSAVIO sound file.", Why(Encoding.UTF8.GetBytes("""{"sounds":[]}""")));
        Assert.Equal("That sound file has no sounds in it.", Why(Encoding.UTF8.GetBytes("""{"zensavioSound":1,"sounds":[1,"x"]}""")));
        // A kind that names a sound the file didn't send is left out.
        var lone = AvSounds.ReadShared(Encoding.UTF8.GetBytes("""{"zensavioSound":1,"sounds":[{"name":"A"}],"kinds":{"airliner":"B","nope":"A"}}"""));
        Assert.Empty(lone.Kinds);
    }

    [Fact]
    public void A_hand_edited_audiovisual_json_is_brought_to_the_shape_the_module_counts_on()
    {
        var s = AvModule.Read("""
            {"listen":"car","sounds":[{"name":"Mine","simple":[1]},{"id":"b","name":""}],
             "kindSound":{"airliner":"gone","zeppelin":"b"},"own":[{"key":"k","sound":"gone"},{"key":"k2","sound":"b"}],
             "fixedSound":"gone","looks":[],
             "changes":[{"when":"noon","offset":37,"time":"25:99","to":"x","fade":500}]}
            """);

        Assert.Equal("headphones", s.Listen);
        Assert.NotEqual("", s.Sounds[0].Id);
        Assert.Equal("My sound", s.Sounds[1].Name);
        Assert.Equal(10, s.Sounds[0].Simple.Length);
        Assert.Equal("", s.KindSound["airliner"]);
        Assert.False(s.KindSound.ContainsKey("zeppelin"));
        Assert.Equal(AvModule.Groups.Select(g => g.Key).Order(), s.KindSound.Keys.Order());
        Assert.Equal(["k2"], s.Own.Select(o => o.Key));
        Assert.Equal("", s.FixedSound);
        // No looks: the starting four; a change keeps to five-minute steps, a time that reads and a fade of two minutes.
        Assert.Equal(["Day", "Evening", "Night", "Bright room"], s.Looks.Select(l => l.Name));
        var c = Assert.Single(s.Changes);
        Assert.Equal(("time", 35, "21:30", "x", 120), (c.When, c.Offset, c.Time, c.To, c.Fade));
        // Without changes the routine starts with the day, evening and night looks.
        var fresh = AvModule.Read("{}");
        Assert.Equal(["sunrise", "sunset", "time"], fresh.Changes.Select(x => x.When));
        Assert.Equal("look:" + fresh.Looks[2].Id, fresh.Changes[2].To);
    }

    const string Fx = """
        // Vibrance, as ReShade's effects declare their settings.
        uniform float Vibrance < ui_type = "slider"; ui_min = -1.0; ui_max = 1.0; ui_label = "Vibrance"; ui_tooltip = "Intensifies \"dull\" colours."; > = 0.15;
        uniform float3 Coefficients < ui_label = "Balance"; > = float3(1.0, 1.0, 1.0);
        uniform int Mode < ui_type = "combo"; ui_items = "Perceptual\0Even\0"; > = 0;
        uniform bool Hidden < hidden = true; > = true;
        uniform float Timer < source = "timer"; >;
        /* uniform float Old = 1.0; */
        technique Vibrance < ui_label = "Vibrance (colour)"; > { pass { } }
        technique Debug < hidden = true; > { pass { } }
        """;

    [Fact]
    public void A_ReShade_preset_is_read_with_its_effects_and_a_value_changed_leaves_the_rest_of_the_file_alone()
    {
        var shaders = Path.Combine(_dir, "reshade-shaders", "Shaders", "Colour");
        Directory.CreateDirectory(shaders);
        File.WriteAllText(Path.Combine(shaders, "Vibrance.fx"), Fx);
        File.WriteAllText(Path.Combine(_dir, "ReShade.ini"), "[GENERAL]\r\nEffectSearchPaths=./reshade-shaders/Shaders/**\r\nPresetPath=Bright.ini\r\n"
            + "PresetShortcutKeys=35,1,0,0,124,1,1,1\r\nPresetShortcutPaths=Other.ini,Bright.ini\r\n");
        var preset = Path.Combine(_dir, "Bright.ini");
        File.WriteAllBytes(preset, [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(
            "Techniques=Vibrance@Vibrance.fx\r\nTechniqueSorting=Vibrance@Vibrance.fx,Sharpen@Sharpen.fx\r\n\r\n[Vibrance.fx]\r\n; mine\r\nVibrance = 0.300000\r\nMode=1\r\n")]);
        File.WriteAllText(Path.Combine(_dir, "Other.ini"), "Techniques=\r\n");
        File.WriteAllText(Path.Combine(_dir, "desktop.ini"), "[.ShellClassInfo]\r\n");

        var setup = ReShadeFiles.Read(ReShadeFiles.IniIn(_dir)!);
        Assert.Equal(preset, setup.CurrentPreset);
        Assert.Equal(["Bright.ini", "Other.ini"], setup.Presets.Select(Path.GetFileName));
        Assert.Equal(ReShadeFiles.KeyShown(0), ReShadeFiles.KeyShown(ReShadeFiles.SlotsIn(setup)[preset]));
        var fxFile = Assert.Single(ReShadeFiles.EffectFiles(setup.Folder, setup.SearchPaths));
        var fx = ReShadeFiles.ParseFx(fxFile, File.ReadAllText(fxFile));
        Assert.Equal(["Vibrance"], fx.Techniques.Select(t => t.Name));
        Assert.Equal("Vibrance (colour)", fx.Techniques[0].Label);
        Assert.Equal(["Vibrance", "Coefficients", "Mode"], fx.Settings.Select(x => x.Name));
        var vib = fx.Settings[0];
        Assert.Equal(("float", 1, "slider", -1d, 1d, "Intensifies \"dull\" colours."), (vib.Type, vib.Size, vib.UiType, vib.Min, vib.Max, vib.Tooltip));
        Assert.Equal([1d, 1, 1], fx.Settings[1].Default);
        Assert.Equal(["Perceptual", "Even"], fx.Settings[2].Items);

        // The page shows the preset's own value; presetValue writes 0.5 and presetOn adds a technique in the
        // preset's own order.
        var ini = ReShadeFiles.Ini.Load(preset);
        Assert.Equal([0.3], ReShadeFiles.ParseValues(ini.Get("Vibrance.fx", "vibrance")!, vib.Type, vib.Size));
        ReShadeFiles.SetValue(ini, "Vibrance.fx", "Vibrance", [0.5], "float");
        ReShadeFiles.SetValue(ini, "Sharpen.fx", "Strength", [2.4], "int");
        ReShadeFiles.SetOn(ini, "Sharpen", "Sharpen.fx", true);
        ini.Save(preset);

        var bytes = File.ReadAllBytes(preset);
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        Assert.Equal("Techniques=Vibrance@Vibrance.fx,Sharpen@Sharpen.fx\r\nTechniqueSorting=Vibrance@Vibrance.fx,Sharpen@Sharpen.fx\r\n\r\n"
            + "[Vibrance.fx]\r\n; mine\r\nVibrance=0.500000\r\nMode=1\r\n\r\n[Sharpen.fx]\r\nStrength=2\r\n", Encoding.UTF8.GetString(bytes[3..]));
        Assert.False(File.Exists(preset + ".zensavio-new"));
        Assert.Equal(2, ReShadeFiles.On(ReShadeFiles.Ini.Load(preset)).Count);
    }

    [Fact]
    public void A_screen_looks_ramp_warms_and_dims_within_its_limits()
    {
        var plain = ScreenLooks.Ramp(new ScreenSet(), out var limited);
        Assert.Equal(ScreenLooks.Plain(), plain);
        Assert.False(limited);

        // The starting Night look: softened and dimmed to 70 %, and warm: green under red, and blue as far under
        // the straight ramp as a channel may go.
        var night = AvModule.StartingLooks().Single(l => l.Name == "Night").Screens["*"];
        var ramp = ScreenLooks.Ramp(night, out limited);
        var (r, g, b) = (ramp[255], ramp[256 + 255], ramp[512 + 255]);
        Assert.Equal(Math.Round((0.5 + 0.5 * (1 - 5 / 40.0)) * 0.7 * 255 * 257), r);
        Assert.True(r > g && g > b);
        Assert.Equal((255 - ScreenLooks.Limit) * 257, b);
        Assert.True(limited);

        // Saved from the page: held to what a screen can take.
        var clean = ScreenSet.Clean(new ScreenSet { Warmth = 1000, Brightness = double.NaN, Contrast = 90, Shadows = -3.4, OwnBrightness = 140, OwnContrast = -5 });
        Assert.Equal((3400d, 100d, 20d, -3d, 100, -1), (clean.Warmth, clean.Brightness, clean.Contrast, clean.Shadows, clean.OwnBrightness, clean.OwnContrast));
        Assert.Equal(6500, ScreenSet.Clean(new ScreenSet { Warmth = 6460 }).Warmth);
        // The warmest, darkest and steepest look strays from the straight ramp no more than the limit allows.
        var hard = ScreenLooks.Ramp(new ScreenSet { Warmth = 3400, Brightness = 50, Contrast = 20, Shadows = 20 }, out limited);
        Assert.True(limited);
        for (var v = 0; v < 256; v++)
            for (var ch = 0; ch < 3; ch++)
                Assert.InRange(hard[ch * 256 + v] / 257.0, v - ScreenLooks.Limit - 0.01, v + ScreenLooks.Limit + 0.01);

        // A change fading between two looks is part way between them; a window slider only one side knows waits
        // for the end.
        var day = new ScreenSet { OwnBrightness = -1 };
        var dusk = new ScreenSet { Warmth = 4500, Brightness = 80, OwnBrightness = 40 };
        var half = ScreenSet.Between(day, dusk, 0.5);
        Assert.Equal((5500d, 90d, -1), (half.Warmth, half.Brightness, half.OwnBrightness));
        Assert.Equal(40, ScreenSet.Between(day, dusk, 1.5).OwnBrightness);
        Assert.Equal(4500, ScreenSet.Between(day, dusk, 7).Warmth);
    }
}
