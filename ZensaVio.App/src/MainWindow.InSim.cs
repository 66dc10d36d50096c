using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ZensaVio.App.Diagnostics;
using ZensaVio.App.Modules;
using ZensaVio.Group;
using ZensaVio.Hangar;
using ZensaVio.Sim;

namespace ZensaVio.App;

// The sim's own screens (InSim): the group's markers, the Flow tiles and the link's own card.
public partial class MainWindow
{
    // A group's look lives on `_app.GroupLiveries[code]`, made on first use.
    private GroupLivery LiveryEntry(string code)
    {
        // The new entry is stored before it is returned, so every later lookup sees the same
        // object.
        if (!_app.GroupLiveries.TryGetValue(code, out var entry))
            _app.GroupLiveries[code] = entry = new GroupLivery { Code = code };
        return entry;
    }

    // The look a found group is created with: none for a family code or a standing group.
    private MarkerLook LookForCreate(string code)
    {
        string c = CleanCode(code);
        // A family code, a standing group and an empty code all get no look. A standing group's
        // look comes from its owner by way of the server, not from here.
        return c.Length == 0 || GroupService.IsFamilyCode(c) || _app.StandingTabs.ContainsKey(c)
            ? null
            : _app.GroupLiveries.TryGetValue(c, out var l) ? l.Look : null;
    }

    /// <summary>The sim (the add-on) reports a code's look.</summary>
    private void OnGroupLook(string code, MarkerLook look)
    {
        string c = CleanCode(LookCode(code));
        if (c.Length == 0) return;
        var l = LiveryEntry(c);
        l.SetLook(look);
        l.Seen = DateTime.UtcNow;
        SaveApp();
        InSimSay("info", $"look {c}: " + (look == null ? "ZENSAVIO's own" : string.Join(", ", look.Ids)));
        FetchLookPictures(look, () => PushLivery(c));
        PushLivery(c);
    }

    // A look's pictures: cache what isn't, and show them when they land.
    private void FetchLookPictures(MarkerLook look, Action then = null)
    {
        if (look is null) return;
        // Only the ids missing from the cache are fetched. When all are cached, `then` is not
        // called, so callers that want the panel shown also call PushLivery themselves.
        var missing = look.Ids.Where(id => Library.Cached(id) is null).ToList();
        if (missing.Count == 0) return;
        System.Threading.Tasks.Task.WhenAll(missing.Select(id => Library.EnsureAsync(id)))
              .ContinueWith(_ =>
              {
                  // The continuation runs even when some fetches failed. The panel is pushed again
                  // anyway, and picturesReady shows whether the pictures are really there.
                  if (then is not null) Dispatcher.BeginInvoke(then);
              });
    }

    // The kit's markers panel: this group's current marker.
    private void PushLivery(string asked, string problem = "")
    {
        string code = CleanCode(asked);
        if (code.Length == 0) return;
        _app.GroupLiveries.TryGetValue(code, out var entry);
        var look = entry?.Look;
        string pkg = LiveryPackage(true);
        bool written = LiveryWriter.IsWritten(pkg, code);
        // With no entry the signature is "", so upToDate stays false.
        string sig = entry is null ? "" : LiveryWriter.Signature(entry, null, Library.Bytes(entry.Lb),
            Library.Bytes(entry.LbB), Library.Bytes(entry.BannerPic));
        bool standing = _app.StandingTabs.ContainsKey(code);
        Post("insim.livery", new
        {
            code,
            standing,
            canSetStanding = standing && OwnsStanding(code),
            look = look?.Payload(),
            picturesReady = look == null || look.Ids.All(id => Library.Cached(id) is not null),
            hasPackage = pkg != null,
            written, upToDate = written && entry is not null && entry.WrittenSig == sig,
            entry?.Written,
            running = SimService.RunningSimsNow().Contains("2024"),
            busy = _liveryBusy, problem,
        });
    }

    // The looks to offer: this PC's own pictures and the library.
    private async void OpenLookPicker(string asked)
    {
        string code = CleanCode(asked);
        var mineTask = Library.MineAsync(_installTag);
        var libTask = Library.LibraryAsync();
        var mine = await mineTask;
        var lib = await libTask;
        // Cache every picture on offer, then tell the page they're there.
        System.Threading.Tasks.Task.WhenAll((mine?.pics ?? Array.Empty<LiveryLibrary.Pic>())
                    .Concat(lib ?? Array.Empty<LiveryLibrary.Pic>())
                    .Select(x => Library.EnsureAsync(x.Id)))
              .ContinueWith(_ => Dispatcher.BeginInvoke(() => Post("insim.lookPics", new { code })));
        Post("insim.lookPicker", new
        {
            code, hasMine = mine.HasValue || lib is not null, mine = PicRows(mine?.pics), mineLeft = mine?.left ?? 0,
            lib = PicRows(lib), current = _app.GroupLiveries.TryGetValue(code, out var e) ? e.Look?.Payload() : null,
            standingTabs = _standingOwned.Where(c => !string.Equals(c, code, StringComparison.OrdinalIgnoreCase))
                 .Select(c => new { code = c,
                     look = _app.GroupLiveries.TryGetValue(c, out var l) ? l.Look?.Payload() : null }).ToArray()
        });
    }

    // The page's look picker picked one (or none: ZENSAVIO's own).
    private void SetLook(JsonElement msg)
    {
        string code = CleanCode(Str(msg, "code"));
        if (code.Length == 0) return;
        MarkerLook look = null;
        if (msg.TryGetProperty("look", out var prop)) look = MarkerLook.From(prop);
        bool standing = _app.StandingTabs.ContainsKey(code);
        // A standing group's look is kept on this PC only when its owner sets it here. Anyone else
        // is told why and nothing changes.
        if (standing && !OwnsStanding(code))
        {
            PushLivery(code, "Only its owner sets a standing group's look");
            return;
        }
        var entry = LiveryEntry(code);
        entry.SetLook(look);
        entry.Seen = DateTime.UtcNow;
        SaveApp();
        if (standing)
        {
            // The look is already saved on this PC. A false from SetStandingLook means only that
            // the server did not get it yet.
            if (!_group.SetStandingLook(code, look))
                PushLivery(code, "Not connected to the server: it goes to your members once you are");
        }
        else
        {
            // A found group's leader hands the look on to the group.
            var gs = _group.Snapshot();
            // Only the leader of the group currently joined, under the same code, hands the look
            // on. Anyone else keeps it on this PC only.
            if (gs is not null && gs.Code == code && gs.IsLeader) _group.SetGroupLook(look);
        }
        FetchLookPictures(look, () => PushLivery(code));
        PushLivery(code);
    }

    // The page asked for a picture for one of the markers' two places - the light box,
    // or the thin banner on the gate towers and arches. Only PNG and JPG.
    private void ChoosePicture(string kindKey)
    {
        var kind = LiveryLibrary.KindOf(kindKey);
        if (kind is null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = kind == LiveryLibrary.LightBox
                ? "Choose a picture for the light box: it shows 2 wide to 1 tall, 2048 x 1024 or bigger is crisp"
                : "Choose a banner for the gate towers and the arches: about 8½ wide to 1 tall, 4096 x 480 or bigger is crisp",
            Filter = "Pictures (*.png;*.jpg)|*.png;*.jpg;*.jpeg"
        };
        if (dlg.ShowDialog(this) != true) return;
        byte[] file;
        try
        {
            // Files over 20,000,000 bytes are turned away before they are read into memory.
            if (new FileInfo(dlg.FileName).Length > 20_000_000)
            { Post("insim.picReady", new { kind = kind.Key, problem = "That picture is over 20 MB" }); return; }
            file = File.ReadAllBytes(dlg.FileName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Post("insim.picReady", new { kind = kind.Key, problem = "That picture couldn't be read: " + e.Message }); return; }
        // Preparing a picture is heavy, so it runs off this thread.
        string name = Path.GetFileNameWithoutExtension(dlg.FileName);
        // OnSta runs Prepare on its own thread. The result comes back through the Dispatcher
        // because _picReady and Post belong to the window's thread.
        LiveryWriter.OnSta(() => LiveryLibrary.Prepare(file, kind)).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            // A faulted or cancelled prepare is shown the same way as a picture that prepare
            // turned down.
            var (picReady, problem) = t.IsCompletedSuccessfully ? t.Result : (null, "That picture couldn't be made ready.");
            // A failed prepare sets this to null, so a picture prepared earlier cannot be sent
            // after a later choice failed.
            _picReady = picReady;
            Post("insim.picReady", picReady is null
                ? (object)new { kind = kind.Key, problem }
                : new { kind = kind.Key, name = name.Length > 40 ? name[..40] : name,
                    picReady.Preview, w = picReady.SrcW, h = picReady.SrcH, kindW = kind.W, kindH = kind.H,
                    fillW = picReady.CropW, fillH = picReady.CropH, picReady.Crisp,
                    kb = picReady.Jpeg.Length / 1024 });
            HandBackAfter("making a picture ready");
        }));
    }

    private async void SendPicture(JsonElement msg)
    {
        var pic = _picReady;
        // The send must be for the same kind as the picture last prepared. Otherwise the user has
        // to choose it again.
        if (pic is null || pic.Kind.Key != Str(msg, "kind"))
        {
            Post("insim.picSent", new { ok = false, why = "Choose the picture again" });
            return;
        }
        // The user has to tick that the picture is theirs to use.
        if (!msg.TryGetProperty("owned", out var owned) || owned.ValueKind != JsonValueKind.True)
        { Post("insim.picSent", new { ok = false, why = "Tick that it's yours to use first" }); return; }
        // Only a three-character code is sent with the picture; any other code is sent as "".
        string code = CleanCode(Str(msg, "code"));
        // The name that would label it: 40 characters, no control characters.
        string label = new(((Str(msg, "name") ?? "").Trim()).Where(ch => !char.IsControl(ch)).Take(40).ToArray());
        bool share = msg.TryGetProperty("share", out var sh) && sh.ValueKind == JsonValueKind.True;
        string why = await Library.SendAsync(pic, _installTag, BuildKind(),
            code.Length == 3 ? code : "", label, share, _group.PilotName, VoiceLink.Engine.Version);
        // A failed send keeps the prepared picture so it can be sent again without preparing it
        // afresh.
        if (why is null) _picReady = null;     // a fresh one must be prepared to send it again
        var mine = why is null ? await Library.MineAsync(_installTag) : null;
        Post("insim.picSent", new { ok = why is null, why, mineLeft = mine?.left });
    }

    /// <summary>
    /// The in-sim add-on goes into every sim install found. The work stays off this thread;
    /// then anything it changed is said, and the package is looked up afresh.
    /// </summary>
    private void InSimPutInPlace()
    {
        // The _inSimInstalling flag keeps a second install from starting while one is still
        // running.
        if (!MarkersOffered || _inSimInstalling || _hangar?.Service is not { } svc) return;
        var sims = svc.Installs.ToList();
        bool running = SimService.RunningSimsNow().Contains("2024");
        _inSimInstalling = true;
        System.Threading.Tasks.Task.Run(() => InSimInstall.Ensure(sims, running))
              .ContinueWith(t => Dispatcher.BeginInvoke(() =>
              {
                  _inSimInstalling = false;
                  // Only the first inner exception is reported.
                  if (t.IsFaulted) InSimSay("error", "the in-sim add-on couldn't be put in place: "
                      + t.Exception!.InnerException!.GetType().Name + ": " + t.Exception.InnerException.Message);
                  else if (!String.IsNullOrEmpty(t.Result))
                  {
                      InSimSay("info", t.Result);
                      // LiveryPackage(true) looks the package up afresh, since the install may
                      // have just made or moved it.
                      LiveryPackage(true);
                  }
              }));
    }

    // ---- the group's markers: shared, picked up ----

    private void LookTick()
    {
        if (!MarkersOffered) return;
        if (DateTime.UtcNow - _looksFetchedAt > TimeSpan.FromMinutes(30)) { _looksFetchedAt = DateTime.UtcNow; FetchStandingLooks(); }
        // While a 2024 sim is running nothing is written, and neither is anything while a write is
        // busy. A looks fetch can still start here, because the 30-minute check comes before this
        // return.
        if (_liveryBusy || SimService.RunningSimsNow().Contains("2024")) return;   // updated on the next sim start
        var pkg = LiveryPackage(false);
        if (pkg is null) return;       // no sim to write into
        EnsureLookSlots(pkg);
        if (_liveryBusy) return;
        // Only the looks seen in the last 30 days, newest first, up to LooksInSim of them.
        var cutoff = DateTime.UtcNow.AddDays(-30);
        foreach (var l in _app.GroupLiveries.Values.Where(x => x.Seen is { } s && s > cutoff && CleanCode(x.Code).Length > 0)
                            .OrderByDescending(x => x.Seen).Take(LooksInSim).ToList())
        {
            var look = l.Look;
            // A look with pictures still being fetched is skipped for now. It is written on a
            // later tick, once every picture is cached, so the signature never covers a picture
            // that is not there yet.
            if (look is not null && look.Ids.Any(id => Library.Cached(id) is null))
            { FetchLookPictures(look); continue; }
            // The pictures are part of the signature: a look whose pictures changed is written again.
            var lbl = Library.Bytes(l.Lb);
            var lblB = Library.Bytes(l.LbB);
            var banner = Library.Bytes(l.BannerPic);
            // The first look that has no signature or is not yet in the package gets written, and
            // then the tick returns. Only one write is ever started per tick, and _liveryBusy
            // holds off the next tick until it is done.
            if (l.WrittenSig != LiveryWriter.Signature(l, null, lbl, lblB, banner) || !LiveryWriter.IsWritten(pkg, l.Code))
            { WriteLook(pkg, l, lbl, lblB, banner); return; }
        }
    }

    // Once in a while: read the standing groups' looks from the server.
    private async void FetchStandingLooks()
    {
        foreach (var code in _app.StandingTabs.Keys.ToList())
        {
            // `shared`: whether the server answered about THIS code.
            var (shared, next) = await Library.LookAsync(code);
            // No answer: keep what was read before.
            if (shared != true) continue;
            var l = LiveryEntry(code);
            l.Seen = DateTime.UtcNow;
            // Equals on MarkerLook decides whether the look changed. A null next means ZENSAVIO's
            // own look.
            if (!Equals(l.Look, next))     // a look picked on another PC arrives too
            {
                l.SetLook(next);
                InSimSay("info", $"look {code}: from the server, " + (next == null ? "ZENSAVIO's own" : string.Join(", ", next.Ids)));
            }
            FetchLookPictures(next);
        }
        SaveApp();
    }

    private void WriteLook(string pkg, GroupLivery l, byte[] lb, byte[] lbB, byte[] banner)
    {
        string resources = Path.Combine(AppContext.BaseDirectory, "resources");
        string code = l.Code.ToUpperInvariant();
        _liveryBusy = true;
        LiveryWriter.OnSta(() => LiveryWriter.Write(pkg, l, null, resources, (lv, t) => InSimSay(lv, t), lb, lbB, banner))
              .ContinueWith(t => Dispatcher.BeginInvoke(() =>
              {
                  _liveryBusy = false;
                  if (t.IsFaulted)
                  {
                      var e = t.Exception!.InnerException!;
                      InSimSay("error", $"look {code}: writing into the sim failed: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
                      // On a fault the signature is stored anyway. LookTick then does not retry
                      // the same look and pictures on every tick; a changed look or changed
                      // pictures give a new signature and it is tried again.
                      l.WrittenSig = LiveryWriter.Signature(l, null, lb, lbB, banner);
                  }
                  else if (!t.Result.Ok)
                  {
                      // When the writer refuses, WrittenSig is left as it was, so the same look is
                      // tried again on a later tick.
                      InSimSay("warn", $"look {code}: not written: " + t.Result.Problem);
                  }
                  else
                  {
                      l.Written = DateTime.UtcNow;
                      l.WrittenSig = LiveryWriter.Signature(l, null, lb, lbB, banner);
                      InSimSay("info", $"look {code}: put into the sim");
                  }
                  SaveApp();
                  // Whatever was noted as written is dropped after each write, so it is worked out
                  // again from the package.
                  _liveryWritten.Clear();
                  PushLivery(code);
                  HandBackAfter($"writing look {code}");
              }));
    }

    // After a big job, hand memory back - but not in the middle of a flight.
    private void HandBackAfter(string what)
    {
        var trim = _trim;
        // Memory is not handed back during a flight while the sim is connected. In all other cases
        // it is.
        if (trim is null || _sim.Connected && _sim.InFlight) return;
        System.Threading.Tasks.Task.Run(() => trim.AfterBigJob(what));
    }

    // ---- the kit's own page ----

    // The page's look pictures, served from the picture cache.
    private async void OnLiveryPicture(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Requests outside LiveryPictureHost are left alone for other handlers. Only requests to
        // this host take a deferral.
        if (sender is not CoreWebView2 core || !e.Request.Uri.StartsWith(LiveryPictureHost, StringComparison.OrdinalIgnoreCase)) return;
        var deferral = e.GetDeferral();
        try
        {
            string path = new Uri(e.Request.Uri).AbsolutePath.Trim('/');
            // A trailing ".jpg" is dropped before the id is cleaned. An id that does not clean up
            // gets a 404.
            string id = MarkerLook.CleanId(path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? path[..^4] : path);
            string file = id is null ? null : await Library.EnsureAsync(id);
            byte[] bytes = file is null ? null : await System.Threading.Tasks.Task.Run<byte[]>(() =>
            {
                try { return File.ReadAllBytes(file); }
                catch (IOException) { return null; }
            });
            e.Response = bytes is null
                ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                : core.Environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK",
                    "Content-Type: image/jpeg\r\nCache-Control: max-age=604800");
        }
        catch (Exception) when (Web is null)
        {
            // the window is gone
        }
        catch (Exception ex)
        {
            InSimSay("warn", "a look's picture couldn't be shown: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // The deferral is completed on every path, including failures, so the page's request
            // never hangs.
            CompleteQuietly(deferral);
        }
    }

    // The widget wheel's tiles, written into the in-sim package for Flow.
    private void WriteFlow(bool fresh = false)
    {
        if (!InSimModule.MailboxRead) return;
        var (all, overlays, sets) = _widgets.FlowTiles();
        string pkg = LiveryPackage(fresh);
        if (pkg is null)
        {
            // The message is shown only when there is something to write. With no tiles it stays
            // empty.
            _widgets.FlowWritten = all || overlays.Count > 0 || sets.Count > 0
                ? "ZENSAVIO's in-sim package isn't in MSFS 2024's Community folder, so the tiles can't be written yet"
                : "";
            return;
        }
        try
        {
            string content = FlowWriter.Build(all, overlays, sets, Path.Combine(AppContext.BaseDirectory, "resources"));
            // A false from FlowWriter.Write leaves FlowWritten as it was and says nothing.
            if (!FlowWriter.Write(pkg, content)) return;
            // "All overlays" counts as one tile. For example, all=true with 2 overlays and 1 set
            // gives 4 tiles.
            int tiles = (all ? 1 : 0) + overlays.Count + sets.Count;
            InSimSay("info", $"Flow tiles written into the package: {tiles} ({overlays.Count} overlays, {sets.Count} sets{(all ? ", All overlays" : "")})");
            _widgets.FlowWritten = tiles != 0
                ? $"{tiles} tile{(tiles == 1 ? "" : "s")} written {DateTime.Now:HH:mm}. Flow lists them under Community widgets from the next sim start"
                : "No tiles on the wheel";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _widgets.FlowWritten = "The tiles couldn't be written: " + ex.Message;
            InSimSay("warn", "Flow tiles: writing failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // ---- the link's own card in the sim's screens ----

    private static bool InSimUiOffered => true;

    private void UiSay(string level, string text)
    { // the diagnostic source this card writes to: its notes are labelled for what they are
        _voice.Say(level, $"insim: {text}");
    }

    private void InSimUiStart()
    {
        if (!InSimUiOffered) return;
        _insimUi = new InSimUi(() => _sim, (level, text) => UiSay(level, text),
            (type, payload) => Dispatcher.BeginInvoke(() =>
            {
                if (type is "toast") Post("app.toast", payload);
                else Post("insim.ui" + char.ToUpperInvariant(type[0]) + type[1..], payload);
            }));
        // Standing replies and the add-on's errors reach the card.
        _group.StandingReply += NoteUiClub;
        // When no card has been made, the answer is "".
        _health.AddonErrorNear = at => _insimUi?.ErrorNear(at) ?? "";
        // Let the window finish starting before the card is put in place.
        Dispatcher.BeginInvoke(InSimUiPlace, DispatcherPriority.Background);
    }

    // The card goes into every sim install found, off this thread.
    private void InSimUiPlace()
    {
        if (_insimUi is null || _insimUiBusy || _hangar?.Service is not { } svc) return;
        var sims = svc.Installs.ToList();
        bool running = SimService.RunningSimsNow().Contains("2024");
        // The card is switched on only when the user has it on and health allows it. Ensure is
        // still run with on=false, so it can also switch the card off.
        bool on = _app.InSimUiOn && _health.Allowed;
        _insimUiBusy = true;
        System.Threading.Tasks.Task.Run(() => InSimUi.Ensure(sims, running, on))
              .ContinueWith(t => Dispatcher.BeginInvoke(() =>
              {
                  _insimUiBusy = false;
                  if (t.IsFaulted)
                  {
                      var e = t.Exception!.InnerException!;
                      UiSay("error", "ZENSAVIO's card in the sim's screens couldn't be put in place: "
                          + e.GetType().Name + ": " + e.Message);
                  }
                  else if (!String.IsNullOrEmpty(t.Result))
                  {
                      UiSay("info", t.Result);
                      // The card's state is pushed again only when Ensure reports that it changed
                      // something.
                      PushInSimUi();
                  }
              }));
    }
}
