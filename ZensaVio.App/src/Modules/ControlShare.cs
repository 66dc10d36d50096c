using System.Net.Http.Json;
using System.Text.Json;
using ZensaVio.Hangar;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

/// <summary>
/// The cockpit controls pilots share through the ZENSAVIO server: which of an aircraft's own input
/// events sets a routine's sim command, with the value, and how many pilots settled on it.
/// </summary>
/// <remarks>
/// An aircraft's list is asked for when the pilot sits in it, and kept here and on disk for the
/// next run to start from; a control the pilot learns is sent once the server takes it. With no
/// server nothing is asked for or sent.
/// </remarks>
public sealed class ControlShare
{
    /// <summary>Stands for any one: no aircraft key or phrase is called this.</summary>
    public const string Any = "*";

    /// <summary>A control other pilots settled on for a sim command, and how many of them.</summary>
    public sealed record Control(string Action, string Input, double Value, int Pilots);

    private readonly string _base;
    private readonly string _cachePath;
    private readonly string _build;
    private readonly Func<string> _install;
    private readonly Action<string, string> _log;
    private readonly HttpClient _http = Places.Client();
    private readonly object _gate = new();
    private Dictionary<string, List<Control>> _known = new(StringComparer.Ordinal);

    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public ControlShare(string? serverBase, string settingsDir, string build, Func<string> installTag,
        Action<string, string> log)
    {
        _base = (serverBase ?? "").TrimEnd('/');
        _cachePath = Path.Combine(settingsDir, "shared-controls.json");
        _build = build;
        _install = installTag;
        _log = log;
        try
        {
            if (File.Exists(_cachePath))
                _known = new(JsonSerializer.Deserialize<Dictionary<string, List<Control>>>(
                    File.ReadAllText(_cachePath), Json) ?? [], StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            _log("warn", $"shared controls: the list kept from before could not be read, so it is asked for again: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>What other pilots settled on for this aircraft, as last heard.</summary>
    public IReadOnlyList<Control> Known(string key)
    {
        lock (_gate) return _known.TryGetValue(key, out var list) ? list.ToArray() : [];
    }

    /// <summary>Asks for an aircraft's shared controls and keeps them; <paramref name="changed"/>
    /// is told once they are in. An unreachable server leaves the list as it was.</summary>
    public async Task RefreshAsync(string key, Action changed)
    {
        if (_base.Length == 0 || key.Length == 0) return;
        try
        {
            using var r = await _http.SendAsync(Request(HttpMethod.Get, key));
            if (!r.IsSuccessStatusCode) return;
            var list = await r.Content.ReadFromJsonAsync<List<Control>>(Json) ?? [];
            // Only controls that name a command and an input with a real value are kept.
            lock (_gate)
                _known[key] = list.Where(c => c is { Action.Length: > 0, Input.Length: > 0 } && double.IsFinite(c.Value)).ToList();
            Save();
            changed();
        }
        catch (Exception ex)
        {
            _log("info", $"shared controls: {key} not refreshed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Sends one control the pilot learnt for an aircraft; true once the server took it.</summary>
    public async Task<bool> ShareAsync(string key, string title, string action, string input, double value)
    {
        if (_base.Length == 0 || key.Length == 0) return false;
        try
        {
            var req = Request(HttpMethod.Post, key);
            req.Content = JsonContent.Create(new { title, action, input, value });
            using var r = await _http.SendAsync(req);
            if (r.IsSuccessStatusCode) _log("info", $"shared controls: {input} = {value:0.##} for {action} in {title} shared");
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log("info", $"shared controls: {input} for {title} not shared: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>A request for an aircraft's list, with this install's id; a dev build says so.</summary>
    private HttpRequestMessage Request(HttpMethod method, string key)
    {
        var q = _build.Length > 0 ? $"?dev=1&build={Uri.EscapeDataString(_build)}" : "";
        var req = new HttpRequestMessage(method, $"{_base}/controls/{Uri.EscapeDataString(key)}{q}");
        req.Headers.TryAddWithoutValidation(Places.InstallIdHeader, _install());
        return req;
    }

    private void Save()
    {
        try
        {
            // Written under the lock too, so two refreshes never write the file at once.
            lock (_gate) SafeFile.Write(_cachePath, JsonSerializer.Serialize(_known, Json));
        }
        catch (Exception ex)
        {
            _log("warn", $"shared controls: the list could not be kept for next time: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
