/* Stand-in for the Windows shell (shell32.dll, shlwapi.dll, user32.dll) on Linux, so that
 * open-with-helper.exe runs under Mono. It is not the shell: it exports only the five functions
 * that the program calls, and reads its file associations from the text file named by ASSOC_TABLE,
 * one handler a line, five tab-separated fields:
 *   extension  executable  display name  icon location (path,index or empty)  flags (recommended, default)
 * Blank lines and lines starting with '#' are skipped. Icons are libgdiplus images (Mono's HICON). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define HRESULT_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define HRESULT_NO_ASSOCIATION ((HRESULT)0x80070483)
#define ASSOCSTR_EXECUTABLE 2

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAssocHandler = {0xF04061AC, 0x1659, 0x4a3f, {0xA9, 0x54, 0x77, 0x5A, 0xA5, 0x7F, 0xC0, 0x83}};
static const GUID IID_IEnumAssocHandlers = {0x973810ae, 0x9599, 0x4b88, {0x9e, 0x4d, 0x6e, 0xe9, 0x8c, 0x95, 0x52, 0xda}};

/* One line of the table. */
typedef struct {
    char *exe, *name, *icon;
    int icon_index, recommended, is_default;
} Entry;

/* ---- UTF-8 and UTF-16 ---- */

static size_t wlen(const WCHAR *w) { size_t n = 0; while (w[n]) n++; return n; }

static WCHAR *to_utf16(const char *s)
{
    size_t n = strlen(s), o = 0;
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            w[o++] = (WCHAR)(0xD800 | (c >> 10));
            w[o++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else
            w[o++] = (WCHAR)c;
    }
    w[o] = 0;
    return w;
}

/* Only the extension is turned back into UTF-8, to be matched against the table. */
static char *to_utf8(const WCHAR *w)
{
    size_t n = wlen(w), o = 0;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = (char)(0xC0 | (c >> 6)); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else { s[o++] = (char)(0xE0 | (c >> 12)); s[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    s[o] = 0;
    return s;
}

/* ---- the association table ---- */

static char *next_field(char **p)
{
    char *f = *p, *tab = f ? strchr(f, '\t') : NULL;
    if (tab) { *tab = 0; *p = tab + 1; } else *p = NULL;
    return f ? f : "";
}

/* Reads the extension's lines in file order; returns -1 when the table can't be read. */
static int load_entries(const WCHAR *extension, Entry **out)
{
    const char *table = getenv("ASSOC_TABLE");
    FILE *f = table ? fopen(table, "r") : NULL;
    if (!f) return -1;
    char *ext = extension ? to_utf8(extension) : strdup(""), *line = NULL;
    size_t cap = 0;
    int count = 0;
    *out = NULL;
    while (getline(&line, &cap, f) >= 0) {
        line[strcspn(line, "\n")] = 0;
        if (!line[0] || line[0] == '#') continue;
        char *rest = line, *e = next_field(&rest);
        if (strcasecmp(e, ext) != 0) continue;
        Entry entry = {0};
        entry.exe = strdup(next_field(&rest));
        entry.name = strdup(next_field(&rest));
        entry.icon = strdup(next_field(&rest));
        char *comma = strrchr(entry.icon, ',');
        if (comma) { *comma = 0; entry.icon_index = atoi(comma + 1); }
        for (char *word = strtok(next_field(&rest), " ,"); word; word = strtok(NULL, " ,")) {
            if (!strcmp(word, "recommended")) entry.recommended = 1;
            if (!strcmp(word, "default")) entry.is_default = 1;
        }
        *out = realloc(*out, (count + 1) * sizeof(Entry));
        (*out)[count++] = entry;
    }
    free(line);
    free(ext);
    fclose(f);
    return count;
}

static void free_entry(Entry *e) { free(e->exe); free(e->name); free(e->icon); }

static void free_entries(Entry *entries, int count)
{
    for (int i = 0; i < count; i++) free_entry(&entries[i]);
    free(entries);
}

/* ---- COM objects ---- */

typedef struct {
    void **vtbl;
    int refs;
    const GUID *iid;
    void (*destroy)(void *self);
} Object;

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    self->refs++;
    *out = self;
    return S_OK;
}

static uint32_t AddRef(Object *self) { return ++self->refs; }

static uint32_t Release(Object *self)
{
    int refs = --self->refs;
    if (refs == 0) { self->destroy(self); free(self); }
    return refs;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

typedef struct { Object base; Entry entry; } Handler;

static void HandlerDestroy(void *self) { free_entry(&((Handler *)self)->entry); }

static HRESULT GetName(Handler *self, WCHAR **out) { *out = to_utf16(self->entry.exe); return S_OK; }

static HRESULT GetUIName(Handler *self, WCHAR **out) { *out = to_utf16(self->entry.name); return S_OK; }

static HRESULT GetIconLocation(Handler *self, WCHAR **path, int *index)
{
    *path = NULL;
    *index = 0;
    if (!self->entry.icon[0]) return E_FAIL;
    *path = to_utf16(self->entry.icon);
    *index = self->entry.icon_index;
    return S_OK;
}

static HRESULT IsRecommended(Handler *self) { return self->entry.recommended ? S_OK : S_FALSE; }

/* IAssocHandler: GetName, GetUIName, GetIconLocation, IsRecommended, MakeDefault, Invoke, CreateInvoker */
static void *handler_vtbl[] = {
    QueryInterface, AddRef, Release, GetName, GetUIName, GetIconLocation, IsRecommended,
    NotImplemented, NotImplemented, NotImplemented,
};

typedef struct { Object base; Entry *entries; int count, next; } Enumerator;

/* Entries already handed out belong to their handlers. */
static void EnumeratorDestroy(void *self)
{
    Enumerator *e = self;
    for (int i = e->next; i < e->count; i++) free_entry(&e->entries[i]);
    free(e->entries);
}

static HRESULT Next(Enumerator *self, uint32_t celt, Handler **out, uint32_t *fetched)
{
    if (fetched) *fetched = 0;
    if (celt == 0 || self->next >= self->count) return S_FALSE;
    Handler *h = calloc(1, sizeof(Handler));
    h->base = (Object){handler_vtbl, 1, &IID_IAssocHandler, HandlerDestroy};
    h->entry = self->entries[self->next++];
    *out = h;
    if (fetched) *fetched = 1;
    return S_OK;
}

static void *enumerator_vtbl[] = {QueryInterface, AddRef, Release, Next};

/* ---- shell32.dll ---- */

HRESULT SHAssocEnumHandlers(const WCHAR *extension, int filter, Enumerator **out)
{
    Entry *entries;
    *out = NULL;
    int count = load_entries(extension, &entries);
    (void)filter; /* the program always lists every handler */
    if (count < 0) return HRESULT_FILE_NOT_FOUND;
    Enumerator *e = calloc(1, sizeof(Enumerator));
    e->base = (Object){enumerator_vtbl, 1, &IID_IEnumAssocHandlers, EnumeratorDestroy};
    e->entries = entries;
    e->count = count;
    *out = e;
    return S_OK;
}

/* libgdiplus, which Mono's System.Drawing also uses: an HICON there is a GDI+ image. */
typedef struct { uint32_t version; void *debug_callback; int suppress_thread, suppress_codecs; } GdiplusStartupInput;
typedef struct { void *hook, *unhook; } GdiplusStartupOutput;
int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, GdiplusStartupOutput *output);
int GdipCreateBitmapFromFile(const WCHAR *filename, void **bitmap);
int GdipDisposeImage(void *image);

unsigned ExtractIconExW(const WCHAR *file, int index, void **large, void **small, unsigned count)
{
    static uintptr_t token;
    void *image = NULL;
    (void)small;
    if (!token) {
        GdiplusStartupInput input = {1, NULL, 0, 0};
        GdiplusStartupOutput output;
        GdiplusStartup(&token, &input, &output);
    }
    if (index != 0 || count == 0 || !large || GdipCreateBitmapFromFile(file, &image) != 0) return 0;
    large[0] = image;
    return 1;
}

void SHChangeNotify(uint32_t event, uint32_t flags, void *item1, void *item2)
{
    /* There is no shell cache here to refresh. */
    (void)event; (void)flags; (void)item1; (void)item2;
}

/* ---- shlwapi.dll ---- */

HRESULT AssocQueryStringW(uint32_t flags, uint32_t str, const WCHAR *association, const WCHAR *extra,
                          WCHAR *out, uint32_t *length)
{
    Entry *entries;
    WCHAR *exe = NULL;
    (void)flags; (void)extra;
    if (str != ASSOCSTR_EXECUTABLE || !length) return E_INVALIDARG;
    int count = load_entries(association, &entries);
    for (int i = 0; i < count && !exe; i++)
        if (entries[i].is_default) exe = to_utf16(entries[i].exe);
    if (count > 0) free_entries(entries, count);
    if (!exe) return HRESULT_NO_ASSOCIATION;
    uint32_t needed = (uint32_t)wlen(exe) + 1;
    HRESULT hr = S_OK;
    if (!out) hr = S_FALSE;
    else if (*length < needed) hr = E_POINTER;
    else memcpy(out, exe, needed * sizeof(WCHAR));
    if (hr != E_POINTER) *length = needed;
    free(exe);
    return hr;
}

/* ---- user32.dll ---- */

int DestroyIcon(void *icon) { return GdipDisposeImage(icon) == 0; }
