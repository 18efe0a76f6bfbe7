/* Stand-in for Windows' oleaut32.dll, which these machines lack: LoadTypeLibEx reads the MSFT type
   library in a .tlb or OCX file and answers, from its bytes, the ITypeLib and ITypeInfo calls that
   the launcher makes. Built into bin/liboleaut32.so, which Mono loads for "oleaut32.dll". */
#define _GNU_SOURCE
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define E_NOTIMPL 0x80004001
#define E_NOINTERFACE 0x80004002
#define TYPE_E_CANTLOADLIBRARY 0x80029C4A

typedef struct { unsigned char guid[16]; int lcid, syskind; short major, minor, flags; } LibAttr;
/* The head of TYPEATTR, which the launcher reads; the rest stays zero. */
typedef struct {
    unsigned char guid[16]; int lcid, reserved, ctor, dtor; void *schema; int size, kind;
    char rest[64];
} TypeAttr;

/* One struct serves both interfaces; Mono calls through the vtable in its first field. */
typedef struct Obj {
    void **vt;
    unsigned refs;
    char *buf;       /* a library's file bytes */
    char *t;         /* the type library within them */
    struct Obj *lib; /* a type info's library, NULL for the library itself */
    int ti, name;    /* offsets of the type info and of the name in the name segment */
    union { LibAttr la; TypeAttr ta; } attr;
} Obj;

static int at(Obj *o, int off) { int v; memcpy(&v, o->t + off, 4); return v; }

/* The segment table follows the header and the type-info offsets. */
static int infos(Obj *o) { return 84 + (at(o, 20) & 0x100 ? 4 : 0); }
static int seg(Obj *o, int k) { return at(o, infos(o) + 4 * at(o, 32) + 16 * k); }

static void *infovt[22];

static unsigned addref(Obj *o) { return ++o->refs; }

static unsigned release(Obj *o)
{
    if (--o->refs) return o->refs;
    if (o->lib) release(o->lib); else free(o->buf);
    free(o);
    return 0;
}

static int qi(Obj *o, const unsigned char *iid, void **out)
{
    static const unsigned char tail[12] = { 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    uint32_t d1;
    memcpy(&d1, iid, 4);
    if (memcmp(iid + 4, tail, 12) || (d1 && d1 != (o->lib ? 0x20401 : 0x20402))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = o;
    addref(o);
    return 0;
}

static int notimpl(void) { return E_NOTIMPL; }

static int count(Obj *o) { return at(o, 32); }

static int typeinfo(Obj *o, int i, Obj **out)
{
    Obj *t = calloc(1, sizeof *t);
    t->vt = infovt;
    t->refs = 1;
    t->t = o->t;
    t->lib = o;
    addref(o);
    t->ti = seg(o, 0) + at(o, infos(o) + 4 * i);
    t->name = at(t, t->ti + 52);
    *out = t;
    return 0;
}

static int libattr(Obj *o, void **out)
{
    int ver = at(o, 24);
    memcpy(o->attr.la.guid, o->t + seg(o, 5) + at(o, 8), 16);
    o->attr.la.syskind = at(o, 20) & 15;
    o->attr.la.major = ver & 0xFFFF;
    o->attr.la.minor = ver >> 16;
    *out = &o->attr.la;
    return 0;
}

static int typeattr(Obj *o, void **out)
{
    int guid = at(o, o->ti + 44);
    if (guid != -1) memcpy(o->attr.ta.guid, o->t + seg(o, 5) + guid, 16);
    o->attr.ta.kind = at(o, o->ti) & 15;
    *out = &o->attr.ta;
    return 0;
}

/* The attributes live in the object, so there is nothing to free before Release. */
static void releaseattr(Obj *o, void *attr) { }

/* Only the object's own name (-1) is asked for; it goes out as a BSTR that Mono frees. */
static int doc(Obj *o, int index, uint16_t **name, uint16_t **docs, int *help, uint16_t **file)
{
    if (index != -1) return E_NOTIMPL;
    unsigned char *e = (unsigned char *)o->t + seg(o, 7) + o->name;
    int n = e[8];
    int32_t *b = malloc(4 + 2 * n + 2);
    b[0] = 2 * n;
    *name = (uint16_t *)(b + 1);
    for (int i = 0; i < n; i++) (*name)[i] = e[12 + i];
    (*name)[n] = 0;
    *docs = *file = NULL;
    *help = 0;
    return 0;
}

static void *libvt[] = { qi, addref, release, count, typeinfo, notimpl, notimpl, libattr, notimpl,
    doc, notimpl, notimpl, releaseattr };
static void *infovt[] = { qi, addref, release, typeattr, notimpl, notimpl, notimpl, notimpl, notimpl,
    notimpl, notimpl, notimpl, doc, notimpl, notimpl, notimpl, notimpl, notimpl, notimpl,
    releaseattr, notimpl, notimpl };

int LoadTypeLibEx(const uint16_t *file, int regkind, Obj **out)
{
    size_t n = 0;
    while (file[n]) n++;
    char *in = (char *)file, *path = calloc(3 * n + 1, 1), *p = path;
    size_t inleft = 2 * n, outleft = 3 * n;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inleft, &p, &outleft);
    iconv_close(cd);

    FILE *f = fopen(path, "rb");
    free(path);
    *out = NULL;
    if (!f) return TYPE_E_CANTLOADLIBRARY;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    char *buf = malloc(size + 1);
    rewind(f);
    size = fread(buf, 1, size, f);
    fclose(f);
    /* An OCX stores its type library whole, so the signature finds it; a .tlb starts with it. */
    char *t = memmem(buf, size, "MSFT\2\0\1\0", 8);
    if (!t) {
        free(buf);
        return TYPE_E_CANTLOADLIBRARY;
    }
    Obj *o = calloc(1, sizeof *o);
    o->vt = libvt;
    o->refs = 1;
    o->buf = buf;
    o->t = t;
    o->name = at(o, 56);
    *out = o;
    return 0;
}
