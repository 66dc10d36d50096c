using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ZensaVio.Shared;

namespace ZensaVio.Dispatch;

/// <summary>The ways SimBrief takes a flight.</summary>
public static class SimBrief
{
  /// <summary>SimBrief's own dispatch page. Every value rides in the link itself, and the page reads them on load.</summary>
  public const string DispatchBase = "https://dispatch.simbrief.com/options/custom";

  public const int SimBriefMinCode = 3, SimBriefMaxCode = 4;

  /// <summary>SimBrief's fetch address for the latest plan of an account, looked up by username.</summary>
  public const string FetchBase = "https://www.simbrief.com/api/xml.fetcher.php";

  /// <summary>The dispatch link for <paramref name="r"/>, or the reason there is no valid one. Everything is checked here first,
  /// before the page is ever opened.</summary>
  public static (string? Url, string? Error) DispatchUrl(DispatchRequest r)
  {
    string orig = Code(r.Orig), dest = Code(r.Dest), type = Code(r.Type);
    if (!AirportCode.Is(orig)) return (null, "Enter where you are flying from, as an airport code like EGPF.");
    if (!AirportCode.Is(dest)) return (null, "Enter where you are flying to, as an airport code like EGLL.");
    // AirportCode.Is may accept codes longer than SimBrief does, so longer codes get their own
    // message.
    if (orig.Length > SimBriefMaxCode || dest.Length > SimBriefMaxCode)
      return (null, $"SimBrief can only plan between airports with {SimBriefMinCode} or {SimBriefMaxCode}-character codes, and {(orig.Length > SimBriefMaxCode ? orig : dest)} is longer. Use Plan without SimBrief for this flight.");
    // Type is checked only for length here, 2 to 4 characters.
    if (type.Length is < 2 or > 4) return (null, "Choose your aircraft, or type its ICAO code like A20N.");

    var p = new List<(string Key, string Value)>
    {
      ("orig", orig), ("dest", dest), ("type", type),
    };
    string? airline = Code(r.Airline);
    // Only 2 or 3 characters are sent; other airline codes are left out rather than reported.
    if (airline is { Length: 2 or 3 }) p.Add(("airline", airline));
    string flight = Code(r.FlightNumber);
    if (flight is { Length: > 0 and <= 5 }) p.Add(("fltnum", flight));
    string reg = Regex.Replace(r.Reg.Trim().ToUpperInvariant(), "[^A-Z0-9-]", "");
    if (reg is { Length: > 0 and <= 10 }) p.Add(("reg", reg));
    if (int.TryParse(r.Pax.Trim(), out int pax) && pax is >= 0 and <= 999)
      p.Add(("pax", pax.ToString(CultureInfo.InvariantCulture)));
    // The cargo goes to SimBrief in thousands of what was typed.
    string kg = r.Cargo.Trim().Replace(",", "");
    // 12,500 typed becomes 12.5; values of zero or at least a million are left out.
    if (double.TryParse(kg, NumberStyles.Float, CultureInfo.InvariantCulture, out double c) && c > 0 && c < 1e6)
      p.Add(("cargo", (c / 1000).ToString("0.0##", CultureInfo.InvariantCulture)));

    string? cruise = Cruise(r.Cruise);
    if (cruise is not null) p.Add(("fl", cruise));
    string? alt = Code(r.Altn);
    // Only a 4-character alternate is sent, although origin and destination may be 3.
    if (alt is { Length: 4 }) p.Add(("altn", alt));
    // SimBrief takes the departure time as two separate fields, "deph" (hour) and "depm" (minute).
    Match deptime = Regex.Match(r.Departs.Trim(), @"^(\d{1,2})[:.]?(\d{2})Z?$", RegexOptions.IgnoreCase);
    // "7:05", "0705" and "705Z" all give deph 7 and depm 05; "25:00" or "12:60" send no time at
    // all.
    if (deptime is { Success: true } && int.Parse(deptime.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture) < 24
                                     && int.Parse(deptime.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture) < 60)
    {
      p.Add(("deph", int.Parse(deptime.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
      p.Add(("depm", deptime.Groups[2].Value));
    }

    // The lambda's p shadows the list p; each value is escaped, so a registration containing '-'
    // or a typed airport name cannot break the query string.
    return (DispatchBase + "?" + string.Join("&", p.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))), null);
  }

  /// <summary>The cruise level as SimBrief takes it: a flight level like FL360 for anything up to 600, otherwise an altitude
  /// in feet between 1000 and 60000. <c>null</c> when it cannot be read.</summary>
  public static string? Cruise(string text)
  {
    string t = text.Trim().ToUpperInvariant().Replace(" ", "").Replace(",", "");
    if (t.Length == 0) return null;
    // "FL80" becomes FL080, so both forms reach SimBrief with three digits.
    if (Regex.Match(t, @"^FL(\d{2,3})$") is { Success: true } fl)
      return "FL" + int.Parse(fl.Groups[1].Value, CultureInfo.InvariantCulture).ToString("000", CultureInfo.InvariantCulture);
    if (!int.TryParse(t, out int n) || n <= 0) return null;
    // Plain numbers up to 600 are treated as flight levels: 350 becomes FL350.
    if (n <= 600) return "FL" + n.ToString("000", CultureInfo.InvariantCulture);
    // 601 to 999 match neither form and are rejected.
    if (n is < 1000 or > 60000) return null;                        // SimBrief's range, in feet
    return n.ToString(CultureInfo.InvariantCulture);
  }

  /// <summary> Fetches a pilot's planned flight from SimBrief and reads it. Errors are human sentences. </summary>
  public static async Task<(Briefing? Plan, string? Error, string Raw)> FetchAsync(HttpClient http, string username, CancellationToken ct = default)
  {
    username = username.Trim();
    // Usernames over 64 characters are refused before any request is made.
    if (username.Length == 0 || username.Length > 64)
      return (null, "Enter your SimBrief username.", "");
    // A network failure or cancellation throws out of this call; only answers that arrive become
    // error sentences.
    using var res = await http.GetAsync(FetchUrl(username), ct).ConfigureAwait(false);
    string body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    var read = Read(body, "SimBrief account");
    if (read.Plan is not null) return (read.Plan, null, body);
    // A 400 with no readable error in the body means the username has no plan; a body that gave
    // its own reason keeps that reason.
    string? markedError = res.StatusCode == HttpStatusCode.BadRequest && read.Error?.StartsWith("SimBrief says") != true ? "SimBrief has no plan for that username." : read.Error;
    // On failure the raw body is not returned.
    return (null, markedError ?? $"SimBrief answered {(int)res.StatusCode}.", "");
  }

  /// <summary>The address SimBrief serves the latest plan of <paramref name="username"/> from.</summary>
  public static string FetchUrl(string username) => FetchBase + "?username=" + Uri.EscapeDataString(username.Trim());

  /// <summary>Reads a SimBrief OFP, as XML or as JSON. Errors are human sentences.</summary>
  public static (Briefing? Plan, string? Error) Read(string text, string source)
  {
    XElement? ofp;
    // Both JSON and XML parse errors land in the catch below.
    try { ofp = Tree(text); }
    catch (Exception ex)
    {
      Trace.TraceWarning($"dispatch: a SimBrief plan could not be read as XML ({source}, {text.Length} characters): {ex.GetType().Name}: {ex.Message}");
      return (null, "That is not a SimBrief plan ZENSAVIO can read. In SimBrief, download the XML file.");
    }
    if (ofp is null) return (null, "That is not a SimBrief plan ZENSAVIO can read. In SimBrief, download the XML file.");
    return Parse(ofp, source);
  }

  /// <summary>The OFP as an XML tree. A JSON rendering is turned into the same shape: every value a leaf element named for its key,
  /// and every list one element per item, all under OFP. <c>null</c> when the XML is not an OFP.</summary>
  private static XElement? Tree(string text)
  {
    // A leading byte-order mark or blank line would otherwise hide the '{' and send JSON into the
    // XML parser.
    if ((text = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t')).StartsWith('{'))
    {
      using var json = JsonDocument.Parse(text);
      var root = new XElement("OFP");
      foreach (var p in json.RootElement.EnumerateObject()) AddJson(root, p.Name, p.Value);
      return root;
    }
    // A well-formed XML document whose root is not OFP yields null, and Read reports the same
    // sentence as for text that does not parse.
    return XDocument.Parse(text, LoadOptions.None).Root is { } doc
      && doc.Name.LocalName.Equals("OFP", StringComparison.OrdinalIgnoreCase) ? doc : null;
  }

  private static void AddJson(XElement parent, string name, JsonElement v)
  {
    // An empty key or a key that is not a valid XML name is encoded, so any JSON key can become an
    // element; lookups by plain names still match ordinary keys.
    string local = XmlConvert.EncodeLocalName(name.Length == 0 ? "_" : name);
    switch (v.ValueKind)
    {
      // Array items are added straight to the parent under the array's key, so a JSON list of
      // fixes becomes repeated fix elements just as in the XML.
      case JsonValueKind.Array: foreach (var item in v.EnumerateArray()) AddJson(parent, name, item); break;   // one element per item
      default: parent.Add(new XElement(local, v.ValueKind is JsonValueKind.String ? v.GetString() : v.GetRawText())); break;
      case JsonValueKind.Object:
        var node = new XElement(local);
        foreach (var p in v.EnumerateObject()) AddJson(node, p.Name, p.Value);
        parent.Add(node);
        break;
      case JsonValueKind.Undefined or JsonValueKind.Null: parent.Add(new XElement(local)); break;
    }
  }

  /// <summary>Reads a parsed SimBrief OFP.</summary>
  public static (Briefing? Plan, string? Error) Parse(XElement ofp, string source)
  {
    // A status other than Success stops the read, and a leading "Error:" is stripped so the
    // sentence does not say it twice.
    string fetch = S(ofp, "fetch", "status");                              // absent in a plan saved by hand
    if (fetch.Length > 0 && !fetch.Equals("Success", StringComparison.OrdinalIgnoreCase))
      return (null, fetch.StartsWith("Error", StringComparison.OrdinalIgnoreCase) ? "SimBrief says: " + Regex.Replace(fetch, "^Error:?\\s*", "") : "SimBrief says: " + fetch);
    XElement? origin = ofp.Element("origin");
    XElement? dest = ofp.Element("destination");
    if (origin is null || dest is null || S(origin, "icao_code").Length == 0 || S(dest, "icao_code").Length == 0)
      return (null, "That SimBrief plan has no departure and arrival in it.");
    // Fixes without a usable position are dropped, so the list may be shorter than the navlog.
    var fixes = ofp.Element("navlog") is { } nav ? nav.Elements("fix").Select(Fix).OfType<BriefFix>().ToList() : [];
    double variation = Variation(ofp.Element("navlog"));
    var weather = ofp.Element("weather");
    BriefAirport Airport(XElement a, string wxKey)
    {
      // The METAR and TAF come from the airport element first, then from the weather block under
      // "orig", "dest" or "altn".
      string metarText = Text(a, "metar") is { Length: > 0 } m ? m : Text(weather, wxKey + "_metar");
      string taf = Text(a, "taf") is { Length: > 0 } t ? t : Text(weather, wxKey + "_taf");
      string runway = S(a, "plan_rwy");
      MetarReport metar = Metar.Decode(metarText);
      string icao = S(a, "icao_code").ToUpperInvariant();
      // The airport's coordinates come from its own navlog fix only when the airport element has
      // none.
      BriefFix? placed = fixes.FirstOrDefault(f => f.Ident.Equals(icao, StringComparison.OrdinalIgnoreCase));  // the airport's own fix, for a position the airport lacks
      return new BriefAirport(
        icao,
        S(a, "iata_code"),                                  // SimBrief's own IATA code
        S(a, "name"), D(a, "pos_lat") ?? placed?.Lat, D(a, "pos_long") ?? placed?.Lon,
        I(a, "elevation"), runway, metarText, taf, metar,
        Metar.OnRunway(metar, runway, variation),
        S(a, "trans_alt"), S(a, "trans_level"));
    }
    // The first alternate with an ICAO code is used; later ones are ignored.
    var alternate = ofp.Elements("alternate").FirstOrDefault(a => S(a, "icao_code").Length > 0);
    var gen = ofp.Element("general");
    var ac = ofp.Element("aircraft");
    var times = ofp.Element("times");
    var fuel = ofp.Element("fuel");
    var wt = ofp.Element("weights");
    var prm = ofp.Element("params");
    // Anything not starting with "lb", including a missing value, is taken as kg.
    string units = S(prm, "units").StartsWith("lb", StringComparison.OrdinalIgnoreCase) ? "lb" : "kg";
    return (new Briefing(
      source, DateTime.UtcNow,
      L(prm, "time_generated"), units,
      S(gen, "icao_airline"), S(gen, "flight_number"),
      S(ofp.Element("atc"), "callsign") is { Length: > 0 } cs ? cs : S(gen, "callsign"),
      S(ac, "icaocode") is { Length: > 0 } code ? code : S(ac, "icao_code"), S(ac, "name"), S(ac, "reg"),
      Airport(origin, "orig"),
      Airport(dest, "dest"),
      alternate is null ? null : Airport(alternate, "altn"),
      S(gen, "route"), I(gen, "initial_altitude"), S(gen, "costindex"), I(gen, "avg_wind_comp"),
      I(gen, "avg_wind_dir"), I(gen, "avg_wind_spd"), I(gen, "avg_temp_dev"),
      I(gen, "route_distance"), I(gen, "air_distance"), S(gen, "stepclimb_string"),
      new BriefTimes(L(times, "est_out"), L(times, "est_off"), L(times, "est_on"), L(times, "est_in"),
                     I(times, "est_block"), I(times, "est_time_enroute"),
                     Tz(times, "orig_timezone"), Tz(times, "dest_timezone")),
      new BriefFuel(I(fuel, "taxi"), I(fuel, "enroute_burn"), I(fuel, "contingency"), I(fuel, "alternate_burn"), I(fuel, "reserve"), I(fuel, "extra"),
        I(fuel, "min_takeoff"), I(fuel, "plan_takeoff"), I(fuel, "plan_ramp"), I(fuel, "plan_landing"), I(fuel, "avg_fuel_flow")),
      new BriefWeights(
        I(wt, "pax_count_actual") ?? I(wt, "pax_count"), I(wt, "cargo"), I(wt, "payload"), I(wt, "oew"),
        I(wt, "est_zfw"), I(wt, "max_zfw"), I(wt, "est_tow"), I(wt, "max_tow"), I(wt, "est_ldw"), I(wt, "max_ldw")),
      fixes, fixes.FirstOrDefault(f => f.Ident == "TOC"), fixes.LastOrDefault(f => f.Ident == "TOD"),
      OfpText(ofp), S(prm, "static_id")), null);
  }

  private static BriefFix? Fix(XElement f)
  {
    if (D(f, "pos_lat") is not { } lat || D(f, "pos_long") is not { } lon) return null;
    // Coordinates out of range drop the fix just as missing ones do.
    if (lat is < -90 or > 90 || lon is < -180 or > 180) return null;
    string sid = S(f, "is_sid_star");
    return new BriefFix(
      S(f, "ident").ToUpperInvariant(), S(f, "name"), S(f, "type").ToLowerInvariant(), S(f, "via_airway"),
      sid is "1" or "true" or "TRUE", lat, lon,
      I(f, "altitude_feet"), I(f, "wind_dir"), I(f, "wind_spd"), I(f, "oat"), I(f, "oat_isa_dev"),
      S(f, "stage"), I(f, "time_total"), I(f, "fuel_plan_onboard"), I(f, "distance"));
  }

  /// <summary>Magnetic variation at the first planned fix that has both a true and a magnetic track - true minus magnetic,
  /// between -180 and 180 degrees. 0 when no fix has both.</summary>
  private static double Variation(XElement? navlog)
  {
    if (navlog is not null) foreach (var f in navlog.Elements("fix"))
      if (D(f, "track_true") is { } t && D(f, "track_mag") is { } m)
        return ((t - m) % 360 + 540) % 360 - 180;
    return 0;
  }

  /// <summary>Everything SimBrief printed for the crew, as plain text: the plan's HTML with line breaks kept, tags removed
  /// and entities decoded. Empty when the plan carries no printed text.</summary>
  public static string OfpText(XElement ofp)
  {
    string html = Text(ofp.Element("text"), "plan_html");
    if (html.Length == 0) return "";
    // Line breaks come from br and closing block tags before all tags are removed; runs of four or
    // more newlines shrink to three.
    return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Regex.Replace(html,
      @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase),
      @"</\s*(p|div|tr|h\d|pre)\s*>", "\n", RegexOptions.IgnoreCase),
      @"<[^>]+>", "")).Replace("\r\n", "\n"), @"\n{4,}", "\n\n\n").Trim('\n');
  }

  /// <summary>Only the letters and digits an airport or airline code is made of, upper cased; empty when there are none.</summary>
  public static string Code(string? s) => new((s ?? "").Trim().ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

  private static string Text(XElement? e, string name) =>
    e?.Element(name) is { } t ? t.HasElements ? string.Join(" ", t.Elements().Select(x => x.Value.Trim())).Trim() : t.Value.Trim() : "";

  private static string S(XElement? e, params string[] path)
  {
    foreach (string part in path) if ((e = e?.Element(part)) is null) return "";
    // An element with children has no single value, so it reads as empty; Text joins the children
    // instead.
    return e!.HasElements ? "" : e.Value.Trim();
  }

  private static double? D(XElement? e, string name) =>
    S(e, name) is { Length: > 0 } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : null;

  /// <summary>
  /// The bound keeps the cast within int; 2.5 rounds to 2 because Math.Round rounds halves to even.
  /// </summary>
  private static int? I(XElement? e, string name) => D(e, name) is { } v && Math.Abs(v) < 2147483647 ? (int)Math.Round(v) : null;

  /// <summary>
  /// Truncates toward zero, unlike I, which rounds.
  /// </summary>
  private static long? L(XElement? e, string name) => D(e, name) is { } v ? (long)v : null;

  /// <summary>
  /// Offsets outside UTC-12 to UTC+14 are dropped as unreadable.
  /// </summary>
  private static double? Tz(XElement? e, string name) => D(e, name) is { } v && v is >= -12 and <= 14 ? v : null;
}
