/* Stand-in for 7bfx.dll, the vendor DLL of the Zigbee USB stick (VID 0x19A6, PID 0x0004), built as
 * lib7bfx.so so that Mono loads it for [DllImport("7bfx.dll")] in Pelralin/PelralinDLL.cs. The entry
 * points are exported under the ordinal names "#1".."#46" that PelralinDLL.cs binds to.
 * It simulates one stick and a few lamps (on/off, level, xy, hue/sat, colour temperature, groups,
 * scenes, bindings, basic attributes): it confirms every request and answers ZCL and ZDO requests
 * through the registered callbacks from its own thread, a few ms after the call returned; lamps in
 * pairing mode join and announce themselves while joining is permitted.
 * Extra exports for tests: sim_reset(in_network, pairing) and sim_get(lamp, key). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>

#define ORD(n, decl) decl __asm__("\"#" #n "\""); decl
#define NODES 5 /* node 0 is the stick, 1.. the lamps */

typedef int32_t (*indicate_fn)(int32_t, uint8_t, uint64_t, uint16_t, uint8_t, uint8_t, uint16_t, uint8_t, uint8_t,
                               uint16_t, uint16_t, uint32_t, uint8_t, uint8_t, uint8_t, const uint8_t *, uint16_t);
typedef int32_t (*confirm_fn)(int32_t, int32_t, int32_t, int32_t);
typedef int32_t (*devtrans_fn)(int32_t, uint32_t, uint8_t, uint64_t, uint16_t, uint8_t, uint16_t, uint16_t, uint8_t,
                               uint32_t, uint32_t, uint8_t, uint8_t, uint8_t, const uint8_t *, uint16_t);
typedef int32_t (*announce_fn)(int32_t, uint8_t, uint64_t, uint16_t, uint8_t, uint32_t);
typedef int32_t (*startup_fn)(int32_t, uint8_t);
typedef int32_t (*permit_fn)(int32_t, int32_t);
typedef int32_t (*discovery_fn)(int32_t, uint8_t, uint32_t, const uint8_t *);

typedef struct { uint16_t grp; uint8_t id; uint16_t time; int len; uint8_t ext[32]; } scene_t;
typedef struct { int len; uint8_t raw[21]; } bind_t;
typedef struct {
    int present, pairing; uint64_t ieee, net; uint16_t sh;
    int on, level, mode, mired, hue, sat, loop, identify, onlevel; uint16_t x, y; char location[17];
    int ngroups; uint16_t groups[16]; char gname[16][17];
    int nscenes; scene_t scenes[16]; int cur_scene, cur_group, scene_valid;
    int nbinds; bind_t binds[8];
    int last_cluster, last_cmd, last_group;
} node_t;

/* Events run by the dispatcher thread; gen is the permit generation (EV_PERMIT_END) or the node (EV_JOIN). */
enum { EV_CONFIRM, EV_INDICATE, EV_DEVTRANS, EV_ANNOUNCE, EV_STARTUP, EV_PERMIT, EV_DISCOVERY, EV_PERMIT_END, EV_JOIN };
typedef struct ev {
    struct ev *next; int64_t due; int type, gen, len; uint32_t req; uint8_t status; uint16_t src, cluster;
    uint64_t ieee; discovery_fn dfn; uint8_t data[256];
} ev_t;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static int running;                                           /* the dispatcher thread runs */
static ev_t *queue;
static node_t nd[NODES];
static struct {
    int instances, open, hdev, endpoint, role, role_set, permit, gen; uint64_t want; uint16_t pan; uint8_t ch;
    indicate_fn indicate; confirm_fn confirm; devtrans_fn devtrans; announce_fn announce; startup_fn startup; permit_fn permit_cb;
} st;
static const struct { uint64_t ext; uint16_t pan; uint8_t ch; } others[2] = {
    { 0x00124B0001A2B3C4ULL, 0x1A2B, 15 }, { 0x00124B0005D6E7F8ULL, 0x3C4D, 20 } };

/* Calls with a handle that is not the open device's fail. */
#define BAD(h) ((h) != st.hdev || !st.open)
#define LOCK_DEVICE(h) pthread_mutex_lock(&mu); if (BAD(h)) { pthread_mutex_unlock(&mu); return 0x7F; }

static int64_t now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000LL + t.tv_nsec / 1000000; }
static uint32_t stamp(void) { return (uint32_t)(now_ms() / 250); }
static uint16_t u16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static int put16(uint8_t *p, unsigned v) { p[0] = v & 0xFF; p[1] = (v >> 8) & 0xFF; return 2; }
static int in_net(const node_t *n) { return n->present && !n->pairing && nd[0].net && n->net == nd[0].net; }

static void *dispatch(void *arg);

/* Queues an event; the dispatcher thread (started if it has ended) runs it after delay ms (events with
 * equal times keep their order). Called with mu held. */
static ev_t *post(int type, int delay) {
    ev_t *e = calloc(1, sizeof(ev_t)), **p = &queue;
    e->type = type; e->due = now_ms() + delay;
    while (*p && (*p)->due <= e->due) p = &(*p)->next;
    e->next = *p; *p = e;
    pthread_cond_signal(&cv);
    if (!running) { pthread_t t; running = 1; pthread_create(&t, NULL, dispatch, NULL); pthread_detach(t); }
    return e;
}

static void reset_world(int32_t in_network, int32_t pairing);

/* Ends once the stick is closed and no event is pending: Mono cannot end a process while a thread
 * that ran the managed callbacks waits here. */
static void *dispatch(void *arg) {
    (void)arg;
    pthread_mutex_lock(&mu);
    for (;;) {
        while (!queue || queue->due > now_ms()) {
            if (!queue && !st.open) { running = 0; pthread_mutex_unlock(&mu); return NULL; }
            if (!queue) { pthread_cond_wait(&cv, &mu); continue; }
            struct timespec t; int64_t d = queue->due;
            t.tv_sec = d / 1000; t.tv_nsec = (d % 1000) * 1000000;
            pthread_cond_timedwait(&cv, &mu, &t);
        }
        ev_t *e = queue; queue = e->next;
        node_t *n = &nd[e->gen % NODES];
        if (e->type == EV_PERMIT_END) {
            if (e->gen != st.gen || !st.permit) { free(e); continue; }
            st.permit = 0; e->type = EV_PERMIT; e->status = 0;
        }
        if (e->type == EV_JOIN) {
            if (n->present && n->pairing && nd[0].net && st.permit) {
                n->pairing = 0; n->net = nd[0].net;
                n->sh = (uint16_t)(0x1000 + rand() % 0xE000);
                ev_t *a = post(EV_ANNOUNCE, 0); a->ieee = n->ieee; a->src = n->sh;
            }
            free(e); continue;
        }
        int open = st.open;
        indicate_fn ind = st.indicate; confirm_fn cf = st.confirm; devtrans_fn dt = st.devtrans;
        announce_fn an = st.announce; startup_fn su = st.startup; permit_fn pj = st.permit_cb;
        uint16_t me = nd[0].sh; int32_t hd = st.hdev;
        pthread_mutex_unlock(&mu);
        if (open) switch (e->type) {
        case EV_CONFIRM: if (cf) cf(hd, (int32_t)e->req, (int32_t)stamp(), e->status); break;
        case EV_INDICATE: if (ind) ind(hd, 1, e->ieee, e->src, 11, 2, me, 1, 2, 0x0104, e->cluster, stamp(), 200, 0, 0, e->data, (uint16_t)e->len); break;
        case EV_DEVTRANS: if (dt) dt(hd, e->req, e->status, e->ieee, e->src, 2, me, e->cluster, 0, stamp(), stamp(), 200, 0, 0, e->data, (uint16_t)e->len); break;
        case EV_ANNOUNCE: if (an) an(hd, 11, e->ieee, e->src, 0x8E, stamp()); break;
        case EV_STARTUP: if (su) su(hd, e->status); break;
        case EV_PERMIT: if (pj) pj(hd, e->status); break;
        case EV_DISCOVERY: if (e->dfn) e->dfn(hd, 0, (uint32_t)e->len / 16, e->data); break;
        }
        free(e);
        pthread_mutex_lock(&mu);
    }
    return NULL;
}

static void power_up(void) {
    pthread_condattr_t a;
    pthread_condattr_init(&a); pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&cv, &a);
    srand((unsigned)(time(NULL) ^ getpid()));
    reset_world(2, 1);                                        /* at power-up: 2 lamps in the network, 1 pairing */
}

static void lamp_defaults(node_t *n) {
    n->on = 1; n->level = 254; n->mode = 2; n->mired = 370; n->x = 29991; n->y = 26872;
    n->hue = n->sat = n->loop = n->identify = 0; n->onlevel = 0xFF;
}

/* Sets the stick's permit-joining and lets lamps in pairing mode join. */
static void set_permit(int secs) {
    st.permit = secs > 0; st.gen++;
    post(EV_PERMIT, 3)->status = (uint8_t)st.permit;
    if (secs > 0 && secs < 255) post(EV_PERMIT_END, secs * 1000)->gen = st.gen;
    for (int i = 1; i < NODES && secs > 0; i++)
        if (nd[i].present && nd[i].pairing) post(EV_JOIN, 50 + 40 * i)->gen = i;
}

/* ---- ZCL (lamps) ---- */

/* Writes type and value of a supported attribute to o; returns its length, 0 if unsupported. */
static int attr_read(node_t *n, uint16_t cl, uint16_t id, uint8_t *o) {
    const char *s = NULL;
    switch (cl << 16 | id) {
    case 0x00000000: case 0x00000001: case 0x00000002: case 0x00000003: o[0] = 0x20; o[1] = id == 2 ? 2 : 1; return 2;
    case 0x00000004: s = "Sim Lighting"; break;
    case 0x00000005: s = "PI-LED LTC 40"; break;
    case 0x00000006: s = "20240101"; break;
    case 0x00000007: o[0] = 0x30; o[1] = 1; return 2;
    case 0x00000010: s = n->location; break;
    case 0x00004000: s = "1.0.0"; break;
    case 0x00030000: o[0] = 0x21; return 1 + put16(o + 1, n->identify);
    case 0x00040000: case 0x00050004: o[0] = 0x18; o[1] = 0x80; return 2;
    case 0x00050000: o[0] = 0x20; o[1] = (uint8_t)n->nscenes; return 2;
    case 0x00050001: o[0] = 0x20; o[1] = (uint8_t)n->cur_scene; return 2;
    case 0x00050002: o[0] = 0x21; return 1 + put16(o + 1, n->cur_group);
    case 0x00050003: o[0] = 0x10; o[1] = (uint8_t)n->scene_valid; return 2;
    case 0x00060000: o[0] = 0x10; o[1] = (uint8_t)n->on; return 2;
    case 0x00080000: o[0] = 0x20; o[1] = (uint8_t)n->level; return 2;
    case 0x00080003: o[0] = 0x20; o[1] = (uint8_t)n->onlevel; return 2;
    case 0x03000000: o[0] = 0x20; o[1] = (uint8_t)(n->hue >> 8); return 2;
    case 0x03000001: o[0] = 0x20; o[1] = (uint8_t)n->sat; return 2;
    case 0x03000003: o[0] = 0x21; return 1 + put16(o + 1, n->x);
    case 0x03000004: o[0] = 0x21; return 1 + put16(o + 1, n->y);
    case 0x03000007: o[0] = 0x21; return 1 + put16(o + 1, (unsigned)n->mired);
    case 0x03000008: o[0] = 0x30; o[1] = (uint8_t)n->mode; return 2;
    default: return 0;
    }
    o[0] = 0x42; o[1] = (uint8_t)strlen(s); memcpy(o + 2, s, o[1]);
    return 2 + o[1];
}

/* Writes one attribute; returns the ZCL status. */
static uint8_t attr_write(node_t *n, uint16_t cl, uint16_t id, uint8_t type, const uint8_t *v) {
    uint8_t tmp[40];
    if (!attr_read(n, cl, id, tmp)) return 0x86;               /* UNSUPPORTED_ATTRIBUTE */
    uint32_t key = (uint32_t)cl << 16 | id;
    if (key != 0x00030000 && key != 0x00080003 && key != 0x00000010) return 0x88; /* READ_ONLY */
    if (type != tmp[0]) return 0x8D;                           /* INVALID_DATA_TYPE */
    if (key == 0x00030000) n->identify = u16(v);
    else if (key == 0x00080003) n->onlevel = v[0];
    else if (v[0] > 16) return 0x87;                           /* INVALID_VALUE */
    else { memcpy(n->location, v + 1, v[0]); n->location[v[0]] = 0; }
    return 0;
}

static int type_len(uint8_t t, const uint8_t *v) {
    switch (t) {
    case 0x08: case 0x10: case 0x18: case 0x20: case 0x28: case 0x30: return 1;
    case 0x09: case 0x19: case 0x21: case 0x29: case 0x31: return 2;
    case 0x0B: case 0x1B: case 0x23: case 0x2B: return 4;
    case 0x42: return 1 + v[0];
    default: return -1;
    }
}

static int group_index(node_t *n, uint16_t g) { for (int i = 0; i < n->ngroups; i++) if (n->groups[i] == g) return i; return -1; }
static int scene_index(node_t *n, uint16_t g, uint8_t s) { for (int i = 0; i < n->nscenes; i++) if (n->scenes[i].grp == g && n->scenes[i].id == s) return i; return -1; }

/* Puts the xy of a colour temperature (on the Planckian locus, Kim et al.'s cubic spline) as CurrentX,
 * CurrentY: a lamp in colour-temperature mode keeps them at that chromaticity. */
static void put_cct_xy(uint8_t *p, int mired) {
    double t = 1e6 / mired, a = 1e3 / t, x, y;
    x = t <= 4000 ? ((-0.2661239 * a - 0.2343589) * a + 0.8776956) * a + 0.179910
                  : ((-3.0258469 * a + 2.1070379) * a + 0.2226347) * a + 0.240390;
    y = t <= 2222 ? ((-1.1063814 * x - 1.34811020) * x + 2.18555832) * x - 0.20219683
      : t <= 4000 ? ((-0.9549476 * x - 1.37418593) * x + 2.09137015) * x - 0.16748867
                  : ((3.0817580 * x - 5.87338670) * x + 3.75112997) * x - 0.37001483;
    put16(p, (unsigned)(x * 65535 + 0.5)); put16(p + 2, (unsigned)(y * 65535 + 0.5));
}

/* Extension sets of a stored scene: Level first, then Color (x, y, enhanced hue, saturation, loop,
 * colour temperature). */
static int capture(node_t *n, uint8_t *e) {
    memset(e, 0, 20);
    put16(e, 0x0008); e[2] = 1; e[3] = (uint8_t)n->level;
    put16(e + 4, 0x0300); e[6] = 13;
    if (n->mode == 1) { put16(e + 7, n->x); put16(e + 9, n->y); }
    if (n->mode == 0) { put16(e + 11, (unsigned)n->hue); e[13] = (uint8_t)n->sat; }
    if (n->mode == 2) { put_cct_xy(e + 7, n->mired); put16(e + 18, (unsigned)n->mired); }
    return 20;
}

static void apply(node_t *n, const uint8_t *e, int len) {
    for (int i = 0; i + 3 <= len && i + 3 + e[i + 2] <= len; i += 3 + e[i + 2]) {
        const uint8_t *d = e + i + 3; uint16_t cl = u16(e + i); int l = e[i + 2];
        if (cl == 0x0006 && l >= 1) n->on = d[0];
        if (cl == 0x0008 && l >= 1) { n->level = d[0]; n->on = d[0] > 1; }
        if (cl == 0x0300 && l >= 7) {
            if (l >= 13 && u16(d + 11)) { n->mired = u16(d + 11); n->mode = 2; }
            else if (u16(d) && u16(d + 2)) { n->x = u16(d); n->y = u16(d + 2); n->mode = 1; }
            else if (u16(d + 4) || d[6]) { n->hue = u16(d + 4); n->sat = d[6]; n->mode = 0; }
        }
    }
}

static void send_zcl(node_t *n, uint16_t cl, uint8_t fc, uint8_t seq, uint8_t cmd, const uint8_t *p, int len) {
    ev_t *e = post(EV_INDICATE, 6);
    e->ieee = n->ieee; e->src = n->sh; e->cluster = cl; e->len = 3 + len;
    e->data[0] = fc; e->data[1] = seq; e->data[2] = cmd; memcpy(e->data + 3, p, len);
}

/* A lamp receives a ZCL frame; unicasts are answered. */
static void lamp_zcl(node_t *n, uint16_t cl, const uint8_t *f, int len, int uni) {
    int hl = (f[0] & 4) ? 5 : 3, pl = len - hl, rl = -1;
    if (pl < 0) return;
    uint8_t seq = f[1], cmd = f[hl - 1], r[240], fc = 0x19, rcmd = cmd;
    const uint8_t *p = f + hl;
    uint16_t g = pl >= 2 ? u16(p) : 0; uint8_t s = pl >= 3 ? p[2] : 0;
    int gi = group_index(n, g), si = scene_index(n, g, s);
    n->last_cluster = cl; n->last_cmd = cmd; n->last_group = g;
    if ((f[0] & 3) == 0) {                                    /* profile-wide */
        fc = 0x18; rl = 0;
        if (cmd == 0x00) {                                    /* read attributes */
            rcmd = 0x01;
            for (int i = 0; i + 2 <= pl && rl < 200; i += 2) {
                rl += put16(r + rl, u16(p + i));
                int k = attr_read(n, cl, u16(p + i), r + rl + 1);
                r[rl] = k ? 0 : 0x86; rl += 1 + k;
            }
        } else if (cmd == 0x02) {                             /* write attributes */
            rcmd = 0x04;
            for (int i = 0; i + 3 <= pl; ) {
                int k = type_len(p[i + 2], p + i + 3);
                if (k < 0 || i + 3 + k > pl) { rcmd = 0x0B; r[0] = cmd; r[1] = 0x80; rl = 2; break; }
                uint8_t stt = attr_write(n, cl, u16(p + i), p[i + 2], p + i + 3);
                if (stt) { r[rl] = stt; rl += 1 + put16(r + rl + 1, u16(p + i)); }
                i += 3 + k;
            }
            if (rl == 0) r[rl++] = 0;
        } else { rcmd = 0x0B; r[0] = cmd; r[1] = 0x82; rl = 2; }
    } else switch (cl) {
    case 0x0000: if (cmd == 0) lamp_defaults(n); break;
    case 0x0003: if (cmd == 0 && pl >= 2) n->identify = g; break;
    case 0x0006: n->on = cmd == 2 ? !n->on : cmd == 1 ? 1 : cmd == 0 ? 0 : n->on; break;
    case 0x0008: if ((cmd == 0 || cmd == 4) && pl >= 1) { n->level = p[0]; if (cmd == 4) n->on = p[0] > 1; } break;
    case 0x0300:
        if (cmd == 0x07 && pl >= 4) { n->x = u16(p); n->y = u16(p + 2); n->mode = 1; }
        if (cmd == 0x0A && pl >= 2) { n->mired = u16(p); n->mode = 2; }
        if (cmd == 0x43 && pl >= 3) { n->hue = u16(p); n->sat = p[2]; n->mode = 0; }
        if (cmd == 0x44 && pl >= 2 && (p[0] & 1)) n->loop = p[1];
        if (cmd == 0x4C && pl >= 9) {
            int step = u16(p + 1), lo = u16(p + 5), hi = u16(p + 7);
            n->mired += p[0] == 1 ? step : p[0] == 3 ? -step : 0;
            if (lo && n->mired < lo) n->mired = lo;
            if (hi && n->mired > hi) n->mired = hi;
            n->mode = 2;
        }
        break;
    case 0x0004:                                              /* groups */
        if (cmd == 0 && pl >= 2) {
            int nl = pl > 2 ? p[2] : 0;
            if (3 + nl > pl && pl > 2) { fc = 0x18; rcmd = 0x0B; r[0] = cmd; r[1] = 0x80; rl = 2; break; } /* MALFORMED_COMMAND */
            r[0] = gi >= 0 ? 0x8A : n->ngroups == 16 ? 0x89 : 0;
            if (!r[0]) { gi = n->ngroups++; n->groups[gi] = g; }
            if (gi >= 0) { int k = nl > 16 ? 16 : nl; memcpy(n->gname[gi], p + 3, k); n->gname[gi][k] = 0; }
            rl = 1 + put16(r + 1, g);
        } else if (cmd == 1 && pl >= 2) {
            r[0] = gi >= 0 ? 0 : 0x8B; rl = 1 + put16(r + 1, g);
            if (gi >= 0) { r[rl] = (uint8_t)strlen(n->gname[gi]); memcpy(r + rl + 1, n->gname[gi], r[rl]); rl += 1 + r[rl]; }
        } else if (cmd == 2) {
            r[0] = (uint8_t)(16 - n->ngroups); r[1] = 0; rl = 2;
            for (int i = 0; i < n->ngroups; i++) {
                int want = pl < 1 || p[0] == 0;
                for (int j = 0; j < (pl >= 1 ? p[0] : 0) && 1 + 2 * j + 2 <= pl; j++) want |= u16(p + 1 + 2 * j) == n->groups[i];
                if (want) { r[1]++; rl += put16(r + rl, n->groups[i]); }
            }
        } else if (cmd == 3 && pl >= 2) {
            r[0] = gi >= 0 ? 0 : 0x8B; rl = 1 + put16(r + 1, g);
            if (gi >= 0) { n->groups[gi] = n->groups[--n->ngroups]; memcpy(n->gname[gi], n->gname[n->ngroups], 17); }
        } else if (cmd == 4) n->ngroups = 0;
        break;
    case 0x0005:                                              /* scenes */
        if (pl < 2) break;
        r[0] = g && gi < 0 ? 0x85 : 0; rl = 1 + put16(r + 1, g); r[rl++] = s;
        if ((cmd & 0xBF) == 0x00 && pl >= 6) {                /* (enhanced) add */
            int e = 6 + p[5];
            if (!r[0] && si < 0 && n->nscenes == 16) r[0] = 0x89;
            if (!r[0] && e > pl) r[0] = 0x80;
            if (!r[0]) {
                if (si < 0) si = n->nscenes++;
                scene_t *sc = &n->scenes[si];
                sc->grp = g; sc->id = s; sc->time = u16(p + 3);
                sc->len = pl - e > 32 ? 32 : pl - e; memcpy(sc->ext, p + e, sc->len);
            }
        } else if ((cmd & 0xBF) == 0x01) {                    /* (enhanced) view */
            if (!r[0] && si < 0) r[0] = 0x8B;
            if (!r[0]) {
                scene_t *sc = &n->scenes[si];
                rl += put16(r + rl, sc->time); r[rl++] = 0; memcpy(r + rl, sc->ext, sc->len); rl += sc->len;
            }
        } else if (cmd == 2) {
            if (!r[0] && si < 0) r[0] = 0x8B;
            if (!r[0]) n->scenes[si] = n->scenes[--n->nscenes];
        } else if (cmd == 3) {
            rl--;
            for (int i = n->nscenes - 1; i >= 0 && !r[0]; i--) if (n->scenes[i].grp == g) n->scenes[i] = n->scenes[--n->nscenes];
        } else if (cmd == 4) {
            if (!r[0] && si < 0 && n->nscenes == 16) r[0] = 0x89;
            if (!r[0]) {
                if (si < 0) { si = n->nscenes++; n->scenes[si].grp = g; n->scenes[si].id = s; n->scenes[si].time = 0; }
                n->scenes[si].len = capture(n, n->scenes[si].ext);
                n->cur_scene = s; n->cur_group = g; n->scene_valid = 1;
            }
        } else if (cmd == 5) {
            if (!r[0] && si >= 0) { apply(n, n->scenes[si].ext, n->scenes[si].len); n->cur_scene = s; n->cur_group = g; n->scene_valid = 1; }
            rl = -1;
        } else if (cmd == 6) {
            rl = 1; r[rl++] = (uint8_t)(16 - n->nscenes); rl += put16(r + rl, g);
            if (!r[0]) {
                int c = rl++; r[c] = 0;
                for (int i = 0; i < n->nscenes; i++) if (n->scenes[i].grp == g) { r[rl++] = n->scenes[i].id; r[c]++; }
            }
        } else rl = -1;
        break;
    }
    if (uni && rl >= 0) send_zcl(n, cl, fc, seq, rcmd, r, rl);
}

/* ---- ZDO ---- */

static void zdo_answer(node_t *n, uint32_t req, uint16_t cl, uint8_t result, const uint8_t *p, int len) {
    ev_t *e = post(EV_DEVTRANS, 6);
    e->req = req; e->status = result; e->ieee = n->ieee; e->src = n->sh; e->cluster = cl | 0x8000; e->len = len;
    memcpy(e->data, p, len);
}

static void node_leave(node_t *n) {
    if (n == nd) { nd[0].net = 0; st.permit = 0; return; }
    n->net = 0; n->ngroups = n->nscenes = n->nbinds = 0; n->sh = 0xFFFE;
}

/* A node receives a ZDO request; unicasts are answered. */
static void node_zdo(node_t *n, uint32_t req, uint16_t cl, const uint8_t *p, int len, int uni) {
    uint8_t r[240]; int rl = 1; r[0] = 0;
    if (cl == 0x0036 && len >= 1) {                           /* Mgmt_Permit_Joining: the stick's decides */
        if (n == nd) set_permit(p[0]);
    } else if (cl == 0x0031 && len >= 1) {                    /* Mgmt_Lqi */
        int total = 0, c = 0;
        rl = 4;
        for (int i = 0; i < NODES; i++) {
            if (&nd[i] == n || (i && !in_net(&nd[i]))) continue;
            if (total++ < p[0] || c == 3) continue;
            uint8_t *o = r + rl; c++;
            memcpy(o, &nd[0].net, 8); memcpy(o + 8, &nd[i].ieee, 8); put16(o + 16, nd[i].sh);
            o[18] = i ? 0x25 : 0x04; o[19] = 2; o[20] = i ? 1 : 0; o[21] = 200; rl += 22;
        }
        r[1] = (uint8_t)total; r[2] = p[0]; r[3] = (uint8_t)c;
    } else if (cl == 0x0034) {                                /* Mgmt_Leave */
        if (uni) zdo_answer(n, req, cl, 0, r, 1);
        node_leave(n);
        return;
    } else if ((cl == 0x0021 || cl == 0x0022) && len >= 14) { /* Bind_req / Unbind_req */
        int bl = p[11] == 3 ? 21 : 14, i;
        for (i = 0; i < n->nbinds; i++) if (n->binds[i].len == bl && !memcmp(n->binds[i].raw, p, bl)) break;
        if (cl == 0x0022) { if (i == n->nbinds) r[0] = 0x88; else n->binds[i] = n->binds[--n->nbinds]; }
        else if (i == n->nbinds && n->nbinds == 8) r[0] = 0x8C;
        else if (i == n->nbinds) { n->binds[i].len = bl; memcpy(n->binds[i].raw, p, bl); n->nbinds++; }
    } else if (cl == 0x0033 && len >= 1) {                    /* Mgmt_Bind */
        r[1] = (uint8_t)n->nbinds; r[2] = p[0]; r[3] = 0; rl = 4;
        for (int i = p[0]; i < n->nbinds; i++) { memcpy(r + rl, n->binds[i].raw, n->binds[i].len); rl += n->binds[i].len; r[3]++; }
    } else r[0] = 0x84;                                       /* NOT_SUPPORTED */
    if (uni) zdo_answer(n, req, cl, r[0], r, rl);
}

/* ---- exported API (ordinals as in PelralinDLL.cs) ---- */

#define SETTER(n, name, type, field) \
    ORD(n, int32_t name(int32_t hd, type f)) { LOCK_DEVICE(hd); st.field = f; pthread_mutex_unlock(&mu); return 0; }

ORD(1, int32_t sim_Initialize(int32_t *h)) {
    pthread_once(&once, power_up);
    pthread_mutex_lock(&mu); *h = ++st.instances; pthread_mutex_unlock(&mu);
    return 0;
}
ORD(2, int32_t sim_Shutdown(int32_t h)) {
    (void)h;
    pthread_mutex_lock(&mu);
    if (st.instances > 0 && --st.instances == 0) st.open = 0;
    pthread_cond_signal(&cv);
    pthread_mutex_unlock(&mu);
    return 0;
}
ORD(3, int32_t sim_GetDeviceList(int32_t *hl)) { *hl = 100; return 1; } /* one stick */
ORD(4, int32_t sim_DestroyDeviceList(int32_t hl)) { (void)hl; return 0; }

static int utf16(uint16_t *b, int cap, const char *s) {
    int i = 0;
    for (; s[i] && i < cap - 1; i++) b[i] = (uint8_t)s[i];
    if (cap > 0) b[i] = 0;
    return 0;
}
ORD(5, int32_t sim_GetDevicePath(int32_t hl, int32_t i, uint16_t *b, int32_t cap)) { (void)hl; (void)i; return utf16(b, cap, "usb#vid_19a6&pid_0004#sim"); }
ORD(6, int32_t sim_GetDeviceSerialNumber(int32_t hl, int32_t i, uint16_t *b, int32_t cap)) { (void)hl; (void)i; return utf16(b, cap, "SIM0004A1"); }
ORD(7, int32_t sim_OpenDevice(int32_t hl, int32_t i, int32_t *hd)) {
    (void)hl;
    if (i != 0) return 0x7F;
    pthread_mutex_lock(&mu); st.open = 1; *hd = ++st.hdev; pthread_mutex_unlock(&mu);
    return 0;
}
ORD(8, int32_t sim_CloseDevice(int32_t hd)) { LOCK_DEVICE(hd); st.open = 0; pthread_cond_signal(&cv); pthread_mutex_unlock(&mu); return 0; }
ORD(9, int32_t sim_GetExtraInfo(int32_t hd, void *b)) { (void)hd; (void)b; return 0; }
ORD(10, int32_t sim_SetExtraInfo(int32_t hd, void *b)) { (void)hd; (void)b; return 0; }

static int32_t status_string(uint16_t *b, int32_t cap, uint8_t s) {
    char t[32];
    const char *n = s == 0 ? "SUCCESS" : s == 0x80 ? "MALFORMED_COMMAND" : s == 0x84 ? "NOT_SUPPORTED" : s == 0x86 ? "UNSUPPORTED_ATTRIBUTE"
        : s == 0x88 ? "READ_ONLY" : s == 0x8A ? "DUPLICATE_EXISTS" : s == 0x8B ? "NOT_FOUND" : s == 0xCA ? "NO_NETWORKS" : NULL;
    if (!n) { snprintf(t, sizeof t, "STATUS_0x%02X", s); n = t; }
    return utf16(b, cap, n);
}
ORD(15, int32_t sim_GetStatusString(uint16_t *b, int32_t cap, uint8_t s)) { return status_string(b, cap, s); }
ORD(39, int32_t sim_GetDeviceObjectsStatusString(uint16_t *b, int32_t cap, uint8_t s)) { return status_string(b, cap, s); }
ORD(40, int32_t sim_GetClusterLibraryStatusString(uint16_t *b, int32_t cap, uint8_t s)) { return status_string(b, cap, s); }

ORD(16, int32_t sim_ConfigureEndpoint(int32_t hd, const uint8_t *d, int32_t len, uint8_t *s)) {
    LOCK_DEVICE(hd); st.endpoint = len > 0 ? d[0] : 0; pthread_mutex_unlock(&mu);
    *s = 0; return 0;
}
ORD(17, int32_t sim_ClearEndpoint(int32_t hd, uint8_t ep, uint8_t *s)) {
    LOCK_DEVICE(hd); if (st.endpoint == ep) st.endpoint = 0; pthread_mutex_unlock(&mu);
    *s = 0; return 0;
}
ORD(18, int32_t sim_GetVersions(int32_t hd, uint32_t *fw, uint8_t *stack, uint8_t *hw)) { (void)hd; *fw = 0x01020304; *stack = 2; *hw = 1; return 0; }
ORD(19, int32_t sim_GetExtendedAddress(int32_t hd, uint64_t *a)) { (void)hd; *a = nd[0].ieee; return 0; }
ORD(20, int32_t sim_GetNetworkParameters(int32_t hd, uint64_t *ext, uint16_t *pan, uint16_t *sh, uint8_t *ch, int32_t *permit)) {
    (void)hd;
    pthread_mutex_lock(&mu);
    int up = nd[0].net != 0;
    *ext = nd[0].net; *pan = up ? st.pan : 0xFFFF; *sh = up ? nd[0].sh : 0xFFFF; *ch = up ? st.ch : 0; *permit = up && st.permit;
    pthread_mutex_unlock(&mu);
    return 0;
}
ORD(21, int32_t sim_RequestData(int32_t hd, uint32_t req, uint8_t mode, uint16_t dst, uint64_t dstl, uint8_t dep, uint16_t prof,
                                uint16_t cl, uint8_t sep, const uint8_t *asdu, uint16_t len, uint8_t tx, uint8_t rad, uint8_t enh)) {
    (void)dep; (void)prof; (void)sep; (void)tx; (void)rad; (void)enh;
    LOCK_DEVICE(hd);
    post(EV_CONFIRM, 3)->req = req;
    int uni = (mode == 2 && dst < 0xFFF8) || mode == 3;
    for (int i = 1; i < NODES; i++) {
        node_t *n = &nd[i];
        if (!in_net(n) || len < 3) continue;
        if ((mode == 1 && group_index(n, dst) >= 0) || (mode == 2 && (dst >= 0xFFF8 || dst == n->sh)) || (mode == 3 && dstl == n->ieee))
            lamp_zcl(n, cl, asdu, len, uni);
    }
    pthread_mutex_unlock(&mu);
    return 0;
}
SETTER(22, sim_SetOnIndicateData, indicate_fn, indicate)
SETTER(23, sim_SetOnConfirmData, confirm_fn, confirm)
ORD(24, int32_t sim_GetDataStatistics(int32_t hd, int32_t *a, int32_t *b, int32_t *c)) { (void)hd; *a = *b = *c = 0; return 0; }
ORD(25, int32_t sim_RequestDeviceTransaction(int32_t hd, uint32_t req, uint8_t mode, uint16_t dst, uint64_t dstl, uint16_t cl,
                                             const uint8_t *data, uint16_t len, uint8_t tx, uint8_t rad, uint8_t enh, uint32_t tmo)) {
    (void)mode; (void)dstl; (void)tx; (void)rad; (void)enh; (void)tmo;
    LOCK_DEVICE(hd);
    int found = 0;
    for (int i = 0; i < NODES; i++) {
        node_t *n = &nd[i];
        if (i ? !in_net(n) : (!nd[0].net && cl != 0x0034) || (dst >= 0xFFF8 && cl != 0x0036)) continue;
        if (dst >= 0xFFF8 || dst == n->sh) { found = 1; node_zdo(n, req, cl, data, len, dst < 0xFFF8); }
    }
    if (!found && dst < 0xFFF8) { uint8_t r = 0x81; node_t x = { 0 }; x.sh = dst; zdo_answer(&x, req, cl, 0x81, &r, 1); } /* DEVICE_NOT_FOUND */
    pthread_mutex_unlock(&mu);
    return 0;
}
SETTER(26, sim_SetOnConfirmDeviceTransaction, devtrans_fn, devtrans)
ORD(27, int32_t sim_GetDeviceTransactionStatistics(int32_t hd, int32_t *a, int32_t *b)) { (void)hd; *a = *b = 0; return 0; }
SETTER(28, sim_SetOnNotifyDeviceAnnouncement, announce_fn, announce)
ORD(29, int32_t sim_Startup(int32_t hd, uint8_t flags, uint8_t *status)) {
    (void)flags;
    LOCK_DEVICE(hd);
    uint8_t s = 0;
    if (st.role_set && st.role == 1) {                        /* router: join the requested (or first) other network */
        int k = -1;
        for (int i = 0; i < 2; i++) if (others[i].ext == st.want || (!st.want && k < 0)) k = i;
        if (k < 0) s = 0xCA;
        else { nd[0].net = others[k].ext; st.pan = others[k].pan; st.ch = others[k].ch; nd[0].sh = (uint16_t)(0x1000 + rand() % 0xE000); }
    } else if (!nd[0].net) {                                  /* coordinator: form a network */
        nd[0].net = nd[0].ieee; st.pan = (uint16_t)(1 + rand() % 0xFFF0); st.ch = 11; nd[0].sh = 0;
    }
    st.role_set = 0; st.permit = 0;
    post(EV_STARTUP, 20)->status = s;
    pthread_mutex_unlock(&mu);
    *status = 0;
    return 0;
}
SETTER(30, sim_SetOnNotifyStartupComplete, startup_fn, startup)
ORD(36, int32_t sim_SetDesignatedRole(int32_t hd, uint32_t role, uint64_t ext, uint16_t pan, uint16_t sh, uint32_t mask, uint64_t tc, uint8_t ctl)) {
    (void)pan; (void)sh; (void)mask; (void)tc; (void)ctl;
    LOCK_DEVICE(hd); st.role = (int)role; st.want = ext; st.role_set = 1; pthread_mutex_unlock(&mu);
    return 0;
}
ORD(37, int32_t sim_RequestNetworkDiscovery(int32_t hd, uint32_t mask, uint8_t dur, discovery_fn f)) {
    (void)mask; (void)dur;
    LOCK_DEVICE(hd);
    ev_t *e = post(EV_DISCOVERY, 80);
    e->dfn = f;
    for (int i = 0; i < 2; i++) {
        uint8_t *o = e->data + 16 * i;
        memcpy(o, &others[i].ext, 8); o[8] = others[i].ch; o[9] = 2; o[10] = 2; o[11] = o[12] = 15; o[13] = o[14] = o[15] = 1;
    }
    e->len = 32;
    pthread_mutex_unlock(&mu);
    return 0;
}
ORD(38, int32_t sim_RequestEnergyDetectionScan(int32_t hd, int32_t m, uint8_t d, void *f)) { (void)hd; (void)m; (void)d; (void)f; return 0; }
ORD(41, int32_t sim_RevertToFactoryFreshSettings(int32_t hd, int32_t full)) {
    (void)full;
    LOCK_DEVICE(hd); node_leave(nd); st.role = 0; pthread_mutex_unlock(&mu);
    return 0;
}
SETTER(42, sim_SetOnNotifyPermitJoining, permit_fn, permit_cb)
ORD(43, int32_t sim_SetCurrentChannel(int32_t hd, uint8_t ch, uint8_t *s)) { (void)hd; (void)ch; *s = 0; return 0; }
ORD(44, int32_t sim_RequestDataStub(void)) { return 0; }
ORD(45, int32_t sim_SetOnIndicateDataStub(int32_t hd, void *f)) { (void)hd; (void)f; return 0; }
ORD(46, int32_t sim_SetOnConfirmDataStub(int32_t hd, void *f)) { (void)hd; (void)f; return 0; }

/* ---- test hooks ---- */

/* Powers everything up fresh: the stick (closed) and in_network + pairing lamps (at most 4). With
 * in_network > 0 the stick already has a network holding those lamps; pairing lamps join when
 * joining is permitted. The library starts as after sim_reset(2, 1). */
static void reset_world(int32_t in_network, int32_t pairing) {
    pthread_mutex_lock(&mu);
    while (queue) { ev_t *e = queue; queue = e->next; free(e); }
    int hdev = st.hdev;                                       /* handles of earlier sessions stay invalid */
    memset(&st, 0, sizeof st);
    st.hdev = hdev;
    memset(nd, 0, sizeof nd);
    pthread_cond_signal(&cv);
    nd[0].present = 1; nd[0].ieee = 0x00158D0000ABCD01ULL; nd[0].sh = 0xFFFF;
    if (in_network > 0) { nd[0].net = nd[0].ieee; nd[0].sh = 0; st.pan = (uint16_t)(1 + rand() % 0xFFF0); st.ch = 11; }
    for (int i = 1; i < NODES && i <= in_network + pairing; i++) {
        node_t *n = &nd[i];
        n->present = 1; n->ieee = 0x0017880100A0B000ULL + i; n->sh = 0xFFFE; lamp_defaults(n);
        if (i <= in_network) { n->net = nd[0].net; n->sh = (uint16_t)(0x1000 * i + rand() % 0x0FFF + 1); }
        else n->pairing = 1;
    }
    pthread_mutex_unlock(&mu);
}
void sim_reset(int32_t in_network, int32_t pairing) { pthread_once(&once, power_up); reset_world(in_network, pairing); }

/* Reads the state of the stick (lamp -1) or of lamp 0..3. Keys: stick "open", "instances",
 * "endpoint", "extpan", "short", "permit"; lamp "joined", "short", "ieee", "on", "level", "x", "y",
 * "mired", "hue", "sat", "mode", "loop", "identify", "onlevel", "groups", "scenes", "binds",
 * "last_cluster", "last_cmd", "last_group", "group:<id>" (member?), "scene:<group>:<id>" (stored?). */
int64_t sim_get(int32_t lamp, const char *key) {
    int64_t v = -1; int a, b;
    pthread_mutex_lock(&mu);
    node_t *n = &nd[lamp < 0 ? 0 : (lamp + 1) % NODES];
    if (lamp < 0) {
        if (!strcmp(key, "open")) v = st.open;
        else if (!strcmp(key, "instances")) v = st.instances;
        else if (!strcmp(key, "endpoint")) v = st.endpoint;
        else if (!strcmp(key, "extpan")) v = (int64_t)nd[0].net;
        else if (!strcmp(key, "short")) v = nd[0].sh;
        else if (!strcmp(key, "permit")) v = st.permit;
    }
    else if (!strcmp(key, "joined")) v = in_net(n);
    else if (!strcmp(key, "short")) v = n->sh;
    else if (!strcmp(key, "ieee")) v = (int64_t)n->ieee;
    else if (!strcmp(key, "on")) v = n->on;
    else if (!strcmp(key, "level")) v = n->level;
    else if (!strcmp(key, "x")) v = n->x;
    else if (!strcmp(key, "y")) v = n->y;
    else if (!strcmp(key, "mired")) v = n->mired;
    else if (!strcmp(key, "hue")) v = n->hue;
    else if (!strcmp(key, "sat")) v = n->sat;
    else if (!strcmp(key, "mode")) v = n->mode;
    else if (!strcmp(key, "loop")) v = n->loop;
    else if (!strcmp(key, "identify")) v = n->identify;
    else if (!strcmp(key, "onlevel")) v = n->onlevel;
    else if (!strcmp(key, "groups")) v = n->ngroups;
    else if (!strcmp(key, "scenes")) v = n->nscenes;
    else if (!strcmp(key, "binds")) v = n->nbinds;
    else if (!strcmp(key, "last_cluster")) v = n->last_cluster;
    else if (!strcmp(key, "last_cmd")) v = n->last_cmd;
    else if (!strcmp(key, "last_group")) v = n->last_group;
    else if (sscanf(key, "group:%d", &a) == 1) v = group_index(n, (uint16_t)a) >= 0;
    else if (sscanf(key, "scene:%d:%d", &a, &b) == 2) v = scene_index(n, (uint16_t)a, (uint8_t)b) >= 0;
    pthread_mutex_unlock(&mu);
    return v;
}
