/*
 * STAND-IN for the flight simulator's SimConnect client library (SimConnect.dll). It is not the
 * simulator and not its library: it lets ZensaVio's sim link (ZensaVio.Sim) run on a machine
 * without the simulator. Built with gcc into native/msfs2024/SimConnect.dll (an ELF shared
 * object) beside the binaries that load it, it exports the SimConnect_* calls SimConnectLibrary
 * binds, keeps the data definitions, requests, subscriptions and facility definitions it is
 * given, and answers them on their periods with the binary messages SimService parses: OPEN
 * first, then SIMOBJECT_DATA, system state, events, facility data and facility lists. Every value
 * comes from a small flight described in the file that the environment variable
 * ZENSAVIO_SIM_FLIGHT names, read at SimConnect_Open (no file: the open fails, as a sim that does
 * not accept connections yet). Calls it does not model answer S_OK and do nothing.
 *
 * The flight file, one statement a line ('#' starts a comment):
 *   NAME = VALUE            a simulation variable (or an L: var, or a system state such as Sim or
 *                           Pause), numeric when VALUE is a number, else a string
 *   at SECONDS              the variables after it take effect that many seconds after the open
 *   facility TYPE ID REGION a facility (AIRPORT, VOR, NDB, WAYPOINT); its fields follow as NAME =
 *                           VALUE lines
 *   facility TYPE           a part of the last facility with an ident (RUNWAY, FREQUENCY, ...)
 * A subscribed system event fires when the variable of its name changes. When the environment
 * variable ZENSAVIO_SIM_JOURNAL names a file, each event transmitted and value set is appended
 * to it as "event NAME DATA..." or "set NAME VALUE".
 */
#define _GNU_SOURCE
#include <locale.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define FRAME_S (1.0 / 30)

enum { RECV_OPEN = 2, RECV_EVENT = 4, RECV_SIMOBJECT_DATA = 8, RECV_ASSIGNED_OBJECT_ID = 12, RECV_SYSTEM_STATE = 15,
       RECV_AIRPORT_LIST = 18, RECV_VOR_LIST = 19, RECV_NDB_LIST = 20, RECV_WAYPOINT_LIST = 21,
       RECV_FACILITY_DATA = 28, RECV_FACILITY_DATA_END = 29 };
enum { PERIOD_NEVER = 0, PERIOD_ONCE = 1, PERIOD_VISUAL_FRAME = 2, PERIOD_SIM_FRAME = 3, PERIOD_SECOND = 4 };
enum { FLAG_CHANGED = 1 };
enum { IDENT_LEN = 9 };   /* the facility lists' ident length of the 2024 library */

typedef struct { double t; char name[96]; double num; char str[256]; int is_str; } Entry;
typedef struct { char name[40]; double num; char str[64]; } Field;
typedef struct { char type[32], ident[16], region[8]; int parent, nfields; Field fields[24]; } Fac;
typedef struct { uint32_t def; char name[96]; int type; } Datum;
typedef struct { uint32_t req, def, obj, flags, interval; int period, sent; double last; unsigned char *prev; uint32_t prevlen; } Req;
typedef struct { uint32_t id; char name[64]; } Named;
typedef struct { uint32_t id; char name[64]; double last; } Sub;
typedef struct { uint32_t def; char tok[64]; } Tok;

#define MAXQ 4096
typedef struct {
    struct timespec opened;
    Entry entries[4096]; int nentries;
    Fac facs[256]; int nfacs;
    Datum datums[4096]; int ndatums;
    Req reqs[512]; int nreqs;
    Named events[512]; int nevents;
    Sub subs[64]; int nsubs;
    Tok toks[2048]; int ntoks;
    unsigned char *queue[MAXQ]; int qhead, qtail;
    unsigned char *handed;
    uint32_t packet, next_object;
} Conn;

/* ---- the flight ------------------------------------------------------------------------- */

static double now_s(Conn *c) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (t.tv_sec - c->opened.tv_sec) + (t.tv_nsec - c->opened.tv_nsec) / 1e9;
}

static char *trim(char *s) {
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

/* Numbers are read and written the same in every locale. */
static locale_t c_locale(void) {
    static locale_t c;
    if (!c) c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    return c;
}

static int parse_num(const char *s, double *out) {
    char *end;
    if (!*s) return 0;
    *out = strtod_l(s, &end, c_locale());
    return *end == 0;
}

static Entry *add_entry(Conn *c, double t, const char *name, const char *value) {
    if (c->nentries >= 4096) return NULL;
    Entry *e = &c->entries[c->nentries++];
    e->t = t;
    snprintf(e->name, sizeof e->name, "%s", name);
    e->is_str = !parse_num(value, &e->num);
    snprintf(e->str, sizeof e->str, "%s", value);
    return e;
}

/* The value of a variable at time t: the latest entry at or before t, the later one on a tie. */
static Entry *lookup(Conn *c, const char *name, double t) {
    Entry *best = NULL;
    for (int i = 0; i < c->nentries; i++) {
        Entry *e = &c->entries[i];
        if (e->t <= t && strcasecmp(e->name, name) == 0 && (!best || e->t >= best->t)) best = e;
    }
    return best;
}

static int load_flight(Conn *c, const char *path) {
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return 0;
    char line[512];
    double t = 0;
    Fac *fac = NULL;
    int top = -1;
    while (fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == 0 || *s == '#') continue;
        if (strncmp(s, "at ", 3) == 0) { t = atof(s + 3); fac = NULL; continue; }
        if (strncmp(s, "facility ", 9) == 0) {
            if (c->nfacs >= 256) { fac = NULL; continue; }
            fac = &c->facs[c->nfacs];
            memset(fac, 0, sizeof *fac);
            int n = sscanf(s + 9, "%31s %15s %7s", fac->type, fac->ident, fac->region);
            fac->parent = n >= 2 ? -1 : top;
            if (n >= 2) top = c->nfacs;
            c->nfacs++;
            continue;
        }
        if (!(eq = strchr(s, '='))) continue;
        *eq = 0;
        char *name = trim(s), *value = trim(eq + 1);
        if (fac) {
            if (fac->nfields >= 24) continue;
            Field *fl = &fac->fields[fac->nfields++];
            snprintf(fl->name, sizeof fl->name, "%s", name);
            snprintf(fl->str, sizeof fl->str, "%s", value);
            if (!parse_num(value, &fl->num)) fl->num = 0;
        } else add_entry(c, t, name, value);
    }
    fclose(f);
    return 1;
}

static void journal(const char *fmt, const char *name, const uint32_t *data, int n, double value) {
    const char *path = getenv("ZENSAVIO_SIM_JOURNAL");
    FILE *f = path ? fopen(path, "a") : NULL;
    if (!f) return;
    locale_t was = uselocale(c_locale());
    fprintf(f, fmt, name);
    for (int i = 0; i < n; i++) fprintf(f, " %u", data[i]);
    if (n < 0) fprintf(f, " %.17g", value);
    fputc('\n', f);
    uselocale(was);
    fclose(f);
}

/* ---- messages ----------------------------------------------------------------------------- */

static unsigned char *message(uint32_t id, uint32_t size) {
    unsigned char *m = calloc(1, size);
    memcpy(m, &size, 4);
    uint32_t version = 1;
    memcpy(m + 4, &version, 4);
    memcpy(m + 8, &id, 4);
    return m;
}

static void put32(unsigned char *m, uint32_t at, uint32_t v) { memcpy(m + at, &v, 4); }

/* Text into a zeroed field of n bytes, cut to leave its NUL. */
static void put_text(unsigned char *field, const char *s, size_t n) { memcpy(field, s, strnlen(s, n - 1)); }

static void push(Conn *c, unsigned char *m) {
    if ((c->qtail + 1) % MAXQ == c->qhead) { free(m); return; }
    c->queue[c->qtail] = m;
    c->qtail = (c->qtail + 1) % MAXQ;
}

static uint32_t datum_size(int type) {
    switch (type) {
        case 1: case 3: return 4;          /* INT32, FLOAT32 */
        case 2: case 4: case 5: return 8;  /* INT64, FLOAT64, STRING8 */
        case 6: return 32;
        case 7: return 64;
        case 8: return 128;
        case 9: return 256;
        default: return 8;
    }
}

/* One definition's values, packed in its datums' order, at time t. */
static uint32_t pack_def(Conn *c, uint32_t def, double t, unsigned char *out, uint32_t room) {
    uint32_t len = 0;
    for (int i = 0; i < c->ndatums; i++) {
        Datum *d = &c->datums[i];
        if (d->def != def) continue;
        uint32_t n = datum_size(d->type);
        if (len + n > room) break;
        Entry *e = lookup(c, d->name, t);
        double v = e && !e->is_str ? e->num : 0;
        memset(out + len, 0, n);
        if (d->type >= 5 && d->type <= 9) { if (e) put_text(out + len, e->str, n); }
        else if (d->type == 1) { int32_t x = (int32_t)v; memcpy(out + len, &x, 4); }
        else if (d->type == 2) { int64_t x = (int64_t)v; memcpy(out + len, &x, 8); }
        else if (d->type == 3) { float x = (float)v; memcpy(out + len, &x, 4); }
        else memcpy(out + len, &v, 8);
        len += n;
    }
    return len;
}

static int due(Req *r, double t) {
    switch (r->period) {
        case PERIOD_ONCE: return !r->sent;
        case PERIOD_SECOND: return !r->sent || t - r->last >= 1.0 * (r->interval + 1);
        case PERIOD_VISUAL_FRAME: case PERIOD_SIM_FRAME: return !r->sent || t - r->last >= FRAME_S * (r->interval + 1);
        default: return 0;
    }
}

/* Queues what has come due: data requests on their periods, then events whose variable changed. */
static void pump(Conn *c) {
    double t = now_s(c);
    unsigned char data[16384];
    for (int i = 0; i < c->nreqs; i++) {
        Req *r = &c->reqs[i];
        if (!due(r, t)) continue;
        uint32_t len = pack_def(c, r->def, t, data, sizeof data);
        int same = r->sent && r->prev && r->prevlen == len && memcmp(r->prev, data, len) == 0;
        r->sent = 1;
        r->last = t;
        if ((r->flags & FLAG_CHANGED) && same) continue;
        free(r->prev);
        r->prev = malloc(len ? len : 1);
        memcpy(r->prev, data, len);
        r->prevlen = len;
        unsigned char *m = message(RECV_SIMOBJECT_DATA, 40 + len);
        put32(m, 12, r->req); put32(m, 16, r->obj); put32(m, 20, r->def);
        put32(m, 32, 1); put32(m, 36, 1);
        memcpy(m + 40, data, len);
        push(c, m);
    }
    for (int i = 0; i < c->nsubs; i++) {
        Entry *e = lookup(c, c->subs[i].name, t);
        if (!e || e->is_str || e->num == c->subs[i].last) continue;
        c->subs[i].last = e->num;
        unsigned char *m = message(RECV_EVENT, 24);
        put32(m, 16, c->subs[i].id); put32(m, 20, (uint32_t)e->num);
        push(c, m);
    }
}

/* ---- facilities ----------------------------------------------------------------------------- */

static const char *field_text(Fac *f, const char *name, double *num) {
    for (int i = 0; i < f->nfields; i++)
        if (strcasecmp(f->fields[i].name, name) == 0) { *num = f->fields[i].num; return f->fields[i].str; }
    *num = 0;
    return "";
}

/* A facility field's type and size: 'd' double, 'f' float, 's' text, else 'i' int32. */
static char field_type(const char *object, const char *name, uint32_t *size) {
    static const char *doubles[] = { "LATITUDE", "LONGITUDE", "ALTITUDE", 0 };
    static const char *floats[] = { "HEADING", "LENGTH", "WIDTH", "PATTERN_ALTITUDE", "TRANSITION_ALTITUDE", "TRANSITION_LEVEL",
                                    "MAGVAR", "ANGLE", "LOCALIZER", "GLIDE_SLOPE", "RADIUS", "BIAS_X", "BIAS_Z", "SLOPE", 0 };
    for (int i = 0; doubles[i]; i++) if (!strcmp(name, doubles[i])) { *size = 8; return 'd'; }
    for (int i = 0; floats[i]; i++) if (!strcmp(name, floats[i])) { *size = 4; return 'f'; }
    if (strstr(name, "_ILS_ICAO") || strstr(name, "_ILS_REGION")) { *size = 8; return 's'; }
    if (!strcmp(name, "NAME") && strcmp(object, "TAXI_PARKING") != 0) { *size = strcmp(object, "TAXI_NAME") ? 64 : 32; return 's'; }
    *size = 4;
    return 'i';
}

static int skip_block(Tok **toks, int n, int p) {
    for (int depth = 0; p < n; p++) {
        if (!strncmp(toks[p]->tok, "OPEN ", 5)) depth++;
        else if (!strncmp(toks[p]->tok, "CLOSE ", 6) && --depth == 0) return p + 1;
    }
    return n;
}

/* Sends one facility's record (the fields at its level), then each of its parts the block opens. */
static int walk(Conn *c, Tok **toks, int n, int p, int fi, uint32_t req) {
    Fac *f = &c->facs[fi];
    unsigned char data[2048];
    uint32_t len = 0;
    int q = p;
    while (q < n && strncmp(toks[q]->tok, "CLOSE ", 6)) {
        if (!strncmp(toks[q]->tok, "OPEN ", 5)) { q = skip_block(toks, n, q); continue; }
        uint32_t size;
        double num;
        char type = field_type(f->type, toks[q]->tok, &size);
        const char *text = field_text(f, toks[q]->tok, &num);
        if (len + size > sizeof data) break;
        memset(data + len, 0, size);
        if (type == 'd') memcpy(data + len, &num, 8);
        else if (type == 'f') { float x = (float)num; memcpy(data + len, &x, 4); }
        else if (type == 's') put_text(data + len, text, size);
        else { int32_t x = (int32_t)num; memcpy(data + len, &x, 4); }
        len += size;
        q++;
    }
    if (len > 0) {
        unsigned char *m = message(RECV_FACILITY_DATA, 40 + len);
        put32(m, 12, req); put32(m, 16, req);
        memcpy(m + 40, data, len);
        push(c, m);
    }
    for (int r = p; r < q;) {
        if (strncmp(toks[r]->tok, "OPEN ", 5)) { r++; continue; }
        for (int j = 0; j < c->nfacs; j++)
            if (c->facs[j].parent == fi && !strcmp(c->facs[j].type, toks[r]->tok + 5)) walk(c, toks, n, r + 1, j, req);
        r = skip_block(toks, n, r);
    }
    return q + 1;
}

/* ---- the exports ---------------------------------------------------------------------------- */

EXPORT int32_t SimConnect_Open(void **handle, const char *name, void *hwnd, uint32_t user_event, void *event, uint32_t config) {
    (void)hwnd; (void)user_event; (void)event; (void)config;
    Conn *c = calloc(1, sizeof *c);
    if (!c || !load_flight(c, getenv("ZENSAVIO_SIM_FLIGHT"))) { free(c); *handle = NULL; return E_FAIL; }
    clock_gettime(CLOCK_MONOTONIC, &c->opened);
    c->next_object = 1000;
    unsigned char *m = message(RECV_OPEN, 308);
    put_text(m + 12, "SimConnect stand-in", 256);
    push(c, m);
    journal("open %s", name ? name : "", NULL, 0, 0);
    *handle = c;
    return S_OK;
}

EXPORT int32_t SimConnect_Close(Conn *c) {
    if (!c) return E_FAIL;
    while (c->qhead != c->qtail) { free(c->queue[c->qhead]); c->qhead = (c->qhead + 1) % MAXQ; }
    for (int i = 0; i < c->nreqs; i++) free(c->reqs[i].prev);
    free(c->handed);
    free(c);
    return S_OK;
}

EXPORT int32_t SimConnect_GetNextDispatch(Conn *c, unsigned char **data, uint32_t *size) {
    free(c->handed);
    c->handed = NULL;
    if (c->qhead == c->qtail) pump(c);
    if (c->qhead == c->qtail) { *data = NULL; *size = 0; return E_FAIL; }
    c->handed = c->queue[c->qhead];
    c->qhead = (c->qhead + 1) % MAXQ;
    *data = c->handed;
    memcpy(size, c->handed, 4);
    return S_OK;
}

EXPORT int32_t SimConnect_GetLastSentPacketID(Conn *c, uint32_t *id) { *id = c->packet; return S_OK; }

EXPORT int32_t SimConnect_AddToDataDefinition(Conn *c, uint32_t def, const char *name, const char *units, int type, float epsilon, uint32_t datum) {
    (void)units; (void)epsilon; (void)datum;
    c->packet++;
    if (c->ndatums >= 4096) return E_FAIL;
    Datum *d = &c->datums[c->ndatums++];
    d->def = def;
    d->type = type;
    snprintf(d->name, sizeof d->name, "%s", name);
    return S_OK;
}

EXPORT int32_t SimConnect_ClearDataDefinition(Conn *c, uint32_t def) {
    c->packet++;
    int k = 0;
    for (int i = 0; i < c->ndatums; i++) if (c->datums[i].def != def) c->datums[k++] = c->datums[i];
    c->ndatums = k;
    return S_OK;
}

EXPORT int32_t SimConnect_RequestDataOnSimObject(Conn *c, uint32_t req, uint32_t def, uint32_t obj, int period,
                                                 uint32_t flags, uint32_t origin, uint32_t interval, uint32_t limit) {
    (void)origin; (void)limit;
    c->packet++;
    int i = 0;
    while (i < c->nreqs && c->reqs[i].req != req) i++;
    if (i == c->nreqs && c->nreqs >= 512) return E_FAIL;
    Req *r = &c->reqs[i];
    free(i < c->nreqs ? r->prev : NULL);
    if (period == PERIOD_NEVER) { if (i < c->nreqs) c->reqs[i] = c->reqs[--c->nreqs]; return S_OK; }
    if (i == c->nreqs) c->nreqs++;
    *r = (Req){ req, def, obj, flags, interval, period, 0, 0, NULL, 0 };
    return S_OK;
}

EXPORT int32_t SimConnect_SetDataOnSimObject(Conn *c, uint32_t def, uint32_t obj, uint32_t flags, uint32_t count, uint32_t unit, const unsigned char *data) {
    (void)flags; (void)count;
    c->packet++;
    if (obj != 0) return S_OK;   /* placed objects are not modelled */
    uint32_t at = 0;
    for (int i = 0; i < c->ndatums; i++) {
        Datum *d = &c->datums[i];
        if (d->def != def) continue;
        uint32_t n = datum_size(d->type);
        if (at + n > unit) break;
        if (d->type == 4) {
            double v;
            memcpy(&v, data + at, 8);
            Entry *e = add_entry(c, now_s(c), d->name, "");
            if (e) { e->num = v; e->is_str = 0; }
            journal("set %s", d->name, NULL, -1, v);
        }
        at += n;
    }
    return S_OK;
}

static const char *event_name(Conn *c, uint32_t id) {
    for (int i = 0; i < c->nevents; i++) if (c->events[i].id == id) return c->events[i].name;
    return NULL;
}

EXPORT int32_t SimConnect_MapClientEventToSimEvent(Conn *c, uint32_t id, const char *name) {
    c->packet++;
    if (c->nevents >= 512) return E_FAIL;
    c->events[c->nevents].id = id;
    snprintf(c->events[c->nevents++].name, 64, "%s", name ? name : "");
    return S_OK;
}

EXPORT int32_t SimConnect_TransmitClientEvent(Conn *c, uint32_t obj, uint32_t id, uint32_t data, uint32_t group, uint32_t flags) {
    (void)obj; (void)group; (void)flags;
    c->packet++;
    const char *name = event_name(c, id);
    if (name) journal("event %s", name, &data, 1, 0);
    return S_OK;
}

EXPORT int32_t SimConnect_TransmitClientEvent_EX1(Conn *c, uint32_t obj, uint32_t id, uint32_t group, uint32_t flags,
                                                  uint32_t d0, uint32_t d1, uint32_t d2, uint32_t d3, uint32_t d4) {
    (void)obj; (void)group; (void)flags;
    c->packet++;
    uint32_t data[5] = { d0, d1, d2, d3, d4 };
    const char *name = event_name(c, id);
    if (name) journal("event %s", name, data, 5, 0);
    return S_OK;
}

EXPORT int32_t SimConnect_SubscribeToSystemEvent(Conn *c, uint32_t id, const char *name) {
    c->packet++;
    if (c->nsubs >= 64) return E_FAIL;
    Sub *s = &c->subs[c->nsubs++];
    s->id = id;
    snprintf(s->name, sizeof s->name, "%s", name);
    Entry *e = lookup(c, name, now_s(c));
    s->last = e && !e->is_str ? e->num : 0;
    return S_OK;
}

EXPORT int32_t SimConnect_UnsubscribeFromSystemEvent(Conn *c, uint32_t id) {
    c->packet++;
    for (int i = 0; i < c->nsubs; i++) if (c->subs[i].id == id) { c->subs[i--] = c->subs[--c->nsubs]; }
    return S_OK;
}

EXPORT int32_t SimConnect_RequestSystemState(Conn *c, uint32_t req, const char *state) {
    c->packet++;
    Entry *e = lookup(c, state, now_s(c));
    unsigned char *m = message(RECV_SYSTEM_STATE, 284);
    float f = e && !e->is_str ? (float)e->num : 0;
    put32(m, 12, req); put32(m, 16, e && !e->is_str ? (uint32_t)e->num : 0);
    memcpy(m + 20, &f, 4);
    if (e && e->is_str) put_text(m + 24, e->str, sizeof e->str);
    push(c, m);
    return S_OK;
}

EXPORT int32_t SimConnect_RequestFacilitiesList(Conn *c, int type, uint32_t req) {
    static const char *types[] = { "AIRPORT", "WAYPOINT", "NDB", "VOR" };
    static const uint32_t ids[] = { RECV_AIRPORT_LIST, RECV_WAYPOINT_LIST, RECV_NDB_LIST, RECV_VOR_LIST };
    static const uint32_t extra[] = { 0, 4, 8, 44 };
    c->packet++;
    if (type < 0 || type > 3) return E_FAIL;
    uint32_t stride = IDENT_LEN + 3 + 24 + extra[type], count = 0;
    for (int i = 0; i < c->nfacs; i++) count += c->facs[i].parent < 0 && !strcmp(c->facs[i].type, types[type]);
    unsigned char *m = message(ids[type], 28 + count * stride);
    put32(m, 12, req); put32(m, 16, count); put32(m, 20, 0); put32(m, 24, 1);
    unsigned char *at = m + 28;
    for (int i = 0; i < c->nfacs; i++) {
        Fac *f = &c->facs[i];
        if (f->parent >= 0 || strcmp(f->type, types[type])) continue;
        double v[3], x;
        put_text(at, f->ident, IDENT_LEN);
        put_text(at + IDENT_LEN, f->region, 3);
        field_text(f, "LATITUDE", &v[0]); field_text(f, "LONGITUDE", &v[1]); field_text(f, "ALTITUDE", &v[2]);
        memcpy(at + IDENT_LEN + 3, v, 24);
        unsigned char *more = at + IDENT_LEN + 3 + 24;
        if (type > 0) { field_text(f, "MAGVAR", &x); float mv = (float)x; memcpy(more, &mv, 4); }
        if (type >= 2) { field_text(f, "FREQUENCY", &x); put32(more, 4, (uint32_t)x); }
        if (type == 3) {
            static const char *flags[] = { "HAS_NAV_SIGNAL", "HAS_LOCALIZER", "HAS_GLIDE_SLOPE", "HAS_DME" };
            uint32_t bits = 0;
            for (int b = 0; b < 4; b++) { field_text(f, flags[b], &x); if (x != 0) bits |= 1u << b; }
            put32(more, 8, bits);
            field_text(f, "LOCALIZER", &x); float loc = (float)x; memcpy(more + 12, &loc, 4);
            field_text(f, "GLIDE_SLOPE", &x); float gs = (float)x; memcpy(more + 40, &gs, 4);
        }
        at += stride;
    }
    push(c, m);
    return S_OK;
}

EXPORT int32_t SimConnect_AddToFacilityDefinition(Conn *c, uint32_t def, const char *field) {
    c->packet++;
    if (c->ntoks >= 2048) return E_FAIL;
    c->toks[c->ntoks].def = def;
    snprintf(c->toks[c->ntoks++].tok, 64, "%s", field);
    return S_OK;
}

EXPORT int32_t SimConnect_RequestFacilityData(Conn *c, uint32_t def, uint32_t req, const char *icao, const char *region) {
    (void)region;
    c->packet++;
    Tok *toks[2048];
    int n = 0;
    for (int i = 0; i < c->ntoks; i++) if (c->toks[i].def == def) toks[n++] = &c->toks[i];
    if (n > 0 && !strncmp(toks[0]->tok, "OPEN ", 5))
        for (int j = 0; j < c->nfacs; j++)
            if (c->facs[j].parent < 0 && !strcmp(c->facs[j].type, toks[0]->tok + 5) && !strcasecmp(c->facs[j].ident, icao)) {
                walk(c, toks, n, 1, j, req);
                break;
            }
    unsigned char *m = message(RECV_FACILITY_DATA_END, 16);
    put32(m, 12, req);
    push(c, m);
    return S_OK;
}

static int32_t create_object(Conn *c, uint32_t req) {
    c->packet++;
    unsigned char *m = message(RECV_ASSIGNED_OBJECT_ID, 20);
    put32(m, 12, req); put32(m, 16, c->next_object++);
    push(c, m);
    return S_OK;
}

/* SIMCONNECT_DATA_INITPOSITION, packed: six doubles and two DWORDs. */
typedef struct __attribute__((packed)) { double lat, lon, alt, pitch, bank, heading; uint32_t on_ground, airspeed; } InitPosition;

EXPORT int32_t SimConnect_AICreateSimulatedObject_EX1(Conn *c, const char *title, const char *livery, InitPosition at, uint32_t req) {
    (void)title; (void)livery; (void)at;
    return create_object(c, req);
}

EXPORT int32_t SimConnect_AICreateNonATCAircraft_EX1(Conn *c, const char *title, const char *livery, const char *tail, InitPosition at, uint32_t req) {
    (void)title; (void)livery; (void)tail; (void)at;
    return create_object(c, req);
}

/* Calls not modelled: accepted, and nothing follows. */
#define ACCEPT(decl) EXPORT int32_t decl { c->packet++; return S_OK; }
ACCEPT(SimConnect_RequestDataOnSimObjectType(Conn *c, uint32_t req, uint32_t def, uint32_t radius, int type))
ACCEPT(SimConnect_SubscribeToFlowEvent(Conn *c))
ACCEPT(SimConnect_EnumerateInputEvents(Conn *c, uint32_t req))
ACCEPT(SimConnect_SetInputEvent(Conn *c, uint64_t hash, uint32_t size, const void *value))
ACCEPT(SimConnect_SubscribeInputEvent(Conn *c, uint64_t hash))
ACCEPT(SimConnect_UnsubscribeInputEvent(Conn *c, uint64_t hash))
ACCEPT(SimConnect_AIRemoveObject(Conn *c, uint32_t obj, uint32_t req))
ACCEPT(SimConnect_EnumerateSimObjectsAndLiveries(Conn *c, uint32_t req, int type))
