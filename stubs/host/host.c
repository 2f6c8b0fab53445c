/*
 * A stand-in for the Telsalin interpreter's native host library ("Host"), for running and testing
 * Telsalin.Net.Bridge without the real interpreter. It runs no language.
 *
 * It keeps arrays ("pockets") laid out the way POCKET.cs reads them, the local reference stack,
 * GC handle blocks, the native structs the bridge reads and writes, and a request queue. Its
 * "interpreter" knows only function names: the workspace it is given (TelsalinLoad.ws, or the file
 * that doInitForTesting names) is plain text, one function name a line. A listed function returns
 * its argument unchanged: the arguments come in through thunk 65 (delObjectToPock) and the same
 * pocket goes back through thunk 69 (delPockToType) as the requested result type. Calling a name
 * that is not listed answers SYNC_ERROR with error -1 ("method not found"); on a thread other than
 * the one that loaded the interpreter, where the C# reads no error code, it raises an exception.
 * A function record's saved interface is an object pocket of the interface's Type, kept as any
 * .NET object is; doGetSavedInterface answers a new GC handle of it.
 *
 * SDY (the workspace handle, "sdyalog") is the address of a workspace made by load_Interpreter or
 * doInitForTesting. Any other value, 0 included, names one default workspace that always exists.
 * One recursive mutex guards shared state; pocket reference counts are atomic. Thunks are never
 * called with the mutex held.
 *
 * Build: cc -shared -fPIC -O2 -Wall -o Telsalin.Net.Bridge.Host.Linux.dll host.c -lpthread
 */
#define _GNU_SOURCE
#include <errno.h>
#include <locale.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <wchar.h>

#define EXPORT __attribute__((visibility("default")))

typedef intptr_t SDY;   /* workspace handle */
typedef intptr_t HGC;   /* GC handle block: word 0 holds a .NET GCHandle */
typedef int32_t BOOL32;

/* Element types (ELTYPE in EnumsAndThunks.cs). QUAD and NET_BYTE only describe C# source/target data. */
enum { NONE = -1, APLBOOL = 1, APLSINT, APLINTG, APLLONG, APLDOUB, APLPNTR, APLWCHAR8, APLWCHAR16,
       APLWCHAR32, APLQUAD = 13, APLDECF = 14, NET_BYTE = 101 };
enum { ENONE = 0, EWSFULL = 1, ELENGTH = 5, EDOMAIN = 11, ENONCE = 16 };
/* Pocket types; TYPELNS is the stand-in's own (C# reads LNS pockets only through LNS.cs). */
enum { TYPELNS = 1, TYPEDEFUNCT = 3, TYPESTACK = 5, TYPEGEN = 7, TYPESIMPLE = 15 };
enum { SYNC_NEW = 0, SYNC_RUNMETHOD = 1, SYNC_RUNNINGMETHOD = 2, SYNC_DONE_RUNMETHOD = 3, SYNC_FINISHED = 4,
       SYNC_DO_GETINSTANCE = 5, SYNC_DONE_GETINSTANCE = 6, SYNC_DO_GETTEMPLATE = 7,
       SYNC_DONE_GETTEMPLATE = 8, SYNC_ERROR = 29, SYNC_DO_ENDTHREAD = 71 };
enum { SYNC_ERROR_METHODNOTFOUND = -1, SYNC_ERROR_GENERIC = -6 };
/* Thunk slots: 0-based field positions in the Thunks struct of EnumsAndThunks.cs. */
enum { TH_DESTROY = 10, TH_CREATE_EXCEPTION = 31, TH_TOSTRING = 51, TH_OBJECT_TO_POCK = 65,
       TH_POCK_TO_TYPE = 69 };

typedef struct POCKET POCKET;
typedef int (*DestroyFn)(void *, SDY, HGC, int);
typedef HGC (*CreateExceptionFn)(void *, SDY, int, const wchar_t *, const wchar_t *, const wchar_t *, HGC);
typedef int (*ToStringFn)(void *, SDY, HGC, HGC, POCKET **);
typedef int (*ObjectToPockFn)(void *, SDY, POCKET **, HGC, int);
typedef HGC (*PockToTypeFn)(void *, SDY, POCKET **, HGC, int);

static pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static pthread_cond_t g_cond = PTHREAD_COND_INITIALIZER;   /* signalled on every request state change */
#define LOCK() pthread_mutex_lock(&g_lock)
#define UNLOCK() pthread_mutex_unlock(&g_lock)

/* ------------------------------------------------------------------------------------------------
 * Text helpers. wchar_t is UTF-32 here; some imports pass UTF-16 or UTF-8.
 */
static int utf8_put(char *o, uint32_t c)
{
    if (c >= 0x110000 || (c >= 0xD800 && c < 0xE000)) c = 0xFFFD;
    if (c < 0x80) { o[0] = c; return 1; }
    if (c < 0x800) { o[0] = 0xC0 | c >> 6; o[1] = 0x80 | (c & 0x3F); return 2; }
    if (c < 0x10000) { o[0] = 0xE0 | c >> 12; o[1] = 0x80 | (c >> 6 & 0x3F); o[2] = 0x80 | (c & 0x3F); return 3; }
    o[0] = 0xF0 | c >> 18; o[1] = 0x80 | (c >> 12 & 0x3F); o[2] = 0x80 | (c >> 6 & 0x3F); o[3] = 0x80 | (c & 0x3F);
    return 4;
}

/* Decodes one code point and advances *ps; malformed input gives U+FFFD. */
static uint32_t utf8_get(const unsigned char **ps)
{
    static const uint32_t least[] = { 0, 0x80, 0x800, 0x10000 };
    const unsigned char *s = *ps;
    uint32_t c = *s++;
    int n = c < 0x80 ? 0 : c >= 0xF0 && c <= 0xF4 ? 3 : c >= 0xE0 && c <= 0xEF ? 2 : c >= 0xC2 && c <= 0xDF ? 1 : -1;
    int ok = n >= 0;
    if (n > 0) c &= 0x3F >> n;
    for (int i = 0; i < n && ok; i++, s++) {
        if ((*s & 0xC0) != 0x80) ok = 0;
        else c = c << 6 | (*s & 0x3F);
    }
    *ps = s;
    return ok && c >= least[n > 0 ? n : 0] && c < 0x110000 && !(c >= 0xD800 && c < 0xE000) ? c : 0xFFFD;
}

/* A malloc'ed UTF-8 copy of a NUL-terminated UTF-16 (width 2) or UTF-32 (width 4) string. */
static char *to_utf8(const void *s, int width)
{
    const uint16_t *s16 = s;
    const uint32_t *s32 = s;
    size_t n = 0;
    if (!s) return NULL;
    while (width == 2 ? s16[n] : s32[n]) n++;
    char *o = malloc(4 * n + 1), *q = o;
    if (!o) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = width == 2 ? s16[i] : s32[i];
        if (width == 2 && c >= 0xD800 && c < 0xDC00 && i + 1 < n && s16[i + 1] >= 0xDC00 && s16[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s16[++i] - 0xDC00);
        q += utf8_put(q, c);
    }
    *q = 0;
    return o;
}

static wchar_t *wcs_part(const wchar_t *s, size_t n)
{
    wchar_t *o = malloc((n + 1) * sizeof *o);
    if (o) {
        wmemcpy(o, s, n);
        o[n] = 0;
    }
    return o;
}

static void say(int tabs, const char *prefix, const char *text)
{
    fprintf(stderr, "%*s%s%s\n", 2 * (tabs > 0 ? tabs : 0), "", prefix, text ? text : "");
}

/* ------------------------------------------------------------------------------------------------
 * GC handle blocks. C# reads only word 0, the GCHandle.
 */
typedef struct {
    intptr_t gch;
    int32_t hash;
    uint32_t flags;
    wchar_t *stack, *str, *type;
    intptr_t *thunks;
} HBLOCK;
#define HB_IN_PLACE 0x100   /* built in a caller's block: Destroy does not free it */

static intptr_t *g_thunks;  /* the last thunk table seen anywhere; used when a workspace has none */

static void note_thunks(void *t)
{
    if (t) __atomic_store_n(&g_thunks, (intptr_t *)t, __ATOMIC_RELEASE);
}

EXPORT HGC CreateGCHANDLE(void *p_gchandle, int32_t hash, intptr_t gch, const wchar_t *stack,
                          const wchar_t *str, const wchar_t *type, void *thunks)
{
    HBLOCK *h = p_gchandle ? p_gchandle : malloc(sizeof *h);
    if (!h) return 0;
    *h = (HBLOCK){ gch, hash, p_gchandle ? HB_IN_PLACE : 0, stack ? wcsdup(stack) : NULL,
                   str ? wcsdup(str) : NULL, type ? wcsdup(type) : NULL, thunks };
    note_thunks(thunks);
    return (HGC)h;
}

EXPORT intptr_t DestroyGCHANDLE(HGC handle)
{
    HBLOCK *h = (HBLOCK *)handle;
    if (!h) return 0;
    intptr_t gch = h->gch;
    free(h->stack);
    free(h->str);
    free(h->type);
    if (!(h->flags & HB_IN_PLACE)) free(h);
    return gch;
}

/* Releases a handle the Host owns: thunk Destroy frees both the GCHandle and the block. */
static void destroy_handle(HGC handle)
{
    if (!handle) return;
    intptr_t *t = ((HBLOCK *)handle)->thunks;
    if (!t) t = __atomic_load_n(&g_thunks, __ATOMIC_ACQUIRE);
    if (t && t[0] && t[TH_DESTROY]) ((DestroyFn)t[TH_DESTROY])(NULL, 0, handle, 0);
    else DestroyGCHANDLE(handle);   /* no bridge to free the GCHandle: it leaks */
}

/* ------------------------------------------------------------------------------------------------
 * Pockets. Words 0 and 1 are the reference count and byte size, word 2 the zones (type bits 0-3,
 * rank bits 4-7, element type bits 8-11), then the dims, then the data. Past word 2:
 *   TYPESTACK (object):  w[0] object handle, w[1] type handle (the pocket owns both)
 *   TYPEDEFUNCT:         w[0] char *UTF-8 name, w[1] instance, w[2] class
 *   TYPELNS:             w[0] link, w[1] PCOUNT, w[2..] pockets, then raw values (LNS.cs)
 * Booleans take one byte each; a decimal is a 40-byte cell holding its text.
 */
struct POCKET {
    intptr_t rc;
    intptr_t size;
    uintptr_t zones;
    intptr_t w[];
};
#define IMMORTAL ((intptr_t)1 << 62)
#define TYPE(p) ((int)((p)->zones & 0xF))
#define RANK(p) ((int)((p)->zones >> 4 & 0xF))
#define ELTYPE(p) ((int)((p)->zones >> 8 & 0xF))
#define DATA(p) ((void *)((char *)(p) + sizeof(POCKET) + RANK(p) * sizeof(intptr_t)))
#define ELEMS(p) ((POCKET **)DATA(p))
#define DECF_CELL 40
#define ISCHAR(t) ((t) == APLWCHAR8 || (t) == APLWCHAR16 || (t) == APLWCHAR32)

static POCKET *K[15];                  /* named constants, immortal */
static POCKET *g_nowhere;              /* the slot get_pp gives for a bad path; always 0 */
static locale_t g_c_locale;

static int64_t bound(const POCKET *p)
{
    int64_t n = 1;
    if (TYPE(p) == TYPEGEN || TYPE(p) == TYPESIMPLE)
        for (int i = 0; i < RANK(p); i++) n *= p->w[i];
    return n;
}

static int elsize(int t)
{
    switch (t) {
    case APLBOOL: case APLSINT: case APLWCHAR8: case NET_BYTE: return 1;
    case APLINTG: case APLWCHAR16: return 2;
    case APLLONG: case APLWCHAR32: return 4;
    case APLDOUB: case APLPNTR: case APLQUAD: return 8;
    case APLDECF: return DECF_CELL;
    default: return 0;
    }
}

static void ref(POCKET *p)
{
    if (p && !(p->rc & IMMORTAL)) __atomic_add_fetch(&p->rc, 1, __ATOMIC_RELAXED);
}

static void unref(POCKET *p)
{
    if (!p || (p->rc & IMMORTAL) || __atomic_sub_fetch(&p->rc, 1, __ATOMIC_ACQ_REL) != 0) return;
    switch (TYPE(p)) {
    case TYPEGEN:
        for (int64_t i = 0, n = bound(p) > 0 ? bound(p) : 1; i < n; i++) unref(ELEMS(p)[i]);
        break;
    case TYPESTACK:
        destroy_handle(p->w[0]);
        destroy_handle(p->w[1]);
        break;
    case TYPEDEFUNCT:
        free((char *)p->w[0]);
        break;
    case TYPELNS:
        unref((POCKET *)p->w[0]);
        for (intptr_t i = 0; i < p->w[1]; i++) unref((POCKET *)p->w[2 + i]);
        break;
    }
    free(p);
}

static POCKET *newpock(int type, int eltype, int rank, size_t databytes)
{
    size_t size = sizeof(POCKET) + rank * sizeof(intptr_t) + ((databytes + 7) & ~(size_t)7);
    POCKET *p = calloc(1, size);
    if (p) {
        p->rc = 1;
        p->size = size;
        p->zones = type | rank << 4 | eltype << 8;
    }
    return p;
}

/* A fresh zeroed array; nested arrays get max(bound,1) slots, each holding the constant 0. */
static POCKET *newarray(int eltype, int rank, const int32_t *dims, int *err)
{
    int64_t n = 1;
    size_t bytes;
    *err = ENONCE;
    if (eltype < APLBOOL || (eltype > APLWCHAR32 && eltype != APLDECF)) return NULL;
    *err = ELENGTH;
    if (rank < 0 || rank > 15 || (rank > 0 && !dims)) return NULL;
    for (int i = 0; i < rank; i++)
        if (dims[i] < 0) return NULL;
    *err = EWSFULL;
    for (int i = 0; i < rank; i++)
        if (__builtin_mul_overflow(n, (int64_t)dims[i], &n) || n > ((int64_t)1 << 40)) return NULL;
    if (__builtin_mul_overflow((size_t)(n > 0 ? n : 1), (size_t)elsize(eltype), &bytes)) return NULL;
    POCKET *p = newpock(eltype == APLPNTR ? TYPEGEN : TYPESIMPLE, eltype, rank, bytes);
    if (!p) return NULL;
    for (int i = 0; i < rank; i++) p->w[i] = dims[i];
    if (eltype == APLPNTR)
        for (int64_t i = 0; i < (n > 0 ? n : 1); i++) ELEMS(p)[i] = K[0];
    *err = ENONE;
    return p;
}

/* One element as a value: an integer, a double, or a character code (in i). */
typedef struct {
    char k;   /* 'i', 'd' or 'c' */
    int64_t i;
    double d;
} VAL;

static VAL decf_value(const char *t)
{
    const char *dot = strchr(t, '.');
    if (!*t) return (VAL){ 'i', 0, 0 };
    if (!strpbrk(t, "eE") && (!dot || dot[1 + strspn(dot + 1, "0")] == 0)) {
        errno = 0;
        long long v = strtoll(t, NULL, 10);
        if (!errno) return (VAL){ 'i', v, 0 };
    }
    return (VAL){ 'd', 0, strtod_l(t, NULL, g_c_locale) };
}

/* Decimal text as doStringToDecf accepts it: [sign] digits [. digits] [exponent]. */
static int decf_valid(const char *s)
{
    size_t digits;
    if (strlen(s) >= DECF_CELL) return 0;
    s += *s == '-' || *s == '+';
    digits = strspn(s, "0123456789");
    s += digits;
    if (*s == '.') {
        size_t more = strspn(++s, "0123456789");
        s += more;
        digits += more;
    }
    if (digits && (*s == 'e' || *s == 'E')) {
        s += 1 + (s[1] == '-' || s[1] == '+');
        if (!strspn(s, "0123456789")) return 0;
        s += strspn(s, "0123456789");
    }
    return digits && !*s;
}

static int getel(int t, const void *data, int64_t n, VAL *v)
{
    const char *d = data;
    switch (t) {
    case APLBOOL: case APLSINT: *v = (VAL){ 'i', ((const int8_t *)d)[n], 0 }; break;
    case NET_BYTE: *v = (VAL){ 'i', ((const uint8_t *)d)[n], 0 }; break;
    case APLINTG: *v = (VAL){ 'i', ((const int16_t *)d)[n], 0 }; break;
    case APLLONG: *v = (VAL){ 'i', ((const int32_t *)d)[n], 0 }; break;
    case APLQUAD: *v = (VAL){ 'i', ((const int64_t *)d)[n], 0 }; break;
    case APLDOUB: *v = (VAL){ 'd', 0, ((const double *)d)[n] }; break;
    case APLWCHAR8: *v = (VAL){ 'c', ((const uint8_t *)d)[n], 0 }; break;
    case APLWCHAR16: *v = (VAL){ 'c', ((const uint16_t *)d)[n], 0 }; break;
    case APLWCHAR32: *v = (VAL){ 'c', ((const uint32_t *)d)[n], 0 }; break;
    case APLDECF: *v = decf_value(d + n * DECF_CELL); break;
    default: return ENONCE;
    }
    return ENONE;
}

/* Stores v as element n of type t: EDOMAIN if it does not fit, ENONCE for an unknown type. */
static int putel(int t, void *data, int64_t n, VAL v)
{
    char *d = data;
    int64_t lo, hi;
    if (t == APLDECF) {
        char *cell = d + n * DECF_CELL;
        if (v.k == 'i') snprintf(cell, DECF_CELL, "%lld", (long long)v.i);
        else if (v.k == 'd' && fabs(v.d) < 7.9e28) {
            snprintf(cell, DECF_CELL, "%.17g", v.d);
            for (char *c = cell; *c; c++) if (*c == ',') *c = '.';   /* in case of a foreign LC_NUMERIC */
        } else return EDOMAIN;
        return ENONE;
    }
    if (t == APLDOUB) {
        if (v.k == 'c') return EDOMAIN;
        ((double *)d)[n] = v.k == 'd' ? v.d : (double)v.i;
        return ENONE;
    }
    if ((v.k == 'c') != ISCHAR(t)) return EDOMAIN;
    if (v.k == 'd') {
        if (v.d != floor(v.d) || !(fabs(v.d) < 9.2e18)) return EDOMAIN;
        v.i = (int64_t)v.d;
    }
    switch (t) {
    case APLBOOL: lo = 0; hi = 1; break;
    case APLSINT: lo = INT8_MIN; hi = INT8_MAX; break;
    case APLINTG: lo = INT16_MIN; hi = INT16_MAX; break;
    case APLLONG: lo = INT32_MIN; hi = INT32_MAX; break;
    case APLQUAD: lo = INT64_MIN; hi = INT64_MAX; break;
    case NET_BYTE: case APLWCHAR8: lo = 0; hi = 0xFF; break;
    case APLWCHAR16: lo = 0; hi = 0xFFFF; break;
    case APLWCHAR32: lo = 0; hi = 0x10FFFF; break;
    default: return ENONCE;
    }
    if (v.i < lo || v.i > hi) return EDOMAIN;
    switch (elsize(t)) {
    case 1: ((uint8_t *)d)[n] = (uint8_t)v.i; break;
    case 2: ((uint16_t *)d)[n] = (uint16_t)v.i; break;
    case 4: ((uint32_t *)d)[n] = (uint32_t)v.i; break;
    default: ((int64_t *)d)[n] = v.i; break;
    }
    return ENONE;
}

static int copyels(int from, const void *src, int to, void *dst, int64_t n)
{
    VAL v;
    int err = ENONE;
    if (from == to && elsize(from)) {
        memcpy(dst, src, n * elsize(from));
        return ENONE;
    }
    for (int64_t i = 0; i < n && !err; i++)
        if (!(err = getel(from, src, i, &v))) err = putel(to, dst, i, v);
    return err;
}

/* A malloc'ed UTF-8 copy of a character array's text, or NULL. */
static char *pocket_text(const POCKET *p)
{
    VAL v;
    if (!p || TYPE(p) != TYPESIMPLE || !ISCHAR(ELTYPE(p))) return NULL;
    char *o = malloc(4 * bound(p) + 1), *q = o;
    for (int64_t i = 0; o && i < bound(p); i++) {
        getel(ELTYPE(p), DATA(p), i, &v);
        q += utf8_put(q, (uint32_t)v.i);
    }
    if (o) *q = 0;
    return o;
}

static POCKET *immortal(POCKET *p)
{
    p->rc = IMMORTAL;
    return p;
}

static POCKET *constant(int eltype, int rank, int n, const char *bytes)
{
    int err;
    POCKET *p = newarray(eltype, rank, (int32_t[]){ n }, &err);
    memcpy(DATA(p), bytes, n);
    return immortal(p);
}

/* ------------------------------------------------------------------------------------------------
 * Workspaces and the local reference stack.
 */
typedef struct LOCAL {          /* one registered slot: the caller holds &own */
    POCKET *own;
    pthread_t owner;
    struct LOCAL *prev, *next;
} LOCAL;

typedef struct NAMED {          /* a saved handle: type builder or event dictionary */
    struct NAMED *next;
    int32_t idx;
    HGC handle;
    char *name;
} NAMED;

typedef struct WS {
    struct WS *next;
    intptr_t *thunks;
    pthread_t loader;
    int loaded;
    LOCAL *top;
    char **fns;                 /* the functions the workspace lists */
    int nfns;
    wchar_t **keys, **values;   /* settings from the command line */
    int nsettings;
    HGC exception;
    NAMED *builders, *events;
    int32_t ninstances, nclasses;
} WS;

static WS *g_workspaces;
static WS g_default;

static WS *find_ws(SDY sdy)
{
    WS *w;
    LOCK();
    for (w = g_workspaces; w && (SDY)w != sdy; w = w->next) {}
    UNLOCK();
    return w;
}

static WS *ws_of(SDY sdy)
{
    WS *w = find_ws(sdy);
    return w ? w : &g_default;
}

/* Thunk slot `slot` of the workspace's table (or of the last table seen), or 0. */
static intptr_t thunk(WS *ws, int slot)
{
    intptr_t *t = ws->thunks ? ws->thunks : __atomic_load_n(&g_thunks, __ATOMIC_ACQUIRE);
    return t && t[0] ? t[slot] : 0;
}

static LOCAL *find_local(WS *ws, POCKET **lp)
{
    LOCAL *x;
    for (x = ws->top; x && &x->own != lp; x = x->prev) {}
    return x;
}

static void unlink_local(WS *ws, LOCAL *x)
{
    if (x->prev) x->prev->next = x->next;
    if (x->next) x->next->prev = x->prev;
    else ws->top = x->prev;
}

static LOCAL *push_local(WS *ws)
{
    LOCAL *x = calloc(1, sizeof *x);
    if (!x) return NULL;
    x->owner = pthread_self();
    LOCK();
    x->prev = ws->top;
    if (ws->top) ws->top->next = x;
    ws->top = x;
    UNLOCK();
    return x;
}

/* Unregisters lp; with cut, also every later local of the same thread, releasing what they hold. */
static void drop_locals(SDY sdy, POCKET **lp, int cut)
{
    WS *ws = ws_of(sdy);
    LOCAL *x, *y, *prev, *gone = NULL;
    LOCK();
    x = find_local(ws, lp);
    for (y = x ? ws->top : NULL; y; y = y == x ? NULL : prev) {
        prev = y->prev;
        if (y == x || (cut && pthread_equal(y->owner, x->owner))) {
            unlink_local(ws, y);
            y->next = gone;
            gone = y;
        }
    }
    UNLOCK();
    while (gone) {
        y = gone;
        gone = y->next;
        if (cut) unref(y->own);
        free(y);
    }
}

EXPORT POCKET **regp_alloc(SDY sdy)
{
    LOCAL *x = push_local(ws_of(sdy));
    return x ? &x->own : &g_nowhere;
}

EXPORT void remp_free(SDY sdy, POCKET **lp) { drop_locals(sdy, lp, 0); }
EXPORT void cutp(SDY sdy, POCKET **lp) { drop_locals(sdy, lp, 1); }

/* index[len-1] is applied first, to the pocket in the slot: the innermost pick comes first. */
EXPORT POCKET **get_pp(SDY sdy, POCKET **lp, const int32_t *index, int32_t len)
{
    POCKET **slot = lp ? lp : &g_nowhere;
    for (int k = len - 1; k >= 0; k--) {
        POCKET *q = *slot;
        if (!q || TYPE(q) != TYPEGEN || index[k] < 0 || index[k] >= (bound(q) > 0 ? bound(q) : 1)) {
            g_nowhere = NULL;
            return &g_nowhere;
        }
        slot = &ELEMS(q)[index[k]];
    }
    return slot;
}

EXPORT void *set_pp(SDY sdy, POCKET **lp, const int32_t *index, int32_t len, POCKET *p, BOOL32 inc)
{
    POCKET **slot = get_pp(sdy, lp, index, len);
    if (slot == &g_nowhere) {
        if (!inc) unref(p);   /* the caller's reference had nowhere to go */
        return slot;
    }
    if (inc) ref(p);
    unref(__atomic_exchange_n(slot, p, __ATOMIC_ACQ_REL));
    return slot;
}

/* ------------------------------------------------------------------------------------------------
 * Making and reading pockets.
 */
EXPORT POCKET *dogetarray(SDY sdy, int32_t totype, int32_t rank, const int32_t *dims, const void *data, int32_t fmtype)
{
    int err;
    POCKET *p = newarray(totype, rank, dims, &err);
    if (p && data && fmtype != NONE && bound(p) > 0) {
        err = totype == APLPNTR ? ENONCE : copyels(fmtype, data, totype, DATA(p), bound(p));
        if (err) {
            free(p);
            p = NULL;
        }
    }
    return p ? p : (POCKET *)(intptr_t)err;   /* an error code is 0..0x200, never a pointer */
}

/* A scalar integer of the smallest type that holds it. */
EXPORT POCKET *doscalnum(SDY sdy, int32_t v)
{
    int err, t = v == 0 || v == 1 ? APLBOOL : v == (int8_t)v ? APLSINT : v == (int16_t)v ? APLINTG : APLLONG;
    POCKET *p = newarray(t, 0, NULL, &err);
    if (!p) return K[8];
    putel(t, DATA(p), 0, (VAL){ 'i', v, 0 });
    return p;
}

EXPORT POCKET *doGetNamedConst(SDY sdy, int32_t which)
{
    return which >= 0 && which < 15 ? K[which] : K[8];
}

/* A character vector of the narrowest type: WCHAR8 for ASCII, else WCHAR16 or WCHAR32. */
EXPORT POCKET *doStringToPock(SDY sdy, const char *utf8)
{
    const unsigned char *s = (const unsigned char *)(utf8 ? utf8 : "");
    uint32_t *cps = malloc((strlen((const char *)s) + 1) * sizeof *cps), top = 0;
    int32_t n = 0;
    int err;
    if (!cps) return K[3];
    while (*s) {
        cps[n] = utf8_get(&s);
        if (cps[n] > top) top = cps[n];
        n++;
    }
    int t = top < 0x80 ? APLWCHAR8 : top <= 0xFFFF ? APLWCHAR16 : APLWCHAR32;
    POCKET *p = n ? newarray(t, 1, &n, &err) : NULL;
    for (int32_t i = 0; p && i < n; i++) putel(t, DATA(p), i, (VAL){ 'c', cps[i], 0 });
    free(cps);
    return p ? p : K[3];
}

EXPORT POCKET *doObjectToNamespace(SDY sdy, HGC obj, HGC type)
{
    POCKET *p = newpock(TYPESTACK, 0, 0, 2 * sizeof(intptr_t));
    if (!p) return K[8];
    p->w[0] = obj;
    p->w[1] = type;
    return p;
}

EXPORT HGC doGetObject(SDY sdy, POCKET *p) { return p && TYPE(p) == TYPESTACK ? p->w[0] : 0; }

EXPORT double doGetNumber(SDY sdy, POCKET *p, int32_t i)
{
    VAL v;
    if (!p || TYPE(p) != TYPESIMPLE || i < 0 || i >= bound(p) || getel(ELTYPE(p), DATA(p), i, &v) || v.k == 'c')
        return NAN;
    return v.k == 'd' ? v.d : (double)v.i;
}

/* Copies all bound(p) elements into dst as type dtype; nonzero when a value does not fit. */
EXPORT int32_t do_copy_out(SDY sdy, POCKET *p, void *dst, int32_t dtype)
{
    if (!p || !dst || TYPE(p) != TYPESIMPLE) return ENONCE;
    return copyels(ELTYPE(p), DATA(p), dtype, dst, bound(p));
}

EXPORT int32_t doMinMax(SDY sdy, POCKET *p, int32_t *min, int32_t *max)
{
    VAL v;
    int32_t x;
    if (!p || TYPE(p) != TYPESIMPLE) return EDOMAIN;
    if (bound(p) == 0) return ELENGTH;
    for (int64_t i = 0; i < bound(p); i++) {
        if (getel(ELTYPE(p), DATA(p), i, &v) || putel(APLLONG, &x, 0, v)) return EDOMAIN;
        if (i == 0 || x < *min) *min = x;
        if (i == 0 || x > *max) *max = x;
    }
    return ENONE;
}

EXPORT int32_t doStringToDecf(SDY sdy, POCKET *p, int32_t i, const char *utf8)
{
    if (!p || TYPE(p) != TYPESIMPLE || ELTYPE(p) != APLDECF || i < 0 || i >= bound(p)) return EDOMAIN;
    char *cell = (char *)DATA(p) + (size_t)i * DECF_CELL;
    int ok = utf8 && decf_valid(utf8);
    strcpy(cell, ok ? utf8 : "0");
    return ok ? ENONE : EDOMAIN;
}

EXPORT int32_t doDecfToString(SDY sdy, POCKET *p, int32_t i, char *buf64)
{
    if (!p || TYPE(p) != TYPESIMPLE || ELTYPE(p) != APLDECF || i < 0 || i >= bound(p)) return 0;
    const char *cell = (const char *)DATA(p) + (size_t)i * DECF_CELL;
    if (!*cell) cell = "0";
    size_t n = strlen(cell);
    memcpy(buf64, cell, n);
    return (int32_t)n;
}

/*
 * Replaces a nested array whose items are all simple scalars, all numbers or all characters, with
 * a simple array of the same shape and the widest of their types. Anything else is left as it is.
 */
EXPORT void docoalesce(SDY sdy, POCKET **slot)
{
    POCKET *p = slot ? *slot : NULL, *q;
    int t = 0, err;
    VAL v;
    if (!p || TYPE(p) != TYPEGEN || bound(p) == 0) return;
    for (int64_t i = 0; i < bound(p); i++) {
        POCKET *e = ELEMS(p)[i];
        if (!e || TYPE(e) != TYPESIMPLE || RANK(e) != 0 || (i && ISCHAR(ELTYPE(e)) != ISCHAR(t))) return;
        if (ELTYPE(e) > t) t = ELTYPE(e);   /* the codes rise with width: BOOL..DOUB, DECF; WCHAR8..32 */
    }
    int32_t dims[15];
    for (int i = 0; i < RANK(p); i++) dims[i] = (int32_t)p->w[i];
    if (!(q = newarray(t, RANK(p), dims, &err))) return;
    for (int64_t i = 0; i < bound(p); i++) {
        POCKET *e = ELEMS(p)[i];
        if (getel(ELTYPE(e), DATA(e), 0, &v) || putel(t, DATA(q), i, v)) {
            free(q);
            return;
        }
    }
    *slot = q;
    unref(p);
}

/* Function pockets: the name (UTF-8, no NUL) and its byte count; 0 when p is not a function. */
EXPORT int32_t doGetFunctionInfo(SDY sdy, POCKET *p, char *name, int32_t len, int32_t *idx, int32_t *idx_class)
{
    *idx = *idx_class = 0;
    if (!p || TYPE(p) != TYPEDEFUNCT || !name) return 0;
    size_t n = strlen((const char *)p->w[0]);
    if (n > (size_t)len) n = len;
    memcpy(name, (const char *)p->w[0], n);
    *idx = (int32_t)p->w[1];
    *idx_class = (int32_t)p->w[2];
    return (int32_t)n;
}

/* ------------------------------------------------------------------------------------------------
 * The workspace's function list and settings.
 */
static int listed(WS *ws, const char *name)
{
    int found = 0;
    LOCK();
    for (int i = 0; name && i < ws->nfns && !found; i++) found = !strcmp(ws->fns[i], name);
    UNLOCK();
    return found;
}

static void add_name(WS *ws, const char *name, size_t n)
{
    char *s = strndup(name, n), **fns;
    LOCK();
    if (s && !listed(ws, s) && (fns = realloc(ws->fns, (ws->nfns + 1) * sizeof *fns))) {
        ws->fns = fns;
        ws->fns[ws->nfns++] = s;
        s = NULL;
    }
    UNLOCK();
    free(s);
}

/* Workspace text: one function name a line; surrounding blanks and empty lines are ignored. */
static void add_names(WS *ws, const char *text, size_t len)
{
    const char *end = text ? text + len : NULL;
    while (text && text < end) {
        const char *eol = memchr(text, '\n', end - text);
        const char *b = text, *e = eol ? eol : end;
        while (b < e && strchr(" \t\r", *b)) b++;
        while (e > b && strchr(" \t\r", e[-1])) e--;
        if (e > b) add_name(ws, b, e - b);
        text = eol ? eol + 1 : end;
    }
}

static void load_file(WS *ws, const wchar_t *path)
{
    char *name = to_utf8(path, 4), *text = NULL;
    FILE *f = name ? fopen(name, "rb") : NULL;
    long n = f && !fseek(f, 0, SEEK_END) ? ftell(f) : -1;
    if (n >= 0 && !fseek(f, 0, SEEK_SET) && (text = malloc(n + 1)) && fread(text, 1, n, f) == (size_t)n)
        add_names(ws, text, n);
    if (f) fclose(f);
    free(text);
    free(name);
}

/* "K=V K=V ": a setting starts at a word that holds '='; so a value may hold spaces. */
static void parse_settings(WS *ws, const wchar_t *s)
{
    while (s && *s) {
        while (*s == L' ') s++;
        const wchar_t *eq = wcschr(s, L'='), *v, *e;
        if (!eq) break;
        for (v = e = eq + 1;;) {
            const wchar_t *sp = wcschr(e, L' '), *w;
            if (!sp) {
                e += wcslen(e);
                break;
            }
            for (w = sp; *w == L' '; w++) {}
            size_t wl = wcscspn(w, L" ");
            if (!*w || wmemchr(w, L'=', wl)) {
                e = sp;
                break;
            }
            e = w + wl;
        }
        wchar_t **k = realloc(ws->keys, (ws->nsettings + 1) * sizeof *k);
        if (k) ws->keys = k;
        wchar_t **val = realloc(ws->values, (ws->nsettings + 1) * sizeof *val);
        if (val) ws->values = val;
        if (!k || !val) break;
        k[ws->nsettings] = wcs_part(s, eq - s);
        val[ws->nsettings++] = wcs_part(v, e - v);
        s = e;
    }
}

EXPORT int32_t doGetSetting(SDY sdy, const wchar_t *name, const wchar_t **value)
{
    WS *ws = ws_of(sdy);
    *value = NULL;
    LOCK();
    for (int i = 0; name && i < ws->nsettings && !*value; i++)
        if (ws->keys[i] && !wcscmp(ws->keys[i], name)) *value = ws->values[i];
    UNLOCK();
    return *value ? 0 : -1;
}

/* ------------------------------------------------------------------------------------------------
 * The native structs the bridge reads and writes. Each field is one X(struct, kind, name) line:
 *   z  raw word               H  GC handle block (never destroyed here: C# owns or destroys it)
 *   O  owned malloc'ed block  i  int32     u  uint32 enum     b  4-byte BOOL
 *   W  owned wchar_t* string (a setter frees the old value)
 *   L  a LOCALP slot: a getter only, returning the address of the embedded POCKET* field
 * X_allocate returns a zeroed block; X_free frees owned strings and releases slot pockets.
 */
#define F_NAMESPACEINFO(X, S) \
    X(S, z, ws) \
    X(S, H, ns) \
    X(S, H, ass) \
    X(S, L, cls) \
    X(S, L, qusing) \
    X(S, i, idx) \
    X(S, i, flags) \
    X(S, b, is_interface) \
    X(S, W, name) \
    X(S, W, baseclass) \
    X(S, W, interfaces) \
    X(S, W, file) \
    X(S, H, basetype) \
    X(S, W, genericTypeParameters)
#define F_BOUNDINFO(X, S) \
    X(S, W, stmpws) \
    X(S, W, sexe) \
    X(S, W, sresource) \
    X(S, W, scmdline) \
    X(S, W, sicon) \
    X(S, W, ssignkey) \
    X(S, W, ssigntool) \
    X(S, u, flags) \
    X(S, i, eval_duration) \
    X(S, u, isolation) \
    X(S, i, unicode)
#define F_WORKSPACEINFO(X, S) \
    X(S, z, size) \
    X(S, z, bInfo)
#define F_FUNCTIONINFO(X, S) \
    X(S, z, size) \
    X(S, W, external_name) \
    X(S, W, internal_name) \
    X(S, L, args) \
    X(S, u, flags)
#define F_NETFIELDINFO(X, S) \
    X(S, z, size) \
    X(S, W, name) \
    X(S, L, type) \
    X(S, L, trigger) \
    X(S, L, value) \
    X(S, u, flags)
#define F_TelsalinLoad(X, S) \
    X(S, z, size) \
    X(S, O, ws) \
    X(S, i, len) \
    X(S, H, ass) \
    X(S, H, type) \
    X(S, H, basetype) \
    X(S, W, wsid) \
    X(S, W, name) \
    X(S, W, adname) \
    X(S, u, isolation) \
    X(S, i, idx_class) \
    X(S, z, thunks)
#define F_ExecuteMethodArgs(X, S) \
    X(S, z, size) \
    X(S, H, id) \
    X(S, H, type) \
    X(S, H, methods) \
    X(S, H, method) \
    X(S, i, index) \
    X(S, z, types) \
    X(S, z, tlen) \
    X(S, z, casts) \
    X(S, z, clen) \
    X(S, i, baseref) \
    X(S, i, error) \
    X(S, i, generics_error) \
    X(S, L, args) \
    X(S, H, iargs) \
    X(S, H, byrefs) \
    X(S, H, irslt)
#define F_AccessPropertyArgs(X, S) \
    X(S, z, size) \
    X(S, H, id) \
    X(S, H, props) \
    X(S, H, prop) \
    X(S, i, index) \
    X(S, H, args) \
    X(S, H, byrefs) \
    X(S, H, rslt) \
    X(S, H, trslt) \
    X(S, b, assign) \
    X(S, b, indexable) \
    X(S, L, pargs) \
    X(S, i, error)
#define F_GetMethodDisplayFormArgs(X, S) \
    X(S, z, size) \
    X(S, H, methods) \
    X(S, L, rslt)
#define F_AccessEnumeratorArgs(X, S) \
    X(S, z, size) \
    X(S, H, rslt) \
    X(S, H, enumerable) \
    X(S, H, enumerator)
#define F_AccessFieldArgs(X, S) \
    X(S, z, size) \
    X(S, H, rslt) \
    X(S, H, obj) \
    X(S, H, field) \
    X(S, L, value)
#define F_CallToStringArgs(X, S) \
    X(S, z, size) \
    X(S, H, obj) \
    X(S, H, type) \
    X(S, L, rslt)
#define F_GetStackArgs(X, S) \
    X(S, z, size) \
    X(S, L, rslt) \
    X(S, i, depth)
#define F_NET_FROM_APL(X, S) \
    X(S, z, param_ptr) \
    X(S, i, done) \
    X(S, H, ex) \
    X(S, i, err)

/* Per kind: the C type, how an old value is dropped, and the accessors. */
#define T_z intptr_t
#define T_H intptr_t
#define T_O intptr_t
#define T_i int32_t
#define T_u uint32_t
#define T_b BOOL32
#define T_W wchar_t *
#define T_L POCKET *
#define DROP_z(x)
#define DROP_H(x)
#define DROP_O(x) free((void *)(x))
#define DROP_i(x)
#define DROP_u(x)
#define DROP_b(x)
#define DROP_W(x) free(x)
#define DROP_L(x) unref(x)
#define GETSET(S, k, f) \
    EXPORT T_##k S##_get_##f(intptr_t p) { return ((S *)p)->f; } \
    EXPORT void S##_set_##f(intptr_t p, T_##k v) { S *s = (S *)p; DROP_##k(s->f); s->f = v; }
#define ACC_z(S, f) GETSET(S, z, f)
#define ACC_H(S, f) GETSET(S, H, f)
#define ACC_O(S, f) GETSET(S, O, f)
#define ACC_i(S, f) GETSET(S, i, f)
#define ACC_u(S, f) GETSET(S, u, f)
#define ACC_b(S, f) GETSET(S, b, f)
#define ACC_W(S, f) GETSET(S, W, f)
#define ACC_L(S, f) EXPORT POCKET **S##_get_##f(intptr_t p) { return &((S *)p)->f; }

#define DECLARE(S, k, f) T_##k f;
#define ACCESSORS(S, k, f) ACC_##k(S, f)
#define DROP(S, k, f) DROP_##k(s->f);
#define FAMILY(S) \
    typedef struct { F_##S(DECLARE, S) } S; \
    F_##S(ACCESSORS, S) \
    EXPORT intptr_t S##_allocate(void) { return (intptr_t)calloc(1, sizeof(S)); } \
    EXPORT intptr_t S##_free(intptr_t p) \
    { \
        S *s = (S *)p; \
        if (s) { F_##S(DROP, S) free(s); } \
        return 0; \
    }

FAMILY(NAMESPACEINFO)
FAMILY(BOUNDINFO)
FAMILY(WORKSPACEINFO)
FAMILY(FUNCTIONINFO)
FAMILY(NETFIELDINFO)
FAMILY(TelsalinLoad)
FAMILY(ExecuteMethodArgs)
FAMILY(AccessPropertyArgs)
FAMILY(GetMethodDisplayFormArgs)
FAMILY(AccessEnumeratorArgs)
FAMILY(AccessFieldArgs)
FAMILY(CallToStringArgs)
FAMILY(GetStackArgs)
FAMILY(NET_FROM_APL)

/* ------------------------------------------------------------------------------------------------
 * Requests (ThreadMap). The C# never frees a map, so the Host keeps them all and frees a
 * workspace's maps when it unloads the workspace.
 */
typedef struct MAP {
    struct MAP *next;
    WS *ws;
    uint32_t state;
    int32_t idx, idx_class, weak, nargs, error, retn, syserror, apl_tid;
    wchar_t *fn, *prop;
    HGC rslttype, args, handle, exception, netthread;
    void *param, *thunks;
    POCKET *rslt;               /* the result slot (RSLT_lp) */
    NET_FROM_APL from_apl;
    pthread_t worker;           /* the ThreadSync thread that serves this map, if any */
    int has_worker;
} MAP;

static MAP *g_maps;
static int32_t g_map_count;

/* States in which a ThreadSync worker has work; in any other state the worker waits. */
static int workers_turn(uint32_t s)
{
    static const uint32_t todo[] = { 3, 4, 11, 13, 15, 17, 21, 25, 35, 37, 47, 49, 51, 67, 71 };
    for (size_t i = 0; i < sizeof todo / sizeof *todo; i++)
        if (s == todo[i]) return 1;
    return 0;
}

static void set_state(MAP *m, uint32_t s)
{
    LOCK();
    m->state = s;
    pthread_cond_broadcast(&g_cond);
    UNLOCK();
}

EXPORT MAP *ThreadMapAllocate(void)
{
    MAP *m = calloc(1, sizeof *m);
    if (!m) return NULL;
    LOCK();
    m->apl_tid = ++g_map_count;
    m->next = g_maps;
    g_maps = m;
    UNLOCK();
    return m;
}

static void free_map(MAP *m)
{
    destroy_handle(m->handle);
    destroy_handle(m->args);
    destroy_handle(m->exception);
    destroy_handle(m->netthread);
    free(m->fn);
    free(m->prop);
    unref(m->rslt);
    free(m);
}

EXPORT void ThreadMapFree(void) {}   /* declared without an argument by the C#: nothing to free */

#define MAPGET(name, T, field) EXPORT T ThreadMapGet##name(MAP *m) { return m->field; }
MAPGET(RSLTTYPE, HGC, rslttype)
MAPGET(ARGS, HGC, args)
MAPGET(IDX_CLASS, int32_t, idx_class)
MAPGET(IDX, int32_t, idx)
MAPGET(PARAM, void *, param)
MAPGET(STATE, uint32_t, state)
MAPGET(ERROR, int32_t, error)
MAPGET(EXCEPTION, HGC, exception)
MAPGET(SYSERROR, int32_t, syserror)
MAPGET(RETN, int32_t, retn)
MAPGET(APL_tid, int32_t, apl_tid)
EXPORT POCKET **ThreadMapGetRSLT_lp(MAP *m) { return &m->rslt; }
EXPORT NET_FROM_APL *ThreadMapGetNET_FROM_APL(MAP *m) { return &m->from_apl; }

EXPORT void ThreadMapSetIDXS(MAP *m, int32_t idx, int32_t idx_class, int32_t weak)
{
    m->idx = idx;
    m->idx_class = idx_class;
    m->weak = weak;
}

EXPORT void ThreadMapSetFN(MAP *m, wchar_t *fn) { free(m->fn); m->fn = fn; }
EXPORT void ThreadMapSetPROP(MAP *m, wchar_t *prop) { free(m->prop); m->prop = prop; }
EXPORT void ThreadMapSetRSLTTYPE(MAP *m, HGC type) { m->rslttype = type; }   /* the C# destroys it */

EXPORT void ThreadMapSetARGS(MAP *m, HGC args, int32_t nargs)
{
    HGC old = m->args;
    m->args = args;
    m->nargs = nargs;
    destroy_handle(old);
}

EXPORT int32_t ThreadMapSetHANDLE(MAP *m, HGC obj)
{
    HGC old = m->handle;
    m->handle = obj;
    destroy_handle(old);
    return 0;
}

EXPORT int32_t ThreadMapSetPARAM(MAP *m, void *param) { m->param = param; return 0; }
EXPORT int32_t ThreadMapSetSTATE(MAP *m, uint32_t state) { set_state(m, state); return 0; }

EXPORT HGC ThreadMapSetEXCEPTION(MAP *m, HGC h)
{
    HGC old = m->exception;
    m->exception = h;
    if (old != h) destroy_handle(old);
    return h;
}

EXPORT int32_t ThreadMapSetNETTHREAD(MAP *m, HGC thread)
{
    HGC old = m->netthread;
    m->netthread = thread;
    destroy_handle(old);
    return 0;
}

/* Called by the C# with (map, thunks), on the ThreadSync thread that will serve the map. */
EXPORT int32_t ThreadMapSetTHUNKS(MAP *m, void *thunks)
{
    note_thunks(thunks);
    LOCK();
    m->thunks = thunks;
    m->worker = pthread_self();
    m->has_worker = 1;
    UNLOCK();
    return 0;
}

EXPORT int32_t ThreadMapGetON_MAIN_THREAD(MAP *m)
{
    WS *ws = m->ws ? m->ws : &g_default;
    return !ws->loaded || pthread_equal(ws->loader, pthread_self());
}

/* Hands control back after the C# has set a new state: the result slot is no longer needed. */
EXPORT int32_t ThreadMapRestartAPL(SDY sdy, MAP *m)
{
    LOCK();
    POCKET *r = m->rslt;
    m->rslt = NULL;
    pthread_cond_broadcast(&g_cond);
    UNLOCK();
    unref(r);
    return 0;
}

/* The requests the stand-in answers at once (the lock is held). */
static void answer_at_once(WS *ws, MAP *m)
{
    if (m->state == SYNC_DO_GETINSTANCE) {
        m->idx = ++ws->ninstances;   /* the target object stays in HANDLE */
        m->state = SYNC_DONE_GETINSTANCE;
    } else if (m->state == SYNC_DO_GETTEMPLATE) {
        TelsalinLoad *load = m->param;
        if (load) {
            add_names(ws, (const char *)load->ws, load->len > 0 ? load->len : 0);
            note_thunks((void *)load->thunks);
            load->idx_class = m->idx_class = ++ws->nclasses;
        }
        m->state = SYNC_DONE_GETTEMPLATE;
    }
}

/*
 * Runs a SYNC_RUNMETHOD request: a listed function returns its argument. The arguments go through
 * thunk 65 into the map's result slot, which doCallNow (or the C# ThreadSync) then converts.
 */
static void run_request(WS *ws, MAP *m, int on_other_thread)
{
    char *fn = to_utf8(m->fn ? m->fn : m->prop, 4);
    int known = listed(ws, fn);
    ObjectToPockFn to_pock = (ObjectToPockFn)thunk(ws, TH_OBJECT_TO_POCK);
    free(fn);
    if (known && to_pock) {
        HGC args = m->args;
        m->args = 0;
        unref(m->rslt);
        m->rslt = NULL;
        to_pock(NULL, (SDY)ws, &m->rslt, args, 1);   /* 1: the bridge destroys the args handle */
        m->retn = m->error = 0;
        set_state(m, SYNC_DONE_RUNMETHOD);
        return;
    }
    m->error = known ? SYNC_ERROR_GENERIC : SYNC_ERROR_METHODNOTFOUND;
    destroy_handle(m->args);
    m->args = 0;
    if (!on_other_thread) {
        set_state(m, SYNC_ERROR);
        return;
    }
    /* ThreadSync reads no error code in SYNC_ERROR (it has no case for it): raise an exception. */
    CreateExceptionFn create = (CreateExceptionFn)thunk(ws, TH_CREATE_EXCEPTION);
    const wchar_t *what = m->fn ? m->fn : m->prop ? m->prop : L"";
    wchar_t *msg = malloc((wcslen(what) + 32) * sizeof *msg);
    if (msg) swprintf(msg, wcslen(what) + 32, L"Method not found %ls", what);
    m->retn = m->error;
    if (create) ThreadMapSetEXCEPTION(m, create(NULL, (SDY)ws, 6 /* VALUE ERROR */, msg, NULL, NULL, 0));
    free(msg);
    set_state(m, SYNC_DONE_RUNMETHOD);
}

EXPORT MAP *doAddRequest(SDY sdy, uint32_t state, MAP *m)
{
    WS *ws = ws_of(sdy);
    if (!m && !(m = ThreadMapAllocate())) return NULL;
    LOCK();
    m->ws = ws;
    m->state = state;
    answer_at_once(ws, m);
    pthread_cond_broadcast(&g_cond);
    UNLOCK();
    return m;
}

/* Runs a request on the calling (main) thread and returns the result handle, which C# destroys. */
EXPORT HGC doCallNow(SDY sdy, MAP *m)
{
    if (!m) return 0;
    if (!m->ws) m->ws = ws_of(sdy);
    LOCK();
    int mine = m->state == SYNC_RUNMETHOD;
    if (mine) m->state = SYNC_RUNNINGMETHOD;
    UNLOCK();
    if (mine) run_request(m->ws, m, 0);
    PockToTypeFn to_type = (PockToTypeFn)thunk(m->ws, TH_POCK_TO_TYPE);
    if (m->state != SYNC_DONE_RUNMETHOD || !m->rslttype || !to_type) return 0;
    return to_type(NULL, (SDY)m->ws, &m->rslt, m->rslttype, 0);
}

/*
 * Waits for the other side. A pending request for the stand-in interpreter is run here, on the
 * caller's thread. A ThreadSync worker waits until its map holds work for it; another thread
 * waiting on a worker's map waits (at most 30 s) until the worker is done. Otherwise it returns.
 */
EXPORT int32_t ThreadMapWAIT(SDY sdy, MAP *m)
{
    WS *ws = ws_of(sdy);
    struct timespec until;
    int rc = 0;
    if (!m) return 0;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 30;
    LOCK();
    if (!m->ws) m->ws = ws;
    int worker = m->has_worker && pthread_equal(m->worker, pthread_self());
    for (;;) {
        if (m->state == SYNC_RUNMETHOD) {
            m->state = SYNC_RUNNINGMETHOD;   /* claimed by this thread */
            UNLOCK();
            run_request(m->ws, m, 1);
            return 0;
        }
        answer_at_once(m->ws, m);
        if (!m->has_worker || workers_turn(m->state) == worker) break;
        rc = worker ? pthread_cond_wait(&g_cond, &g_lock) : pthread_cond_timedwait(&g_cond, &g_lock, &until);
        if (rc) break;
    }
    UNLOCK();
    return rc ? -1 : 0;
}

/* ------------------------------------------------------------------------------------------------
 * Interpreter lifecycle. hDll is the workspace itself.
 */
static WS *new_ws(void *thunks)
{
    WS *ws = calloc(1, sizeof *ws);
    if (!ws) return NULL;
    ws->thunks = thunks;
    ws->loader = pthread_self();
    ws->loaded = 1;
    note_thunks(thunks);
    LOCK();
    ws->next = g_workspaces;
    g_workspaces = ws;
    UNLOCK();
    return ws;
}

EXPORT void *load_Interpreter(const char *dll, const wchar_t *cmdline, uint32_t flags, void *thunks,
                              intptr_t *sdyalog, wchar_t **err)
{
    WS *ws = new_ws(thunks);
    if (!ws) {
        if (err) *err = wcsdup(L"The interpreter stand-in could not allocate a workspace");
        return NULL;
    }
    parse_settings(ws, cmdline);
    if (sdyalog) *sdyalog = (intptr_t)ws;
    return ws;
}

EXPORT intptr_t doInitForTesting(void *hDll, const wchar_t *dws, void *thunks)
{
    WS *ws = find_ws((SDY)hDll);
    if (!ws && !(ws = new_ws(thunks))) return 0;
    if (thunks) ws->thunks = thunks;
    note_thunks(thunks);
    if (dws) load_file(ws, dws);
    return (intptr_t)ws;
}

static void free_named(NAMED *n)
{
    while (n) {
        NAMED *next = n->next;
        destroy_handle(n->handle);
        free(n->name);
        free(n);
        n = next;
    }
}

EXPORT int32_t unload_Interpreter(void *hDll, int32_t force)
{
    WS *ws = find_ws((SDY)hDll), **pw;
    MAP *gone = NULL, **pm;
    if (!ws) return -1;
    LOCK();
    for (pw = &g_workspaces; *pw != ws; pw = &(*pw)->next) {}
    *pw = ws->next;
    for (pm = &g_maps; *pm;) {
        MAP *m = *pm;
        if (m->ws != ws) {
            pm = &m->next;
        } else if (m->has_worker) {   /* a ThreadSync worker still serves it: tell it to end */
            m->ws = &g_default;
            m->state = SYNC_DO_ENDTHREAD;
            pm = &m->next;
        } else {
            *pm = m->next;
            m->next = gone;
            gone = m;
        }
    }
    pthread_cond_broadcast(&g_cond);
    UNLOCK();
    while (gone) {
        MAP *m = gone;
        gone = m->next;
        free_map(m);
    }
    while (ws->top) {
        LOCAL *x = ws->top;
        ws->top = x->prev;
        unref(x->own);
        free(x);
    }
    for (int i = 0; i < ws->nfns; i++) free(ws->fns[i]);
    for (int i = 0; i < ws->nsettings; i++) {
        free(ws->keys[i]);
        free(ws->values[i]);
    }
    free(ws->fns);
    free(ws->keys);
    free(ws->values);
    destroy_handle(ws->exception);
    free_named(ws->builders);
    free_named(ws->events);
    free(ws);
    return 0;
}

/* .NET runs a workspace's latent expression: the stand-in reports the number of arguments. */
EXPORT int32_t doRunLX(SDY sdy, const wchar_t **argv, int32_t argc) { return argc; }

EXPORT void doGetVersion(SDY sdy, uint32_t *v1, uint32_t *v2, uint32_t *v3)
{
    *v1 = 19;
    *v2 = 0;
    *v3 = 0;
}

EXPORT void doOutputStatusMessage(SDY sdy, int32_t tabs, const wchar_t *msg, int32_t flags)
{
    char *text = to_utf8(msg, 4);
    say(tabs, flags == 2 ? "error: " : "", text);
    free(text);
}

EXPORT void report_fatal_exeception(const uint16_t *msg, const uint16_t *stack)
{
    char *m = to_utf8(msg, 2), *s = to_utf8(stack, 2);
    say(0, "fatal .NET exception: ", m);
    if (s) say(1, "", s);
    free(m);
    free(s);
}

EXPORT void doSaveException(SDY sdy, HGC exception)
{
    WS *ws = ws_of(sdy);
    LOCK();
    HGC old = ws->exception;
    ws->exception = exception;
    UNLOCK();
    if (old != exception) destroy_handle(old);
}

/* Saves h under idx; a NAMED entry already there for idx gets the new handle. */
static void save_named(WS *ws, NAMED **list, int32_t idx, HGC h, char *name)
{
    NAMED *n;
    HGC old = 0;
    LOCK();
    for (n = *list; n && n->idx != idx; n = n->next) {}
    if (!n && (n = calloc(1, sizeof *n))) {
        n->idx = idx;
        n->next = *list;
        *list = n;
    }
    if (n) {
        old = n->handle;
        n->handle = h;
        free(n->name);
        n->name = name;
    }
    UNLOCK();
    if (old != h) destroy_handle(old);
}

EXPORT void *doSaveEventDictionary(SDY sdy, int32_t idx, HGC dict)
{
    WS *ws = ws_of(sdy);
    save_named(ws, &ws->events, idx, dict, NULL);
    return NULL;
}

EXPORT void *doSyncFreeWeakReferences(SDY sdy, const intptr_t *weaks, int32_t count) { return NULL; }

/* Keeps the TypeBuilder of namespace idx with its full name, which thunk 51 (ToString) gives. */
EXPORT void doSaveTypeBuilder(SDY sdy, HGC tb, int32_t idx)
{
    WS *ws = ws_of(sdy);
    ToStringFn to_string = (ToStringFn)thunk(ws, TH_TOSTRING);
    POCKET *text = NULL;
    if (to_string) to_string(NULL, (SDY)ws, tb, 0, &text);
    save_named(ws, &ws->builders, idx, tb, pocket_text(text));
    unref(text);
}

/* Finds a saved TypeBuilder by full name, else by its last name part ("C" of "A.B+C"). */
EXPORT HGC doFindTypeBuilder(SDY sdy, int32_t idx, const uint16_t *name)
{
    WS *ws = ws_of(sdy);
    char *want = to_utf8(name, 2);
    HGC found = 0;
    LOCK();
    for (int pass = 0; want && pass < 2 && !found; pass++)
        for (NAMED *n = ws->builders; n && !found; n = n->next) {
            const char *have = n->name ? n->name : "", *dot = strrchr(have, '.'), *plus = strrchr(have, '+');
            if (pass && (plus > dot ? plus : dot)) have = (plus > dot ? plus : dot) + 1;
            if (!strcmp(have, want)) found = n->handle;
        }
    UNLOCK();
    free(want);
    return found;
}

/* A saved interface is an object pocket of the interface's Type: the answer is a new handle block
 * for that object, which the bridge reads and does not free. */
EXPORT HGC doGetSavedInterface(SDY sdy, void *ns, POCKET *nsr)
{
    HBLOCK *h = (HBLOCK *)doGetObject(sdy, nsr);
    return h ? CreateGCHANDLE(NULL, h->hash, h->gch, NULL, NULL, NULL, h->thunks) : 0;
}

/* ------------------------------------------------------------------------------------------------
 * Test support, with no C# caller: the real interpreter makes function and LNS pockets itself,
 * so these two let a test that plays the interpreter make them. doMakeFunction also lists the
 * name in the workspace; doMakeLNS takes over the caller's references to link and pockets.
 * ThreadMapSetSYSERROR lets a test give a request the syserror a crashed interpreter reports.
 */
EXPORT void ThreadMapSetSYSERROR(MAP *m, int32_t syserror) { m->syserror = syserror; }

EXPORT POCKET *doMakeFunction(SDY sdy, const char *utf8, int32_t idx, int32_t idx_class)
{
    POCKET *p = newpock(TYPEDEFUNCT, 0, 0, 3 * sizeof(intptr_t));
    char *name = strdup(utf8 ? utf8 : "");
    if (!p || !name) {
        free(p);
        free(name);
        return K[8];
    }
    add_name(ws_of(sdy), name, strlen(name));
    p->w[0] = (intptr_t)name;
    p->w[1] = idx;
    p->w[2] = idx_class;
    return p;
}

EXPORT POCKET *doMakeLNS(SDY sdy, POCKET *link, int32_t pcount, POCKET *const *pockets,
                         int32_t nvalues, const intptr_t *values)
{
    pcount = pcount > 0 ? pcount : 0;
    nvalues = nvalues > 0 ? nvalues : 0;
    POCKET *p = newpock(TYPELNS, 0, 0, (2 + (size_t)pcount + nvalues) * sizeof(intptr_t));
    if (!p) return K[8];
    p->w[0] = (intptr_t)link;
    p->w[1] = pcount;
    for (int32_t i = 0; i < pcount; i++) p->w[2 + i] = pockets ? (intptr_t)pockets[i] : 0;
    for (int32_t i = 0; i < nvalues; i++) p->w[2 + pcount + i] = values[i];
    return p;
}

/* ------------------------------------------------------------------------------------------------
 * The named constants (NC_* in EnumsAndThunks.cs), made when the library loads.
 */
__attribute__((constructor)) static void make_constants(void)
{
    static const char letters[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ", digits[] = "0123456789";
    g_c_locale = newlocale(LC_ALL_MASK, "C", (locale_t)0);
    if (!g_c_locale) g_c_locale = LC_GLOBAL_LOCALE;
    K[0] = constant(APLBOOL, 0, 1, "\0");           /* NC_BOOL0 (first: nested arrays use it) */
    K[1] = constant(APLBOOL, 0, 1, "\1");           /* NC_BOOL1 */
    K[2] = constant(APLBOOL, 1, 0, "");             /* NC_NZILDE */
    K[3] = constant(APLWCHAR8, 1, 0, "");           /* NC_CZILDE */
    K[4] = constant(APLBOOL, 1, 1, "\0");           /* NC_COMMA0 */
    K[5] = constant(APLBOOL, 1, 1, "\1");           /* NC_COMMA1 */
    K[6] = constant(APLSINT, 1, 1, "\2");           /* NC_COMMA2 */
    K[7] = constant(APLWCHAR8, 0, 1, " ");          /* NC_SBLANK */
    K[8] = immortal(newpock(TYPESTACK, 0, 0, 16));  /* NC_NULL: an object pocket holding null */
    K[9] = constant(APLPNTR, 0, 0, "");             /* NC_ENCLOSED_CZILDE */
    ELEMS(K[9])[0] = K[3];
    K[10] = constant(APLPNTR, 0, 0, "");            /* NC_ENCLOSED_NZILDE */
    ELEMS(K[10])[0] = K[2];
    K[11] = constant(APLSINT, 0, 1, "\377");        /* NC_NEG1 */
    K[12] = immortal(newpock(TYPESTACK, 0, 0, 16)); /* NC_TELSALIN: the root namespace */
    K[13] = constant(APLWCHAR8, 1, 26, letters);    /* NC_QUAD_A */
    K[14] = constant(APLWCHAR8, 1, 10, digits);     /* NC_QUAD_D */
}
