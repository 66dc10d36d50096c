// One ZENSAVIO overlay set on, or off when it's the one on: __ID__ is its id, __NAME__ its name.
run(() => { zensavio(6, __ID__); return false; });
info(() => __NAME__ + " set");
