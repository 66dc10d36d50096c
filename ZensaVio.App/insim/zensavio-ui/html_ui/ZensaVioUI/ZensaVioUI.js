// ZENSAVIO's card. The app writes data.json and then moves L:ZENSAVIO_UI_SEQ on; it says whether
// the player is flying in L:ZENSAVIO_UI_FLYING. The card beats in L:ZENSAVIO_UI_HB and sends short
// JSON messages, one at a time, as InSimUi reads them: L:ZENSAVIO_UI_OUT (the message's number),
// LEN, SUM and six bytes a slot in D0..D31, sent again until L:ZENSAVIO_UI_ACK names it.
(function () {
  const SLOTS = 32, BYTES = 6;
  const get = (n) => SimVar.GetSimVarValue("L:ZENSAVIO_UI_" + n, "number") || 0;
  const set = (n, v) => SimVar.SetSimVarValue("L:ZENSAVIO_UI_" + n, "number", v);
  const line = document.getElementById("zensavio-line");
  let seq = 0, session = "", flying = -1, out = 0, queue = [], sending = null;
  const stalls = {}, errors = {};

  // The message as bytes, its slots and its position-weighted sum over all 192 bytes.
  function post(m) {
    m.ss = session;
    m.t = Math.floor(Date.now() / 1000);
    const text = unescape(encodeURIComponent(JSON.stringify(m)));
    if (text.length > SLOTS * BYTES) return;
    queue.push(text);
  }

  function next() {
    if (sending && get("ACK") === sending.out) sending = null;
    if (!sending && queue.length) sending = { out: ++out, text: queue.shift() };
    if (!sending) return;
    const t = sending.text;
    let sum = 0;
    for (let s = 0; s < SLOTS; s++) {
      let v = 0, mul = 1;
      for (let k = 0; k < BYTES; k++) {
        const i = s * BYTES + k, b = i < t.length ? t.charCodeAt(i) : 0;
        v += b * mul; mul *= 256;
        sum = (sum + b * (i + 1)) % 65521;
      }
      set("D" + s, v);
    }
    set("LEN", t.length);
    set("SUM", sum);
    set("OUT", sending.out);
  }

  function read() {
    fetch("data.json", { cache: "no-store" }).then(r => r.json()).then(d => {
      session = d.session || session;
      line.textContent = d.flying ? "flying" : "in the menus";
    }).catch(() => {});
  }

  // Frames that came late, counted where they happened.
  let last = 0;
  function frame(now) {
    const gap = last ? now - last : 0;
    last = now;
    if (gap >= 250) {
      const where = flying === 1 ? "In flight" : "In the menus";
      const s = stalls[where] || (stalls[where] = { a: 0, b: 0, x: 0 });
      s.a++; if (gap >= 2000) s.b++; s.x = Math.max(s.x, Math.round(gap));
      post({ k: "s", w: where, a: s.a, b: s.b, x: s.x });
    }
    requestAnimationFrame(frame);
  }
  requestAnimationFrame(frame);

  window.addEventListener("error", (e) => {
    const from = (e.filename || "A script").split("/").pop();
    errors[from] = (errors[from] || 0) + 1;
    post({ k: "e", g: from, n: errors[from], m: String(e.message || "") });
  });

  let beat = 0;
  setInterval(() => {
    set("HB", ++beat);
    const s = get("SEQ");
    if (s !== seq) { seq = s; read(); }
    const f = get("FLYING") ? 1 : 0;
    if (f !== flying) { flying = f; post({ k: "w", f: f }); }
    next();
  }, 500);
})();
