// Every ZENSAVIO overlay on or off, as the overlay key does.
run(() => { zensavio(2, 0); return false; });
info(() => "ZENSAVIO overlays");
