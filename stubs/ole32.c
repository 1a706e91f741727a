/* Stand-in for ole32's CoCreateInstance and for the ANPR engine's native COM server and its licence
   manager, which can't be had on Linux. Mono loads it as "ole32.dll" (libole32.so on LD_LIBRARY_PATH).
   The engine does no recognition: a frame holds a plate when its scanned pixels have a dark one (below
   64) and a light one (above 192). The licence manager stands for the maker's licence service and always
   refuses. Layouts, GUIDs and vtable slots: ../shared/mono-com.md. */
#include <ctype.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t *BSTR;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define CLASS_E_NOTLICENSED ((HRESULT)0x80040112)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CONNECT_E_NOCONNECTION ((HRESULT)0x80040200)
enum { IBF_RGB = 1, IBF_GRAYSCALE = 2, IBF_YUV = 3 };

typedef unsigned char GUID[16];
#define G(a, b, c, d0, d1, d2, d3, d4, d5, d6, d7) \
	{ (a) & 255, (a) >> 8 & 255, (a) >> 16 & 255, (unsigned)(a) >> 24, (b) & 255, (b) >> 8, (c) & 255, (c) >> 8, d0, d1, d2, d3, d4, d5, d6, d7 }
static const GUID IID_IUnknown = G(0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46);
static const GUID IID_IDispatch = G(0x00020400, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46);
static const GUID IID_IANPREngine = G(0x6792EB63, 0x44F3, 0x436D, 0xAF, 0x22, 0x79, 0x07, 0x27, 0xFA, 0x15, 0xF6);
static const GUID IID_ILicManager = G(0x11F82B1C, 0xCBAB, 0x4AB2, 0x98, 0x70, 0x7B, 0x1E, 0xF8, 0x03, 0x21, 0xBB);
static const GUID CLSID_ANPREngine = G(0xE5B05BDF, 0x0472, 0x4235, 0x96, 0x53, 0x36, 0x8A, 0x2E, 0x74, 0x9F, 0xF3);
static const GUID CLSID_LicManager = G(0x9C01C32C, 0x16D2, 0x4024, 0x8A, 0x5F, 0x77, 0x45, 0x25, 0x71, 0xD2, 0xF3);
static const GUID IID_IConnectionPointContainer = G(0xB196B284, 0xBAB4, 0x101A, 0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07);
static const GUID IID_IConnectionPoint = G(0xB196B286, 0xBAB4, 0x101A, 0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07);
static const GUID IID_IANPREngineEvents = G(0x50AC6D97, 0xA68A, 0x4FD0, 0xAA, 0xEF, 0xB4, 0x07, 0x21, 0x7C, 0xC5, 0x80);
#define IS(iid, g) (memcmp(iid, g, 16) == 0)

/* A COM interface pointer: a pointer to a vtable of functions. */
typedef struct Unknown { void **vt; } Unknown;
#define CALL(p, slot, type, ...) (((type)((Unknown *)(p))->vt[slot])((p), ##__VA_ARGS__))
typedef HRESULT (*QueryFn)(void *, const unsigned char *, void **);
typedef uint32_t (*RefFn)(void *);
typedef HRESULT (*EventFn)(void *, int32_t, int16_t);

typedef struct Sink { Unknown *events; uint32_t cookie; } Sink;

typedef struct Engine {
	void **vt; /* IUnknown, IDispatch, IANPREngine */
	int32_t refs;
	void **cpcvt; /* IConnectionPointContainer */
	void **cpvt; /* IConnectionPoint for _IANPREngineEvents */
	Sink *sinks;
	int nsinks;
	uint32_t cookie;
	int16_t video;
	BSTR country, error, *options; /* options: name, value, name, value ... */
	int noptions;
	int rect, left, top, right, bottom;
	unsigned char *mask;
	int mw, mh;
} Engine;
#define OUTER(p, f) ((Engine *)((char *)(p) - offsetof(Engine, f)))

static void *engine_vt[21], *cpc_vt[5], *cp_vt[8], *lic_vt[17];

static BSTR bstr(const uint16_t *s, uint32_t len)
{
	char *p = malloc(4 + len * 2 + 2);
	*(uint32_t *)p = len * 2;
	memcpy(p + 4, s, len * 2);
	memset(p + 4 + len * 2, 0, 2);
	return (BSTR)(p + 4);
}
static uint32_t bstrlen(BSTR s) { return s ? ((uint32_t *)s)[-1] / 2 : 0; }
static BSTR bstrdup(BSTR s) { return bstr(s, bstrlen(s)); }
static void bstrfree(BSTR s) { if (s) free((char *)s - 4); }

static BSTR ascii(const char *text, BSTR tail)
{
	uint32_t n = strlen(text), m = bstrlen(tail), i;
	uint16_t *w = malloc((n + m + 1) * 2);
	for (i = 0; i < n; i++)
		w[i] = (unsigned char)text[i];
	if (m)
		memcpy(w + n, tail, m * 2);
	BSTR b = bstr(w, n + m);
	free(w);
	return b;
}

static HRESULT fail(Engine *e, HRESULT hr, const char *text, BSTR tail)
{
	bstrfree(e->error);
	e->error = ascii(text, tail);
	return hr;
}

static HRESULT notimpl(void *self) { return E_NOTIMPL; }

static uint32_t addref(Engine *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t release(Engine *o)
{
	uint32_t n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
	int i;
	if (n)
		return n;
	for (i = 0; i < o->nsinks; i++)
		CALL(o->sinks[i].events, 2, RefFn);
	for (i = 0; i < o->noptions; i++)
		bstrfree(o->options[i]);
	bstrfree(o->country);
	bstrfree(o->error);
	free(o->sinks);
	free(o->options);
	free(o->mask);
	free(o);
	return 0;
}

static HRESULT query(Engine *o, const unsigned char *iid, void **out)
{
	if (IS(iid, IID_IUnknown) || IS(iid, IID_IDispatch) || IS(iid, o->vt == engine_vt ? IID_IANPREngine : IID_ILicManager))
		*out = o;
	else if (o->vt == engine_vt && IS(iid, IID_IConnectionPointContainer))
		*out = &o->cpcvt;
	else
		return *out = NULL, E_NOINTERFACE;
	addref(o);
	return S_OK;
}

/* IConnectionPointContainer and IConnectionPoint live in the engine and share its count. */
static uint32_t cpc_addref(void *p) { return addref(OUTER(p, cpcvt)); }
static uint32_t cpc_release(void *p) { return release(OUTER(p, cpcvt)); }
static HRESULT cpc_query(void *p, const unsigned char *iid, void **out) { return query(OUTER(p, cpcvt), iid, out); }
static HRESULT cpc_find(void *p, const unsigned char *iid, void **out)
{
	if (!IS(iid, IID_IANPREngineEvents))
		return *out = NULL, CONNECT_E_NOCONNECTION;
	*out = &OUTER(p, cpcvt)->cpvt;
	cpc_addref(p);
	return S_OK;
}
static uint32_t cp_addref(void *p) { return addref(OUTER(p, cpvt)); }
static uint32_t cp_release(void *p) { return release(OUTER(p, cpvt)); }
static HRESULT cp_query(void *p, const unsigned char *iid, void **out)
{
	if (!IS(iid, IID_IUnknown) && !IS(iid, IID_IConnectionPoint))
		return *out = NULL, E_NOINTERFACE;
	*out = p;
	cp_addref(p);
	return S_OK;
}
static HRESULT cp_advise(void *p, Unknown *sink, uint32_t *cookie)
{
	Engine *e = OUTER(p, cpvt);
	Unknown *events;
	HRESULT hr = CALL(sink, 0, QueryFn, IID_IANPREngineEvents, (void **)&events);
	if (hr < 0)
		return hr;
	e->sinks = realloc(e->sinks, (e->nsinks + 1) * sizeof(Sink));
	e->sinks[e->nsinks].events = events;
	*cookie = e->sinks[e->nsinks++].cookie = ++e->cookie;
	return S_OK;
}
static HRESULT cp_unadvise(void *p, uint32_t cookie)
{
	Engine *e = OUTER(p, cpvt);
	int i;
	for (i = 0; i < e->nsinks; i++)
		if (e->sinks[i].cookie == cookie) {
			Unknown *events = e->sinks[i].events;
			e->sinks[i] = e->sinks[--e->nsinks];
			CALL(events, 2, RefFn);
			return S_OK;
		}
	return CONNECT_E_NOCONNECTION;
}

/* A binary PGM (P5, maxval 255), or NULL. */
static unsigned char *pgm(BSTR name, int *w, int *h)
{
	uint32_t n = bstrlen(name), i, c;
	char *path = malloc(n * 3 + 1), *q = path;
	unsigned char *pixels = NULL;
	int max;
	FILE *f;
	for (i = 0; i < n; i++) { /* UTF-16 to UTF-8 */
		c = name[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
		if (c < 0x80)
			*q++ = c;
		else if (c < 0x800)
			*q++ = 0xC0 | c >> 6, *q++ = 0x80 | (c & 63);
		else if (c < 0x10000)
			*q++ = 0xE0 | c >> 12, *q++ = 0x80 | (c >> 6 & 63), *q++ = 0x80 | (c & 63);
		else
			*q++ = 0xF0 | c >> 18, *q++ = 0x80 | (c >> 12 & 63), *q++ = 0x80 | (c >> 6 & 63), *q++ = 0x80 | (c & 63);
	}
	*q = 0;
	f = fopen(path, "rb");
	free(path);
	if (!f)
		return NULL;
	if (fscanf(f, "P5 %d %d %d", w, h, &max) == 3 && max == 255 && *w > 0 && *h > 0 && *w <= 65535 && *h <= 65535 &&
	    isspace(fgetc(f))) {
		pixels = malloc((size_t)*w * *h);
		if (fread(pixels, 1, (size_t)*w * *h, f) != (size_t)*w * *h)
			free(pixels), pixels = NULL;
	}
	fclose(f);
	return pixels;
}

/* The stand-in's rule in place of recognition, then the event to every sink. */
static HRESULT detect(Engine *e, unsigned char *frame, int w, int h, int32_t customData)
{
	int x, y, x0 = 0, y0 = 0, x1 = w, y1 = h, dark = 0, light = 0, i;
	if (e->rect) {
		x0 = e->left > 0 ? e->left : 0, y0 = e->top > 0 ? e->top : 0;
		x1 = e->right < w ? e->right : w, y1 = e->bottom < h ? e->bottom : h;
	}
	for (y = y0; y < y1; y++)
		for (x = x0; x < x1; x++)
			if (!e->mask || x >= e->mw || y >= e->mh || e->mask[y * e->mw + x]) {
				dark |= frame[y * w + x] < 64;
				light |= frame[y * w + x] > 192;
			}
	free(frame);
	for (i = 0; i < e->nsinks; i++)
		CALL(e->sinks[i].events, 7, EventFn, customData, (int16_t)(dark && light ? -1 : 0));
	return S_OK;
}

static HRESULT read_file(Engine *e, BSTR name, int32_t customData)
{
	int w, h;
	unsigned char *frame = pgm(name, &w, &h);
	if (!frame)
		return fail(e, E_FAIL, "Cannot read a binary PGM (P5, maxval 255) from ", name);
	return detect(e, frame, w, h, customData);
}

static HRESULT read_buffer(Engine *e, int64_t buffer, int32_t w, int32_t h, int32_t stride, int32_t bpp, int32_t customData)
{
	const unsigned char *p = (const unsigned char *)(intptr_t)buffer, *s;
	unsigned char *frame;
	char text[64];
	int x, y;
	if (bpp != 8 && bpp != 24 && bpp != 32) {
		snprintf(text, sizeof text, "Unsupported bits per pixel: %d", bpp);
		return fail(e, E_FAIL, text, NULL);
	}
	frame = malloc((size_t)w * h);
	for (y = 0; y < h; y++)
		for (x = 0; x < w; x++) {
			s = p + (size_t)y * stride + x * (bpp / 8);
			frame[y * w + x] = bpp == 8 ? s[0] : (s[0] + s[1] + s[2]) / 3;
		}
	return detect(e, frame, w, h, customData);
}

static HRESULT read_buffer2(Engine *e, int64_t buffer, int32_t w, int32_t h, int32_t stride, int32_t bpp, int32_t format, int32_t customData)
{
	char text[64];
	if (format == IBF_GRAYSCALE || format == IBF_YUV)
		bpp = 8; /* the first plane, a byte a pixel */
	else if (format != IBF_RGB) {
		snprintf(text, sizeof text, "Unsupported buffer format: %d", format);
		return fail(e, E_FAIL, text, NULL);
	}
	return read_buffer(e, buffer, w, h, stride, bpp, customData);
}

static HRESULT no_gdi(Engine *e) { return fail(e, E_NOTIMPL, "Bitmap and DIB handles are not supported: Linux has no GDI", NULL); }
static HRESULT no_memfile(Engine *e)
{
	return fail(e, E_NOTIMPL, "ReadFromMemFile is not supported: Mono passes no SAFEARRAY for a byte[]", NULL);
}

static HRESULT set_mask(Engine *e, BSTR name)
{
	int w, h;
	unsigned char *mask = pgm(name, &w, &h);
	if (!mask)
		return fail(e, E_FAIL, "Cannot read a binary PGM (P5, maxval 255) mask from ", name);
	free(e->mask);
	e->mask = mask, e->mw = w, e->mh = h;
	return S_OK;
}

static HRESULT set_rectangle(Engine *e, int32_t l, int32_t t, int32_t r, int32_t b)
{
	e->rect = 1, e->left = l, e->top = t, e->right = r, e->bottom = b;
	return S_OK;
}

static HRESULT reset(Engine *e)
{
	free(e->mask);
	e->mask = NULL, e->rect = 0;
	return S_OK;
}

static HRESULT init(Engine *e, int16_t video) { e->video = video; return S_OK; }

static HRESULT set_country(Engine *e, BSTR code)
{
	bstrfree(e->country);
	e->country = bstrdup(code);
	return S_OK;
}

static HRESULT set_option(Engine *e, BSTR name, BSTR value)
{
	int i;
	for (i = 0; i < e->noptions; i += 2)
		if (bstrlen(e->options[i]) == bstrlen(name) && !memcmp(e->options[i], name, bstrlen(name) * 2))
			break;
	if (i == e->noptions) {
		e->options = realloc(e->options, (e->noptions += 2) * sizeof(BSTR));
		e->options[i] = bstrdup(name);
	} else
		bstrfree(e->options[i + 1]);
	e->options[i + 1] = bstrdup(value);
	return S_OK;
}

static HRESULT last_error(Engine *e, BSTR *text)
{
	*text = bstrdup(e->error); /* "" before any failure */
	return S_OK;
}

static HRESULT refuse(void *self) { return CLASS_E_NOTLICENSED; }
static HRESULT activate_online(void *self, BSTR key, BSTR *message)
{
	*message = ascii("License activation refused: this stand-in for the licence service accepts no key", NULL);
	return S_OK;
}

static void *engine_vt[21] = { query, addref, release, notimpl, notimpl, notimpl, notimpl, read_file, no_gdi, no_gdi,
	no_memfile, set_rectangle, set_country, init, last_error, read_buffer, set_mask, no_gdi, reset, set_option, read_buffer2 };
static void *cpc_vt[5] = { cpc_query, cpc_addref, cpc_release, notimpl, cpc_find };
static void *cp_vt[8] = { cp_query, cp_addref, cp_release, notimpl, notimpl, cp_advise, cp_unadvise, notimpl };
static void *lic_vt[17] = { query, addref, release, notimpl, notimpl, notimpl, notimpl, refuse, activate_online, refuse,
	refuse, refuse, refuse, refuse, refuse, refuse, refuse };

HRESULT CoCreateInstance(const unsigned char *clsid, void *outer, uint32_t context, const unsigned char *iid, void **out)
{
	Engine *o = calloc(1, sizeof(Engine));
	HRESULT hr;
	if (IS(clsid, CLSID_ANPREngine))
		o->vt = engine_vt, o->cpcvt = cpc_vt, o->cpvt = cp_vt;
	else if (IS(clsid, CLSID_LicManager))
		o->vt = lic_vt;
	else
		return free(o), *out = NULL, REGDB_E_CLASSNOTREG;
	o->refs = 1;
	hr = query(o, iid, out);
	release(o);
	return hr;
}
