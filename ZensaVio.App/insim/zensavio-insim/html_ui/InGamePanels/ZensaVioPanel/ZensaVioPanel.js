// ZENSAVIO's panel. The app writes its state into the mailbox (L:ZENSAVIO_SEQ, L:ZENSAVIO_LEN and
// six bytes a slot in L:ZENSAVIO_D0...), and the panel answers with a command: its number in
// L:ZENSAVIO_CMD_ID, its argument in L:ZENSAVIO_CMD_ARG, then L:ZENSAVIO_CMD moved on.
// L:ZENSAVIO_OPEN says the panel is open. The numbers are InSimModule's Cmd* constants.
(function () {
  const CMD = { hello: 1, overlays: 2, set: 3, mute: 4, beacons: 7, pingHere: 8 };
  const get = (n) => SimVar.GetSimVarValue("L:ZENSAVIO_" + n, "number") || 0;
  const set = (n, v) => SimVar.SetSimVarValue("L:ZENSAVIO_" + n, "number", v);
  const $ = (id) => document.getElementById(id);
  let seq = -1, state = null, busy = Promise.resolve();

  // One command at a time, each after the last has been written.
  function send(cmd, arg) {
    busy = busy.then(() => set("CMD_ID", cmd)).then(() => set("CMD_ARG", arg || 0))
      .then(() => set("CMD", get("CMD") + 1)).catch(() => {});
  }

  // Six bytes a slot, the first lowest; the text is UTF-8.
  function read(len) {
    let bytes = "";
    for (let i = 0; i < len; i += 6) {
      let v = get("D" + i / 6);
      for (let k = 0; k < 6 && i + k < len; k++) { bytes += String.fromCharCode(v % 256); v = Math.floor(v / 256); }
    }
    try { return JSON.parse(decodeURIComponent(escape(bytes))); } catch (e) { return null; }
  }

  function draw() {
    const s = state;
    $("wait").hidden = !!s;
    $("live").hidden = !s;
    if (!s) return;
    $("code").textContent = s.code ? s.code + " · " + s.pilots + " pilots" : "";
    $("overlays").textContent = s.on ? "Overlays on" : "Overlays off";
    $("overlays").className = s.on ? "on" : "";
    $("mute").textContent = s.voice === null ? "Voice not set up" : s.voice ? "Voice on" : "Voice off";
    $("mute").className = s.voice ? "on" : "";
    $("beacons").textContent = s.beacons ? "Markers shown" : "Markers hidden";
    $("beacons").className = s.beacons ? "on" : "";
    const sets = $("sets");
    sets.innerHTML = "";
    s.sets.forEach((name, i) => {
      const b = document.createElement("button");
      b.textContent = name;
      if (s.set.split(",").indexOf(name) >= 0) b.className = "on";
      b.onclick = () => send(CMD.set, i);
      sets.appendChild(b);
    });
    $("pingLine").textContent = s.ping ? "Ping from " + s.ping.by : "";
    const t = s.target;
    $("target").textContent = t ? "Target " + t.icao + " " + t.end + (t.nm !== null ? " · " + t.nm + " nm" : "") +
      " · " + Math.floor(t.left / 60) + ":" + ("0" + t.left % 60).slice(-2) + " left" +
      (t.best.length ? " · best " + t.best[0][0] + " " + t.best[0][1] + " m" : "") : "";
    $("race").textContent = s.race ? "Next: " + s.race : "";
  }

  $("overlays").onclick = () => send(CMD.overlays);
  $("mute").onclick = () => send(CMD.mute);
  $("beacons").onclick = () => send(CMD.beacons);
  $("ping").onclick = () => send(CMD.pingHere, 0);

  set("OPEN", 1);
  send(CMD.hello);
  window.addEventListener("unload", () => set("OPEN", 0));
  setInterval(() => {
    const now = get("SEQ");
    if (now === seq || now === 0) return;
    seq = now;
    const m = read(get("LEN"));
    if (m && m.k === "state") { state = m; draw(); }
  }, 250);
  draw();
})();
