using Vosk;
using VoiceLink;
using VoiceLink.Config;
using VoiceLink.Ptt;
using VoiceLink.Speech;
using ZensaVio.App.Config;
using ZensaVio.App.Modules;
using ZensaVio.Tests.VoiceLink;

namespace ZensaVio.Tests.App.Routines;

/// <summary>What VoiceModule, SpeechModule and CardsKey do with the voice engine, zensavio.json and
/// the keys (their window-bound modules can't be built here), each in a settings folder of its own.</summary>
[Collection("VoiceLink folder")]
public class VoiceAndKeyTests : VoiceFolder
{
    const int Ctrl = 0xA2, F8 = 0x77, F9 = 0x78;

    [Fact]
    public void A_voice_profile_saved_is_used_and_a_command_on_it_is_tested_through_the_sim()
    {
        // voice.saveProfile: the profile and its own phrase list, kept beside the others.
        var profiles = ProfileSet.Load();
        var id = profiles.NewId("Test Sim");
        var profile = new Profile { Id = id, Name = "Test Sim", Processes = ["TestSim"], File = "commands-" + id + ".json", Via = "sim" };
        profiles.Profiles.Add(profile);
        new CommandSet
        {
            Format = "voicelink-commands-1", KeyConvention = "sim-side",
            Commands =
            [
                new Command { Id = "user.example", Phrases = ["hello"], Action = new ActionSpec { Type = "keys", Keys = "f24" } },
                new Command { Id = "brake", Phrases = ["parking brake"], SimEvent = "PARKING_BRAKES", Action = new ActionSpec { Keys = "" } },
            ],
        }.Save(profiles.PathOf(profile));
        profiles.Save();

        using var engine = new Engine();
        var sent = new List<string?>();
        var tests = new List<(string Id, string State)>();
        engine.SendToSim = c => { sent.Add(c.SimEvent); return null; };
        engine.TestProgress += (cmd, state, _) => tests.Add((cmd, state));
        // No microphone chosen: the engine takes the profiles and waits, unarmed.
        engine.Start(new Settings { ModifierSwap = "off" }, ProfileSet.Load(), new CommandSet(), "");
        Assert.False(engine.Armed);

        // voice.useProfile, then voice.testCommand.
        Assert.True(engine.UseProfile(id));
        Assert.Equal(["hello", "parking brake"], engine.Record.Commands.SelectMany(c => c.Phrases));
        Assert.Equal(id, ProfileSet.Load().Active);
        engine.TestCommand("brake");
        Assert.Equal(["PARKING_BRAKES"], sent);
        Assert.Equal([("brake", "sent")], tests);
        engine.Practice = true;
        engine.TestCommand("brake");
        Assert.Equal(("brake", "practice"), tests[^1]);
        Assert.Single(sent);
    }

    [Fact]
    public void The_shipped_list_fills_the_built_in_profiles_at_the_first_start_and_again_at_a_reset()
    {
        // The first start (MigrateAndLoadRecord): the shipped list goes to each profile with no list yet.
        var profiles = ProfileSet.Load();
        var seed = CommandSet.Load(VoiceModule.SeedPath);
        var shipped = seed.Commands.SelectMany(c => c.Phrases).ToList();
        Assert.Equal(["Flight Simulator 2020", "Flight Simulator 2024"], SeedSplitter.Split(seed, profiles));
        var path = profiles.PathOf(profiles.Current!);
        var list = UserLists.Load(path, (_, _) => { });
        Assert.Equal(shipped, list.Commands.SelectMany(c => c.Phrases));
        Assert.True(list.Remove("sim.gear_up"));
        list.Save(path);
        // A later start leaves the pilot's list alone; voice.resetRecord (ResetRecord) gives the shipped one back.
        Assert.Empty(SeedSplitter.Split(seed, profiles));
        Backups.Take("before-reset-" + profiles.Active, null, null);
        File.Delete(path);
        SeedSplitter.Split(seed, profiles);
        Assert.Equal(shipped, UserLists.Load(path, (_, _) => { }).Commands.SelectMany(c => c.Phrases));
    }

    [Fact]
    public void The_engine_on_the_placeholder_model_sends_the_shipped_command_it_hears()
    {
        // The model StartEngine finds beside the binaries; no microphone here, so the engine takes the
        // list and the model, and a recogniser on that model is fed directly.
        var model = Assert.Single(Directory.GetDirectories(Path.Combine(AppContext.BaseDirectory, "models"), "vosk-model-*"));
        using var engine = new Engine();
        var sent = new List<string?>();
        engine.SendToSim = c => { sent.Add(c.SimEvent); return null; };
        engine.Start(new Settings { ModifierSwap = "off" }, ProfileSet.Load(), CommandSet.Load(VoiceModule.SeedPath), model);
        using var rec = new VoskEngine(engine.ModelPath, deviceNumber: -1) { TailMs = 0 };
        rec.Result += engine.OnHeard;
        rec.LoadGrammar(engine.Record);
        VoskRecognizer.Hear("landing gear up");
        rec.Start();
        rec.Feed(new byte[3200], 3200);
        rec.StopAndFlush();
        Assert.Equal(["GEAR_UP"], sent);
    }

    [Fact]
    public void The_speech_settings_set_are_kept_in_zensavio_json()
    {
        var app = AppSettings.Load();
        app.SpeechOn = false;
        app.SpeechVolume = 40;
        app.SpeechRate = -3;
        app.SpeechVoice = "Microsoft Zira";
        app.SpeechDevice = "{0.0.0.00000000}.{headset}";
        app.SpeechDeviceName = "Headset";
        app.SpeakRoutines = false;
        app.SpeakPause = false;
        app.SpeechKeepOpen = true;
        app.SpeechMuteKey = new PttKey { Vk = F8, Mods = ["ctrl"], Display = "ctrl+f8" };
        app.Save();

        var back = AppSettings.Load();
        Assert.Null(AppSettings.LoadNote);
        Assert.Equal((false, 40, -3, "Microsoft Zira"), (back.SpeechOn, back.SpeechVolume, back.SpeechRate, back.SpeechVoice));
        Assert.Equal(("{0.0.0.00000000}.{headset}", "Headset"), (back.SpeechDevice, back.SpeechDeviceName));
        Assert.Equal((true, true, false, false, true), (back.SpeakAnswers, back.SpeakWingLink, back.SpeakRoutines, back.SpeakPause, back.SpeechKeepOpen));
        Assert.Equal("ctrl+f8", back.SpeechMuteKey.Spec);
        Assert.True(back.SpeechMuteKey.Accepts(["ctrl"]));
    }

    [Fact]
    public void A_chord_captured_for_the_cards_key_is_kept_and_a_clash_with_push_to_talk_is_found()
    {
        // cards.captureKey: the hook feeds what is pressed, push-to-talk's rules learn it.
        var learn = new PttCapture();
        Assert.Equal(PttCapture.Step.FirstKey, learn.Feed(new KeyEvent(Ctrl, true, false), []));
        Assert.Equal(PttCapture.Step.Done, learn.Feed(new KeyEvent(F9, true, false), ["ctrl"]));
        var key = learn.Result!;
        Assert.Null(PttKey.SingleKeyWarning(key, "the other pilots' landing cards key"));
        var app = AppSettings.Load();
        app.LandingOthersKey = key;
        app.Save();
        var cards = AppSettings.Load().LandingOthersKey;
        Assert.Equal(("ctrl+f9", "ctrl+f9"), (cards.Spec, cards.Display));

        // What app.state lists as clashes.
        var ptt = new PttKey { Vk = F9, Display = "F9" };
        Assert.Equal(["Push-to-talk and the other pilots' landing cards key are both F9"], KeyClash.Find([
            ("Push-to-talk", ptt), ("the overlay key", new PttKey { Vk = F8, Mods = ["ctrl"] }),
            ("the other pilots' landing cards key", cards), ("the voice mute key", new PttKey())]));
    }

    [Fact]
    public void Keys_clash_on_the_same_key_with_the_same_modifiers_or_where_one_takes_any()
    {
        PttKey K(int vk, params string[] mods) => new() { Vk = vk, Mods = [.. mods] };
        Assert.Empty(KeyClash.Find([("a", K(F8, "ctrl")), ("b", K(F8, "shift")), ("c", K(F9, "ctrl")), ("d", null), ("e", new PttKey())]));
        // The case and order of the modifiers don't count; one named twice does.
        Assert.Single(KeyClash.Find([("a", K(F8, "Ctrl", "shift")), ("b", K(F8, "shift", "ctrl"))]));
        Assert.Empty(KeyClash.Find([("a", K(F8, "ctrl", "ctrl")), ("b", K(F8, "ctrl"))]));
        // A key with no modifiers answers with any held; each pair is told once.
        Assert.Equal(2, KeyClash.Find([("a", K(F8)), ("b", K(F8, "ctrl")), ("c", K(F8, "alt"))]).Count);
        Assert.Equal(3, KeyClash.Find([("a", K(F8)), ("b", K(F8, "ctrl")), ("c", K(F8, "ctrl"))]).Count);
        Assert.Equal(["a and b are both the same key"], KeyClash.Find([("a", K(F8)), ("b", K(F8))]));
    }
}
