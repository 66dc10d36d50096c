using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.App.Config;

public sealed class AppSettings
{
    public const string DefaultRelayUrl = "wss://flightlink.example";

    public const string LegacyRelayUrl = "ws://203.0.113.10:3300";

    private static volatile bool _held;
    [JsonPropertyName("railCollapsed")]public bool RailCollapsed{get;set;}
    [JsonPropertyName("sideRules")]public bool SideRules{get;set;}
    [JsonPropertyName("sideChecks")]public bool SideChecks{get;set;}
    [JsonPropertyName("sidePicked")]public bool SidePicked{get;set;}
    [JsonPropertyName("startMinimised")]public bool StartMinimised{get;set;}
    [JsonPropertyName("trayNoticeShown")]public bool TrayNoticeShown{get;set;}
    [JsonPropertyName("obsOn")]public bool ObsOn{get;set;}

    // Remembered position and size of the main window.
    [JsonPropertyName("windowLeft")]  public double? WindowLeft   { get; set; }
    [JsonPropertyName("windowTop")]   public double? WindowTop    { get; set; }
    [JsonPropertyName("windowWidth")] public double? WindowWidth  { get; set; }
    [JsonPropertyName("windowHeight")]public double? WindowHeight { get; set; }
    [JsonPropertyName("windowMaximised")] public bool WindowMaximised { get; set; }

    /// <summary>The web address of the server everyone shares.</summary>
    [JsonIgnore] public string SiteBase => ServerSite.Base(ServerHost);

    // Set only by hand. Leaving it out of zensavio.json is what moves everyone
    // to a new server at once.
    [JsonPropertyName("relayUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RelayOverride { get; set; }

    /// <summary>Where sign-in and sharing talk to.</summary>
    [JsonIgnore] public string RelayUrl =>
        string.IsNullOrWhiteSpace(RelayOverride) ? ServerSite.RelayUrl(ServerHost) : RelayOverride!.Trim();

    [JsonPropertyName("followTarget")] public string? FollowTarget { get; set; }

    /// <summary>Developer mode. Off by default.</summary>
    [JsonPropertyName("devMode")] public bool DevMode { get; set; }

    /// <summary>A local read-only API. Off by default.</summary>
    [JsonPropertyName("localApi")] public bool LocalApi { get; set; } = false;

    [JsonPropertyName("overlayBarOn")] public bool OverlayBarOn { get; set; }
    [JsonPropertyName("overlayAllHidden")] public bool OverlayAllHidden { get; set; }
    [JsonPropertyName("discordStatus")] public bool DiscordStatus { get; set; }

    [JsonPropertyName("module")] public string Module { get; set; } = "dispatch";
    [JsonPropertyName("sideLayout")] public Dictionary<string, string> SideLayout { get; set; } = new();
    [JsonPropertyName("sideFolds")] public Dictionary<string, bool> SideFolds { get; set; } = new();
    [JsonPropertyName("introsHidden")] public List<string> IntrosHidden { get; set; } = [];

    [JsonPropertyName("closeToTray")] public bool CloseToTray { get; set; } = true;

    [JsonPropertyName("accent")] public string Accent { get; set; } = "";
    [JsonPropertyName("accentInk")] public string AccentInk { get; set; } = "";

    [JsonPropertyName("obsBarScreen")] public bool ObsBarScreen { get; set; } = true;
    [JsonPropertyName("obsCardsScreen")] public bool ObsCardsScreen { get; set; } = true;
    [JsonPropertyName("obsFollow")] public string ObsFollow { get; set; } = "app";
    [JsonPropertyName("obsLook")] public string ObsLook { get; set; } = "dark";
    [JsonPropertyName("obsSet")] public string ObsSet { get; set; } = "";

    [JsonPropertyName("pilotName")] public string PilotName { get; set; } = "";

    [JsonPropertyName("serverHost")] public string ServerHost { get; set; } = "flightlink.example";

    // The group you made yourself.
    [JsonPropertyName("creatorGroupCode")]
    public string CreatorGroupCode { get; set; } = "";

    // Codes you have opened, newest first.
    [JsonPropertyName("recentCodes")]
    public List<string> RecentCodes { get; set; } = [];

    [JsonPropertyName("leaderKeys")]
    public List<Group.LeaderKey> LeaderKeys { get; set; } = [];

    // Overlay look. Style: full, compact or combined. Opacity: 0 to 100.
    [JsonPropertyName("overlayStyle")] public string OverlayStyle { get; set; } = "full";
    [JsonPropertyName("overlaySize")] public string OverlaySize { get; set; } = "medium";

    [JsonPropertyName("overlayOpacity")] public int OverlayOpacity { get; set; } = 75;

    [JsonPropertyName("overlayAccent")] public string OverlayAccent { get; set; } = "teal";
    [JsonPropertyName("overlayWaypoints")] public bool OverlayWaypoints { get; set; } = true;

    [JsonPropertyName("overlayKey")] public VoiceLink.Config.PttKey OverlayKey { get; set; } = new();

    // The overlays start hidden.
    [JsonPropertyName("overlaysStartHidden")] public bool StartOverlaysHidden { get; set; } = true;

    // Where each overlay window sits, so they come back where the pilot left them.
    [JsonPropertyName("overlayPositions")]
    public Dictionary<string, OverlayPos> OverlayPositions { get; set; } = [];

    // Optional landing card with the pilot's score.
    [JsonPropertyName("landingPopup")] public bool LandingPopup { get; set; } = true;

    [JsonPropertyName("landingBelowOverlay")] public bool LandingBelowOverlay { get; set; } = true;

    // Other pilots' landings stacked below yours.
    [JsonPropertyName("landingOthers")] public bool LandingOthers { get; set; } = true;
    [JsonPropertyName("landingPlace")] public string LandingPlace { get; set; } = "bottom-right";
    /// <summary>Where warnings appear on screen.</summary>
    [JsonPropertyName("warningPlace")] public string WarningPlace { get; set; } = "top";

    // How see-through the cards are. 0 is solid, 50 is half, 100 is invisible.
    [JsonPropertyName("landingTransparency")] public int LandingTransparency { get; set; } = 15;

    [JsonPropertyName("landingShowScore")] public bool LandingShowScore { get; set; } = true;

    [JsonPropertyName("landingShowMyName")] public bool LandingShowMyName { get; set; } = true;

    // Aircraft kept together on the fleet screen, type to merged with.
    [JsonPropertyName("fleetMerges")] public Dictionary<string, string> FleetMerges { get; set; } = new();

    // A nickname you gave an aircraft, by serial.
    [JsonPropertyName("fleetNames")] public Dictionary<string, string> FleetNames { get; set; } = new();

    // Which standing tab each crew is parked on.
    [JsonPropertyName("standingTabs")] public Dictionary<string, string> StandingTabs { get; set; } = new();

    // Whether to send each of the game's own route beacons into the flight
    // map. Keys are beacon ids.
    [JsonPropertyName("mapShare")] public Dictionary<string, bool> MapShare { get; set; } = new();

    // Whether to draw the remaining goal flight plan through those beacons.
    [JsonPropertyName("mapShareRoute")] public bool MapShareRoute { get; set; } = true;

    // How long the popup stays after the drop.
    [JsonPropertyName("landingSeconds")] public int LandingSeconds { get; set; } = 10;
    [JsonPropertyName("landingCardSize")] public string LandingSize { get; set; } = "large";
    [JsonPropertyName("padInk")] public string PadInk { get; set; } = "white";
    [JsonPropertyName("cardPressure")] public string CardPressure { get; set; } = "hPa";
    [JsonPropertyName("cardWind")] public string CardWind { get; set; } = "kt";
    [JsonPropertyName("cardTemp")] public string CardTemp { get; set; } = "C";
    [JsonPropertyName("termsAgreedAt")] public string TermsAgreedAt { get; set; } = "";
    [JsonPropertyName("cardVisibility")] public string CardVisibility { get; set; } = "reported";
    [JsonPropertyName("shareLandings")] public bool ShareLandings { get; set; } = true;
    /// <summary>Whether the per-mission settings screen is shown. Shared
    /// through next-settings.json.</summary>
    [JsonPropertyName("simStartOptionsOn")] public bool SimStartOptionsOn { get; set; }

    [JsonPropertyName("passportDepartures")] public bool PassportDepartures { get; set; }

    // What the per-mission settings list shows, kept between flights.
    [JsonPropertyName("simStartOptions")] public string SimStartOptions { get; set; } = "";

    [JsonPropertyName("mapHoverHeading")] public bool MapHoverHeading { get; set; } = true;

    [JsonPropertyName("matchLeaderTime")] public bool MatchLeaderTime { get; set; } = true;

    // Which spacing number the stacked taxiway icons show.
    [JsonPropertyName("spacingHow")] public string SpacingHow { get; set; } = "both";

    /// <summary>How the landing card's "Best" line is chosen.</summary>
    [JsonPropertyName("landingBestBy")] public string LandingBestBy { get; set; } = "score";

    // whether to graph a best-fit deck profile across stacked landings. On 
    // by default.
    [JsonPropertyName("deckOn")] public bool DeckOn { get; set; } = true;

    /// <summary>Challenge proximity popups. On by default.</summary>
    [JsonPropertyName("challengePopups")] public bool ChallengePopups { get; set; } = true;

    /// <summary>Remaining-route beacons inside the game flight map. On by default.</summary>
    [JsonPropertyName("inSimRouteBeacons")] public bool InSimRouteBeacons { get; set; } = true;

    /// <summary>Inside-sim per-challenge route beacons.</summary>
    [JsonPropertyName("challengeLegPopups")] public bool ChallengeLegPopups { get; set; } = true;

    [JsonPropertyName("inSimUiOn")] public bool InSimUiOn { get; set; } = true;

    [JsonPropertyName("groupLiveries")]
    public Dictionary<string, Modules.GroupLivery> GroupLiveries { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    // Text to speech.
    [JsonPropertyName("speechOn")] public bool SpeechOn { get; set; } = true;
    [JsonPropertyName("speechVolume")] public int SpeechVolume { get; set; } = 100;

    [JsonPropertyName("speechRate")] public int SpeechRate { get; set; } = 2;
    [JsonPropertyName("speechVoice")] public string SpeechVoice { get; set; } = "";
    /// <summary>Which output device speech comes out of.</summary>
    [JsonPropertyName("speechDevice")] public string SpeechDevice { get; set; } = "";
    /// <summary>The name of the output device speech comes out of.</summary>
    [JsonPropertyName("speechDeviceName")] public string SpeechDeviceName { get; set; } = "";
    [JsonPropertyName("speechHold")] public bool SpeechHold { get; set; } = true;
    [JsonPropertyName("speakAnswers")] public bool SpeakAnswers { get; set; } = true;
    [JsonPropertyName("speakWingLink")] public bool SpeakWingLink { get; set; } = true;
    [JsonPropertyName("speakRoutines")] public bool SpeakRoutines { get; set; } = true;
    [JsonPropertyName("speakPause")] public bool SpeakPause { get; set; } = true;
    [JsonPropertyName("speechMuteKey")] public VoiceLink.Config.PttKey SpeechMuteKey { get; set; } = new();
    [JsonPropertyName("landingOthersKey")]
    public VoiceLink.Config.PttKey LandingOthersKey { get; set; } = new();

    [JsonPropertyName("healthAccepted")] public bool HealthAccepted { get; set; }
    [JsonPropertyName("healthAcceptedAt")] public string HealthAcceptedAt { get; set; } = "";

    [JsonPropertyName("healthWording")] public int HealthWording { get; set; }
    [JsonPropertyName("healthWatch")] public bool HealthWatch { get; set; }
    [JsonPropertyName("healthCompare")] public bool HealthCompare { get; set; } = true;
    [JsonPropertyName("healthAddonNames")] public bool HealthAddonNames { get; set; } = true;

    [JsonPropertyName("healthFolder")] public string HealthFolder { get; set; } = "";

    [JsonPropertyName("pauseAtDescent")] public bool PauseAtDescent { get; set; }
    [JsonPropertyName("pauseHoldLine")] public bool PauseHoldLine { get; set; }
    [JsonPropertyName("groupArrivals")] public bool GroupArrivals { get; set; }
    [JsonPropertyName("countedLineOn")] public bool ChallengeCountedLine { get; set; }
    [JsonPropertyName("shareLandingsByChallenge")] public bool ShareLandingsByChallenge { get; set; }

    [JsonPropertyName("inSimMarkers")] public Modules.MarkerPlan? InSimMarkers { get; set; }

    // The saved marker sets.
    [JsonPropertyName("inSimMarkerPlans")] public List<Modules.MarkerPlan> InSimMarkerPlans { get; set; } = [];
    [JsonPropertyName("speechKeepOpen")] public bool SpeechKeepOpen { get; set; }

    [JsonPropertyName("migratedVoiceLink")] public bool MigratedVoiceLink { get; set; }
    [JsonPropertyName("migratedWingLink")] public bool MigratedWingLink { get; set; }
    [JsonPropertyName("wingLinkImportedFrom")] public string WingLinkImportedFrom { get; set; } = "";

    public static string Path_ => Path.Combine(VoiceLink.Config.Settings.Dir, "zensavio.json");

    /// <summary>Why the file could not be loaded, if it could not.</summary>
    public static string? LoadNote { get; private set; }

    /// <summary>
    /// Missing file means first run: defaults, and the next Save writes a new file.
    /// </summary>
    public static AppSettings Load()
    {
        if (!File.Exists(Path_))
            return new();
        string json;
        try { json = VoiceLink.Config.SafeFile.ReadAllText(Path_); }
        catch (Exception ex) when (VoiceLink.Config.SafeFile.IsLocked(ex))
        {
            // Locked, not broken: the file is never set aside or saved over.
            _held = true;
            // Sets _held first, so Save refuses to write over a file that may be good but was
            // busy.
            LoadNote = $"zensavio.json was in use and could not be read ({ex.Message})"
                     + " - using the defaults for this run; the file is left as it is and nothing is saved over it";
            return new();
        }
        catch (FileNotFoundException)
        {
            // It vanished between File.Exists and the read; defaults are
            // exactly what a missing file means.
            return new();
        }
        // A successful read clears any hold left by an earlier locked read.
        _held = false;
        try { return Parse(json); }
        catch (Exception ex)
        {
            // An unparseable file is moved aside before the defaults are returned, so the next
            // Save does not destroy it; failing to move it is logged and loading still goes on.
            try { VoiceLink.Config.SafeFile.SetAside(Path_); }
            catch (Exception e)
            { System.Diagnostics.Trace.TraceWarning($"app: zensavio.json could not be set aside: {e.GetType().Name}: {e.Message}"); }
            LoadNote = $"zensavio.json could not be read ({ex.Message}) - starting from the defaults; the old file is kept as zensavio.json.unreadable";
            return new();
        }
    }

    /// <summary>
    /// Merges shared keys, deserialises, then forces every enumerated value back into its allowed
    /// set, so the rest of the app can rely on known values only.
    /// </summary>
    private static AppSettings Parse(string json)
    {
        // Keys shared between builds come in from next-settings.json first.
        json = WithNextKeys(json);
        // A JSON "null" document deserialises to null; treating it as an error sends it down the
        // set-aside path in Load.
        AppSettings s = JsonSerializer.Deserialize<AppSettings>(json, Opts) ?? throw new InvalidDataException("the file is empty");
        if (s.OverlayStyle is not ("full" or "compact" or "combined")) s.OverlayStyle = "full";
        if (s.OverlaySize is not ("small" or "medium" or "large" or "xlarge")) s.OverlaySize = "medium";
        // Opacity is kept in 0..100; for example 140 becomes 100 and -5 becomes 0.
        s.OverlayOpacity = Math.Clamp(s.OverlayOpacity, 0, 100);
        // OldLandingSize is only non-null when the file held the old "landingSize" key.
        if (s.OldLandingSize is not null)
        {
            // An old build wrote "landingSize". If the new key is absent,
            // it is carried over.
            using JsonDocument doc = JsonDocument.Parse(json);
            // Checks the raw JSON, because LandingSize always has a default and cannot show
            // whether the key was present.
            if (!doc.RootElement.TryGetProperty("landingCardSize", out _))
                s.LandingSize = s.OldLandingSize == "small" ? "medium" : "large";
            // Cleared so Save drops the old key (null is not written).
            s.OldLandingSize = null;
        }
        // Runs after the carry-over, so a carried or stored size outside LandingSizes still ends
        // as "large".
        if (!LandingSizes.Contains(s.LandingSize)) s.LandingSize = "large";
        if (!PadInks.Contains(s.PadInk)) s.PadInk = "white";
        if (!CardPressures.Contains(s.CardPressure)) s.CardPressure = "hPa";
        if (!CardWinds.Contains(s.CardWind)) s.CardWind = "kt";
        if (!CardTemps.Contains(s.CardTemp)) s.CardTemp = "C";
        if (!CardVisibilities.Contains(s.CardVisibility)) s.CardVisibility = "reported";
        string? over = s.RelayOverride?.Trim();
        // An override equal to the default or legacy address is dropped, so such files follow
        // ServerSite.RelayUrl instead of pinning an old address.
        if (over == AppSettings.DefaultRelayUrl
            || over == AppSettings.LegacyRelayUrl)
            s.RelayOverride = null;
        if (s.RelayOverride is { } smOver && smOver.Contains("smartops", StringComparison.OrdinalIgnoreCase))
            s.RelayOverride = null;   // pre-migration override; ServerSite.RelayUrl wins
        // ServerHost passes through ServerSite.Known on every load.
        s.ServerHost = ServerSite.Known(s.ServerHost);
        return s;
    }

    /// <summary>True when the file exists but could not be read, so the last
    /// good copy of it must not be replaced.</summary>
    public static bool SaveHeld => _held;

    public void Save()
    {
        // While held, Save writes nothing, so the file that could not be read stays untouched for
        // this run.
        if (_held) return;
        // The same options as Load, so names round-trip; case-insensitive reading also accepts
        // differently cased keys.
        string json = JsonSerializer.Serialize(this, Opts);
        VoiceLink.Config.SafeFile.Write(Path_, json);
        SaveNextKeys(json);
    }

    /// <summary>Adds the next-only keys a build other than this one has
    /// Saved (next-settings.json) to the stored settings, where this
    /// build's file does not already have its own.</summary>
    public static string WithNextKeys(string json)
    {
        // Nothing shared stored means the file text is returned unchanged.
        System.Text.Json.Nodes.JsonObject? extras = NextSettings.Load().Values;
        if (extras is null || extras.Count == 0)
            return json;
        // A file whose root is not an object is returned as it is and left for the deserialiser to
        // reject.
        if (System.Text.Json.Nodes.JsonNode.Parse(json) is not System.Text.Json.Nodes.JsonObject o)
            return json;
        foreach (string key in NextOnly)
        {
            // Only adds a key that is absent or null here; DeepClone is needed because a JsonNode
            // can have just one parent.
            if (extras[key] is { } v && o[key] is null)
                o[key] = v.DeepClone();
        }
        // Re-serialised without indentation; only the deserialiser reads this text.
        return o.ToJsonString();
    }

    /// <summary>
    /// Collects only the NextOnly keys from the saved JSON and stores them in next-settings.json.
    /// </summary>
    private static void SaveNextKeys(string json)
    {
        if (System.Text.Json.Nodes.JsonNode.Parse(json) is not System.Text.Json.Nodes.JsonObject o)
            return;
        var keepers = new System.Text.Json.Nodes.JsonObject();
        foreach (string key in NextOnly)
        {
            if (o[key] is { } v)
                keepers[key] = v.DeepClone();
        }

        NextSettings saved = NextSettings.Load();
        // Skips the write when the shared keys are unchanged, comparing serialised text, so key
        // order counts as a change.
        if (saved.Values?.ToJsonString() == keepers.ToJsonString())
            return;
        // Replaces the whole stored set, so a shared key missing from this JSON is dropped.
        saved.Values = keepers;
        saved.Save();
    }

    // Keys kept in next-settings.json, shared between builds, through
    // WithNextKeys/SaveNextKeys.
    public static readonly string[] NextOnly =
    {
        "sideLayout", "sideFolds", "sideRules", "sideChecks", "sidePicked",
        "obsBarScreen", "obsCardsScreen", "obsFollow", "padInk",
        "planPage", "simStartOptionsOn", "simStartOptions",
    };

    public static readonly string[] SideKeys = ["hangar", "crew", "deck", "maint", "off"];

    [JsonPropertyName("termsAgreed")] public int TermsAgreed { get; set; } = 0;
    [JsonPropertyName("recordEveryFlight")] public bool RecordEveryFlight { get; set; } = false;
    [JsonPropertyName("planPage")] public bool PlanPage { get; set; }

    [JsonPropertyName("resumeAfterUpdate")] public Group.ResumeTicket? ResumeAfterUpdate { get; set; }

    // A challenge remembered between runs.
    [JsonPropertyName("challengeInAir")] public Modules.ChallengeTracker.InAir? ChallengeInAir { get; set; }
    /// <summary>
    /// Allowed choices for LandingOthersMinAir; unlike the string sets, Parse does not enforce
    /// these.
    /// </summary>
    public static readonly int[] LandingMinAirChoices = [0, 1, 2, 5, 10];
    [JsonPropertyName("landingOthersMinAir")] public int LandingOthersMinAir { get; set; }
    public static readonly int[] LandingSecondsChoices = [5, 10, 15, 20, 25, 30];
    /// <summary>
    /// Parse resets any LandingSize not in this list to "large".
    /// </summary>
    public static readonly string[] LandingSizes = ["small", "medium", "large"];
    public static readonly string[] PadInks = ["white", "blue", "orange", "yellow", "green"];
    public static readonly string[] CardPressures = ["hPa", "inHg"];
    public static readonly string[] CardWinds = ["kt", "ms", "kmh"];
    public static readonly string[] CardTemps = ["C", "F"];
    public static readonly string[] CardVisibilities = ["reported", "km", "mi"];
    /// <summary>
    /// Read-only carrier for the old key; Parse always clears it, so it is never written back.
    /// </summary>
    [JsonPropertyName("landingSize")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OldLandingSize { get; set; }
    /// <summary>
    /// PropertyNameCaseInsensitive makes keys differing only by case match the same property.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Whether a medal's sound plays; off restarts the medal watch every tick.</summary>
    [JsonPropertyName("soundOnMedal")] public bool SoundOnMedal { get; set; } = true;
}
