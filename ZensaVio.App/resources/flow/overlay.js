// One ZENSAVIO overlay on or off: __ID__ is its id, __NAME__ its name.
run(() => { zensavio(5, __ID__); return false; });
info(() => __NAME__);
