/*
 * Stand-in for fwpuclnt.dll, the user-mode client of the Windows Filtering Platform (WFP).
 * It exports exactly the functions SolvaDor.Core.Windows.WfpEngine imports, with the 64-bit
 * struct layouts (as on Windows x64) that WfpEngine marshals, and keeps sublayers and filters in
 * an in-memory table shared by every engine session of the process (like the base filtering
 * engine, the table outlives a session; nothing filters any traffic). Strings are UTF-16 as on
 * Windows (CharSet.Unicode). Transactions are serialized across sessions; a commit keeps the
 * changes, an abort restores the table as it was at the begin. Layers known: the four ALE auth
 * connect/recv-accept layers, each listing only the fields solvaDor names (app id, local
 * interface, flags). When SOLVADOR_DATA_DIR is set, every change that takes effect (a commit, or
 * a change outside a transaction) rewrites $SOLVADOR_DATA_DIR/wfp-stub.txt with the filter table,
 * one line per filter, so a test can see what another process installed.
 * Build: stubs/wfp/build.sh (fwpuclnt.dll.so, found by .NET through LD_LIBRARY_PATH=stubs/wfp).
 */
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { uint16_t *name; uint16_t *description; } FWPM_DISPLAY_DATA0;
typedef struct {
    uint32_t type;
    union { uint8_t uint8; uint32_t uint32; uint64_t *uint64; FWP_BYTE_BLOB *byteBlob; void *ptr; } v;
} FWP_VALUE0;
typedef struct { GUID fieldKey; uint32_t matchType; FWP_VALUE0 conditionValue; } FWPM_FILTER_CONDITION0;
typedef struct { uint32_t type; GUID filterType; } FWPM_ACTION0;
typedef struct {
    GUID filterKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    GUID *providerKey;
    FWP_BYTE_BLOB providerData;
    GUID layerKey;
    GUID subLayerKey;
    FWP_VALUE0 weight;
    uint32_t numFilterConditions;
    FWPM_FILTER_CONDITION0 *filterCondition;
    FWPM_ACTION0 action;
    union { uint64_t rawContext; GUID providerContextKey; };
    void *reserved;
    uint64_t filterId;
    FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;
typedef struct {
    GUID subLayerKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    GUID *providerKey;
    FWP_BYTE_BLOB providerData;
    uint16_t weight;
} FWPM_SUBLAYER0;
typedef struct { GUID *fieldKey; uint32_t type; uint32_t dataType; } FWPM_FIELD0;
typedef struct {
    GUID layerKey;
    FWPM_DISPLAY_DATA0 displayData;
    uint32_t flags;
    uint32_t numFields;
    FWPM_FIELD0 *field;
    GUID defaultSubLayerKey;
    uint16_t layerId;
} FWPM_LAYER0;

/* The offsets WfpEngine reads and writes (FWPM_FILTER0 size 200, condition 40, sublayer 72). */
_Static_assert(sizeof(FWPM_FILTER_CONDITION0) == 40 && offsetof(FWPM_FILTER_CONDITION0, conditionValue) == 24, "condition");
_Static_assert(offsetof(FWPM_FILTER0, layerKey) == 64 && offsetof(FWPM_FILTER0, subLayerKey) == 80, "filter keys");
_Static_assert(offsetof(FWPM_FILTER0, weight) == 96 && offsetof(FWPM_FILTER0, numFilterConditions) == 112, "filter weight");
_Static_assert(offsetof(FWPM_FILTER0, action) == 128 && offsetof(FWPM_FILTER0, providerContextKey) == 152, "filter action");
_Static_assert(offsetof(FWPM_FILTER0, filterId) == 176 && sizeof(FWPM_FILTER0) == 200, "filter size");
_Static_assert(offsetof(FWPM_SUBLAYER0, weight) == 64 && sizeof(FWPM_SUBLAYER0) == 72, "sublayer");
_Static_assert(offsetof(FWPM_LAYER0, numFields) == 36 && offsetof(FWPM_LAYER0, field) == 40, "layer");
_Static_assert(sizeof(FWPM_FIELD0) == 16, "field");

#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_INVALID_HANDLE 6u
#define E_OUTOFMEMORY 0x8007000Eu
#define FWP_E_CALLOUT_NOT_FOUND 0x80320001u
#define FWP_E_CONDITION_NOT_FOUND 0x80320002u
#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_LAYER_NOT_FOUND 0x80320004u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_IN_USE 0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS 0x8032000Eu
#define FWP_E_INCOMPATIBLE_TXN 0x80320011u
#define FWP_E_NULL_POINTER 0x8032001Cu
#define FWP_E_NULL_DISPLAY_NAME 0x80320023u
#define FWP_E_INVALID_ACTION_TYPE 0x80320024u
#define FWP_E_INVALID_WEIGHT 0x80320025u
#define FWP_E_TYPE_MISMATCH 0x80320027u
#define FWP_E_INVALID_PARAMETER 0x80320035u

enum { FWP_EMPTY = 0, FWP_UINT8 = 1, FWP_UINT32 = 3, FWP_UINT64 = 4, FWP_BYTE_BLOB_TYPE = 12 };
enum { FWPM_FIELD_RAW_DATA = 0, FWPM_FIELD_FLAGS = 2 };
#define FWPM_TXN_READ_ONLY 1u
#define FWP_ACTION_FLAG_CALLOUT 0x4000u

/* ---- layers (fwpmu.h GUIDs, as in WfpGuids) ---- */

static GUID app_id_field = {0xd78e1e87, 0x8644, 0x4ea5, {0x94, 0x37, 0xd8, 0x09, 0xec, 0xef, 0xc9, 0x71}};
static GUID local_interface_field = {0x4cd62a49, 0x59c3, 0x4969, {0xb7, 0xf3, 0xbd, 0xa5, 0xd3, 0x28, 0x90, 0xa4}};
static GUID flags_field = {0x632ce23b, 0x5167, 0x435c, {0x86, 0xd7, 0xe9, 0x03, 0x68, 0x4a, 0xa8, 0x0c}};

static FWPM_FIELD0 ale_auth_fields[] = {
    {&app_id_field, FWPM_FIELD_RAW_DATA, FWP_BYTE_BLOB_TYPE},
    {&local_interface_field, FWPM_FIELD_RAW_DATA, FWP_UINT64},
    {&flags_field, FWPM_FIELD_FLAGS, FWP_UINT32},
};

static const struct { GUID key; const char *name; } layers[] = {
    {{0xc38d57d1, 0x05a7, 0x4c33, {0x90, 0x4f, 0x7f, 0xbc, 0xee, 0xe6, 0x0e, 0x82}}, "ALE Connect v4 Layer"},
    {{0x4a72393b, 0x319f, 0x44bc, {0x84, 0xc3, 0xba, 0x54, 0xdc, 0xb3, 0xb6, 0xb4}}, "ALE Connect v6 Layer"},
    {{0xe1cd9fe7, 0xf4b5, 0x4273, {0x96, 0xc0, 0x59, 0x2e, 0x48, 0x7b, 0x86, 0x50}}, "ALE Receive/Accept v4 Layer"},
    {{0xa3b42c97, 0x9f04, 0x4672, {0xb8, 0x7e, 0xce, 0xe9, 0xc4, 0x83, 0x25, 0x7f}}, "ALE Receive/Accept v6 Layer"},
};
#define LAYER_COUNT (sizeof layers / sizeof layers[0])
#define FIELD_COUNT (sizeof ale_auth_fields / sizeof ale_auth_fields[0])

static int same_guid(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static int find_layer(const GUID *key)
{
    for (size_t i = 0; i < LAYER_COUNT; i++)
        if (same_guid(&layers[i].key, key))
            return (int)i;
    return -1;
}

/* ---- flat copies: one malloc block per object, so FwpmFreeMemory0 frees it whole ---- */

typedef struct { uint8_t *base; size_t used; } flat;

/* Reserves n bytes (8-aligned) and copies src there once base is set; with no base it only measures. */
static void *put(flat *f, const void *src, size_t n)
{
    if (!src)
        return NULL;
    size_t at = (f->used + 7) & ~(size_t)7;
    f->used = at + n;
    if (!f->base)
        return NULL;
    memcpy(f->base + at, src, n);
    return f->base + at;
}

static size_t wide_bytes(const uint16_t *s)
{
    size_t n = 0;
    if (s)
        while (s[n])
            n++;
    return (n + 1) * sizeof(uint16_t);
}

static void *put_wide(flat *f, const uint16_t *s) { return put(f, s, wide_bytes(s)); }

static FWP_BYTE_BLOB *put_blob(flat *f, const FWP_BYTE_BLOB *src)
{
    FWP_BYTE_BLOB *blob = put(f, src, sizeof *src);
    uint8_t *data = src ? put(f, src->data, src->size) : NULL;
    if (blob)
        blob->data = data;
    return blob;
}

/* Copies a filter already checked by FwpmFilterAdd0 (condition values: UINT32, UINT64, blob). */
static FWPM_FILTER0 *flat_filter(flat *f, const FWPM_FILTER0 *src)
{
    FWPM_FILTER0 *dst = put(f, src, sizeof *src);
    uint16_t *name = put_wide(f, src->displayData.name);
    uint16_t *description = put_wide(f, src->displayData.description);
    GUID *provider = put(f, src->providerKey, sizeof(GUID));
    uint8_t *providerData = put(f, src->providerData.data, src->providerData.size);
    FWPM_FILTER_CONDITION0 *conditions =
        put(f, src->filterCondition, src->numFilterConditions * sizeof(FWPM_FILTER_CONDITION0));
    for (uint32_t i = 0; i < src->numFilterConditions; i++) {
        const FWP_VALUE0 *value = &src->filterCondition[i].conditionValue;
        void *copy = NULL;
        if (value->type == FWP_UINT64)
            copy = put(f, value->v.uint64, sizeof(uint64_t));
        else if (value->type == FWP_BYTE_BLOB_TYPE)
            copy = put_blob(f, value->v.byteBlob);
        if (conditions && copy)
            conditions[i].conditionValue.v.ptr = copy;
    }
    if (dst) {
        dst->displayData.name = name;
        dst->displayData.description = description;
        dst->providerKey = provider;
        dst->providerData.data = providerData;
        dst->filterCondition = conditions;
        dst->reserved = NULL;
    }
    return dst;
}

static FWPM_SUBLAYER0 *flat_sublayer(flat *f, const FWPM_SUBLAYER0 *src)
{
    FWPM_SUBLAYER0 *dst = put(f, src, sizeof *src);
    uint16_t *name = put_wide(f, src->displayData.name);
    uint16_t *description = put_wide(f, src->displayData.description);
    GUID *provider = put(f, src->providerKey, sizeof(GUID));
    uint8_t *providerData = put(f, src->providerData.data, src->providerData.size);
    if (dst) {
        dst->displayData.name = name;
        dst->displayData.description = description;
        dst->providerKey = provider;
        dst->providerData.data = providerData;
    }
    return dst;
}

static FWPM_FILTER0 *copy_filter(const FWPM_FILTER0 *src)
{
    flat f = {NULL, 0};
    flat_filter(&f, src);
    f.base = malloc(f.used);
    f.used = 0;
    return f.base ? flat_filter(&f, src) : NULL;
}

static FWPM_SUBLAYER0 *copy_sublayer(const FWPM_SUBLAYER0 *src)
{
    flat f = {NULL, 0};
    flat_sublayer(&f, src);
    f.base = malloc(f.used);
    f.used = 0;
    return f.base ? flat_sublayer(&f, src) : NULL;
}

/* ---- the table ---- */

typedef struct {
    FWPM_FILTER0 **filters;
    size_t filterCount;
    FWPM_SUBLAYER0 **sublayers;
    size_t sublayerCount;
} table;

typedef struct session {
    struct session *next;
    int inTransaction;
    int readOnly;
    table before; /* the table at FwpmTransactionBegin0, restored by an abort */
} session;

typedef struct {
    session *owner;
    FWPM_FILTER0 **filters;
    size_t count;
    size_t position;
} enumeration;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t transactionEnded = PTHREAD_COND_INITIALIZER;
static table current;
static session *sessions;
static session *transactionOwner;
static uint64_t nextFilterId = 1;

static void free_table(table *t)
{
    for (size_t i = 0; i < t->filterCount; i++)
        free(t->filters[i]);
    for (size_t i = 0; i < t->sublayerCount; i++)
        free(t->sublayers[i]);
    free(t->filters);
    free(t->sublayers);
    memset(t, 0, sizeof *t);
}

static int copy_table(const table *src, table *dst)
{
    memset(dst, 0, sizeof *dst);
    dst->filters = malloc((src->filterCount + 1) * sizeof(void *));
    dst->sublayers = malloc((src->sublayerCount + 1) * sizeof(void *));
    if (!dst->filters || !dst->sublayers)
        return free_table(dst), 0;
    for (; dst->filterCount < src->filterCount; dst->filterCount++)
        if (!(dst->filters[dst->filterCount] = copy_filter(src->filters[dst->filterCount])))
            return free_table(dst), 0;
    for (; dst->sublayerCount < src->sublayerCount; dst->sublayerCount++)
        if (!(dst->sublayers[dst->sublayerCount] = copy_sublayer(src->sublayers[dst->sublayerCount])))
            return free_table(dst), 0;
    return 1;
}

static int append(void ***items, size_t *count, void *item)
{
    void **grown = realloc(*items, (*count + 1) * sizeof(void *));
    if (!grown)
        return 0;
    grown[(*count)++] = item;
    *items = grown;
    return 1;
}

static void remove_at(void **items, size_t *count, size_t i)
{
    free(items[i]);
    memmove(&items[i], &items[i + 1], (*count - i - 1) * sizeof(void *));
    (*count)--;
}

static long find_filter(const GUID *key)
{
    for (size_t i = 0; i < current.filterCount; i++)
        if (same_guid(&current.filters[i]->filterKey, key))
            return (long)i;
    return -1;
}

static long find_sublayer(const GUID *key)
{
    for (size_t i = 0; i < current.sublayerCount; i++)
        if (same_guid(&current.sublayers[i]->subLayerKey, key))
            return (long)i;
    return -1;
}

/*
 * Takes the lock for a known session, waiting while another session holds a transaction.
 * Returns 0 with the lock held, or an error with it released.
 */
static uint32_t enter(void *handle, session **out)
{
    pthread_mutex_lock(&lock);
    for (;;) {
        session *s = sessions;
        while (s && s != handle)
            s = s->next;
        if (!s) {
            pthread_mutex_unlock(&lock);
            return ERROR_INVALID_HANDLE;
        }
        if (!transactionOwner || transactionOwner == s) {
            *out = s;
            return 0;
        }
        pthread_cond_wait(&transactionEnded, &lock);
    }
}

static uint32_t leave(uint32_t rc)
{
    pthread_mutex_unlock(&lock);
    return rc;
}

/* A change is refused inside a read-only transaction. */
static uint32_t enter_change(void *handle, session **out)
{
    uint32_t rc = enter(handle, out);
    if (rc == 0 && (*out)->inTransaction && (*out)->readOnly)
        return leave(FWP_E_INCOMPATIBLE_TXN);
    return rc;
}

static int put_utf8(char *out, size_t *n, size_t cap, uint32_t c);

/* Writes "<name> | action=.. weight=.. | app=<path> interface=<luid> flags=<bits>" per filter. */
static void record(void)
{
    const char *root = getenv("SOLVADOR_DATA_DIR");
    char path[PATH_MAX];
    if (!root || snprintf(path, sizeof path, "%s/wfp-stub.txt", root) >= (int)sizeof path)
        return;
    FILE *out = fopen(path, "w");
    if (!out)
        return;
    for (size_t i = 0; i < current.filterCount; i++) {
        const FWPM_FILTER0 *f = current.filters[i];
        char name[PATH_MAX];
        size_t n = 0;
        for (const uint16_t *c = f->displayData.name; c && *c && put_utf8(name, &n, sizeof name, *c); c++)
            ;
        name[n] = 0;
        fprintf(out, "%s | action=0x%x weight=%u |", name, f->action.type, f->weight.v.uint8);
        for (uint32_t k = 0; k < f->numFilterConditions; k++) {
            const FWPM_FILTER_CONDITION0 *c = &f->filterCondition[k];
            if (c->conditionValue.type == FWP_BYTE_BLOB_TYPE) {
                const FWP_BYTE_BLOB *blob = c->conditionValue.v.byteBlob;
                n = 0;
                for (uint32_t b = 0; b + 1 < blob->size && put_utf8(name, &n, sizeof name, ((const uint16_t *)blob->data)[b / 2]); b += 2)
                    ;
                name[n] = 0;
                fprintf(out, " app=%s", name);
            } else if (c->conditionValue.type == FWP_UINT64)
                fprintf(out, " interface=%llu", (unsigned long long)*c->conditionValue.v.uint64);
            else
                fprintf(out, " flags=0x%x", c->conditionValue.v.uint32);
        }
        fputc('\n', out);
    }
    fclose(out);
}

/* Leaves the lock after a change, recording the table when the change took effect. */
static uint32_t leave_changed(session *s)
{
    if (!s->inTransaction)
        record();
    return leave(0);
}

static void end_transaction(session *s, int commit)
{
    if (commit)
        free_table(&s->before);
    else {
        free_table(&current);
        current = s->before;
        memset(&s->before, 0, sizeof s->before);
    }
    s->inTransaction = 0;
    if (commit)
        record();
    transactionOwner = NULL;
    pthread_cond_broadcast(&transactionEnded);
}

/* ---- the exports ---- */

uint32_t FwpmEngineOpen0(const uint16_t *serverName, uint32_t authnService, void *authIdentity,
    void *sessionOptions, void **engineHandle)
{
    (void)serverName; (void)authnService; (void)authIdentity; (void)sessionOptions;
    if (!engineHandle)
        return FWP_E_NULL_POINTER;
    session *s = calloc(1, sizeof *s);
    if (!s)
        return E_OUTOFMEMORY;
    pthread_mutex_lock(&lock);
    s->next = sessions;
    sessions = s;
    pthread_mutex_unlock(&lock);
    *engineHandle = s;
    return 0;
}

uint32_t FwpmEngineClose0(void *engineHandle)
{
    pthread_mutex_lock(&lock);
    session **link = &sessions;
    while (*link && *link != engineHandle)
        link = &(*link)->next;
    if (!*link)
        return leave(ERROR_INVALID_HANDLE);
    session *s = *link;
    *link = s->next;
    /* Closing a session aborts its open transaction. */
    if (s->inTransaction)
        end_transaction(s, 0);
    free(s);
    return leave(0);
}

uint32_t FwpmTransactionBegin0(void *engineHandle, uint32_t flags)
{
    session *s;
    uint32_t rc = enter(engineHandle, &s);
    if (rc)
        return rc;
    if (s->inTransaction)
        return leave(FWP_E_TXN_IN_PROGRESS);
    if (!copy_table(&current, &s->before))
        return leave(E_OUTOFMEMORY);
    s->inTransaction = 1;
    s->readOnly = (flags & FWPM_TXN_READ_ONLY) != 0;
    transactionOwner = s;
    return leave(0);
}

static uint32_t finish(void *engineHandle, int commit)
{
    session *s;
    uint32_t rc = enter(engineHandle, &s);
    if (rc)
        return rc;
    if (!s->inTransaction)
        return leave(FWP_E_NO_TXN_IN_PROGRESS);
    end_transaction(s, commit);
    return leave(0);
}

uint32_t FwpmTransactionCommit0(void *engineHandle) { return finish(engineHandle, 1); }

uint32_t FwpmTransactionAbort0(void *engineHandle) { return finish(engineHandle, 0); }

uint32_t FwpmLayerGetByKey0(void *engineHandle, const GUID *key, FWPM_LAYER0 **layer)
{
    session *s;
    uint32_t rc = enter(engineHandle, &s);
    if (rc)
        return rc;
    if (!key || !layer)
        return leave(FWP_E_NULL_POINTER);
    int index = find_layer(key);
    if (index < 0)
        return leave(FWP_E_LAYER_NOT_FOUND);
    const char *name = layers[index].name;
    size_t nameLength = strlen(name) + 1;
    /* One block: the layer, its field array, the field GUIDs, then the UTF-16 name. */
    size_t size = sizeof(FWPM_LAYER0) + sizeof ale_auth_fields + FIELD_COUNT * sizeof(GUID) + nameLength * 2;
    uint8_t *block = calloc(1, size);
    if (!block)
        return leave(E_OUTOFMEMORY);
    FWPM_LAYER0 *l = (FWPM_LAYER0 *)block;
    FWPM_FIELD0 *fields = (FWPM_FIELD0 *)(l + 1);
    GUID *fieldKeys = (GUID *)(fields + FIELD_COUNT);
    uint16_t *wideName = (uint16_t *)(fieldKeys + FIELD_COUNT);
    for (size_t i = 0; i < FIELD_COUNT; i++) {
        fields[i] = ale_auth_fields[i];
        fieldKeys[i] = *ale_auth_fields[i].fieldKey;
        fields[i].fieldKey = &fieldKeys[i];
    }
    for (size_t i = 0; i < nameLength; i++)
        wideName[i] = (uint8_t)name[i];
    l->layerKey = *key;
    l->displayData.name = wideName;
    l->numFields = FIELD_COUNT;
    l->field = fields;
    *layer = l;
    return leave(0);
}

/* Appends one code point as UTF-8; returns 0 when it does not fit. */
static int put_utf8(char *out, size_t *n, size_t cap, uint32_t c)
{
    int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
    if (*n + len >= cap)
        return 0;
    if (len == 1)
        out[(*n)++] = (char)c;
    else {
        static const uint8_t lead[] = {0, 0, 0xC0, 0xE0, 0xF0};
        for (int i = len - 1; i > 0; i--, c >>= 6)
            out[*n + i] = (char)(0x80 | (c & 0x3F));
        out[*n] = (char)(lead[len] | c);
        *n += len;
    }
    return 1;
}

/*
 * The app id is the file's absolute path (Windows gives its device path) as lower-case UTF-16
 * with the terminating zero; like Windows, a file that does not exist is an error.
 */
uint32_t FwpmGetAppIdFromFileName0(const uint16_t *fileName, FWP_BYTE_BLOB **appId)
{
    if (!fileName || !appId)
        return FWP_E_NULL_POINTER;
    char path[PATH_MAX], full[PATH_MAX];
    size_t n = 0;
    for (size_t i = 0; fileName[i]; i++) {
        uint32_t c = fileName[i];
        if (c >= 0xD800 && c < 0xDC00 && fileName[i + 1] >= 0xDC00 && fileName[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (fileName[++i] - 0xDC00);
        if (!put_utf8(path, &n, sizeof path, c))
            return ERROR_FILE_NOT_FOUND;
    }
    path[n] = 0;
    struct stat st;
    if (stat(path, &st) != 0 || !realpath(path, full))
        return ERROR_FILE_NOT_FOUND;
    /* Back to UTF-16, lower-casing ASCII letters. */
    uint16_t wide[PATH_MAX];
    size_t w = 0;
    for (const uint8_t *p = (const uint8_t *)full; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && *p)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 'A' && c <= 'Z')
            c += 'a' - 'A';
        if (c >= 0x10000) {
            wide[w++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        wide[w++] = (uint16_t)c;
    }
    wide[w++] = 0;
    FWP_BYTE_BLOB blob = {(uint32_t)(w * sizeof(uint16_t)), (uint8_t *)wide};
    flat f = {NULL, 0};
    put_blob(&f, &blob);
    f.base = malloc(f.used);
    if (!f.base)
        return E_OUTOFMEMORY;
    f.used = 0;
    *appId = put_blob(&f, &blob);
    return 0;
}

void FwpmFreeMemory0(void **p)
{
    if (p) {
        free(*p);
        *p = NULL;
    }
}

uint32_t FwpmSubLayerAdd0(void *engineHandle, const FWPM_SUBLAYER0 *subLayer, void *sd)
{
    (void)sd;
    session *s;
    uint32_t rc = enter_change(engineHandle, &s);
    if (rc)
        return rc;
    if (!subLayer)
        return leave(FWP_E_NULL_POINTER);
    if (!subLayer->displayData.name)
        return leave(FWP_E_NULL_DISPLAY_NAME);
    if (find_sublayer(&subLayer->subLayerKey) >= 0)
        return leave(FWP_E_ALREADY_EXISTS);
    FWPM_SUBLAYER0 *copy = copy_sublayer(subLayer);
    if (!copy || !append((void ***)&current.sublayers, &current.sublayerCount, copy))
        return free(copy), leave(E_OUTOFMEMORY);
    return leave_changed(s);
}

uint32_t FwpmSubLayerGetByKey0(void *engineHandle, const GUID *key, FWPM_SUBLAYER0 **subLayer)
{
    session *s;
    uint32_t rc = enter(engineHandle, &s);
    if (rc)
        return rc;
    if (!key || !subLayer)
        return leave(FWP_E_NULL_POINTER);
    long i = find_sublayer(key);
    if (i < 0)
        return leave(FWP_E_SUBLAYER_NOT_FOUND);
    if (!(*subLayer = copy_sublayer(current.sublayers[i])))
        return leave(E_OUTOFMEMORY);
    return leave(0);
}

uint32_t FwpmSubLayerDeleteByKey0(void *engineHandle, const GUID *key)
{
    session *s;
    uint32_t rc = enter_change(engineHandle, &s);
    if (rc)
        return rc;
    if (!key)
        return leave(FWP_E_NULL_POINTER);
    long i = find_sublayer(key);
    if (i < 0)
        return leave(FWP_E_SUBLAYER_NOT_FOUND);
    /* As in WFP, a sublayer that still holds filters cannot go. */
    for (size_t f = 0; f < current.filterCount; f++)
        if (same_guid(&current.filters[f]->subLayerKey, key))
            return leave(FWP_E_IN_USE);
    remove_at((void **)current.sublayers, &current.sublayerCount, (size_t)i);
    return leave_changed(s);
}

static uint32_t check_filter(const FWPM_FILTER0 *filter)
{
    if (!filter->displayData.name)
        return FWP_E_NULL_DISPLAY_NAME;
    if (find_layer(&filter->layerKey) < 0)
        return FWP_E_LAYER_NOT_FOUND;
    if (find_sublayer(&filter->subLayerKey) < 0)
        return FWP_E_SUBLAYER_NOT_FOUND;
    if (find_filter(&filter->filterKey) >= 0)
        return FWP_E_ALREADY_EXISTS;
    /* The weights WfpEngine sends: none (automatic) or an FWP_UINT8 of 0-15. */
    if (!(filter->weight.type == FWP_EMPTY || (filter->weight.type == FWP_UINT8 && filter->weight.v.uint8 <= 15)))
        return FWP_E_INVALID_WEIGHT;
    uint32_t action = filter->action.type;
    if (action & FWP_ACTION_FLAG_CALLOUT)
        return FWP_E_CALLOUT_NOT_FOUND; /* no callouts are registered here */
    if (action != 0x1001 && action != 0x1002 && action != 0x2006 && action != 0x7 && action != 0x8)
        return FWP_E_INVALID_ACTION_TYPE; /* block, permit, continue, none, none-no-match */
    if (filter->numFilterConditions && !filter->filterCondition)
        return FWP_E_NULL_POINTER;
    for (uint32_t i = 0; i < filter->numFilterConditions; i++) {
        const FWPM_FILTER_CONDITION0 *c = &filter->filterCondition[i];
        const FWPM_FIELD0 *field = NULL;
        for (size_t k = 0; k < FIELD_COUNT; k++)
            if (same_guid(ale_auth_fields[k].fieldKey, &c->fieldKey))
                field = &ale_auth_fields[k];
        if (!field)
            return FWP_E_CONDITION_NOT_FOUND;
        if (c->conditionValue.type != field->dataType)
            return FWP_E_TYPE_MISMATCH;
        if (c->conditionValue.type != FWP_UINT32 && !c->conditionValue.v.ptr)
            return FWP_E_NULL_POINTER;
        if (c->conditionValue.type == FWP_BYTE_BLOB_TYPE && c->conditionValue.v.byteBlob->size
            && !c->conditionValue.v.byteBlob->data)
            return FWP_E_NULL_POINTER;
    }
    return 0;
}

uint32_t FwpmFilterAdd0(void *engineHandle, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    (void)sd;
    session *s;
    uint32_t rc = enter_change(engineHandle, &s);
    if (rc)
        return rc;
    if (!filter)
        return leave(FWP_E_NULL_POINTER);
    if ((rc = check_filter(filter)))
        return leave(rc);
    FWPM_FILTER0 *copy = copy_filter(filter);
    if (!copy || !append((void ***)&current.filters, &current.filterCount, copy))
        return free(copy), leave(E_OUTOFMEMORY);
    copy->filterId = nextFilterId++;
    memset(&copy->effectiveWeight, 0, sizeof copy->effectiveWeight);
    if (id)
        *id = copy->filterId;
    return leave_changed(s);
}

uint32_t FwpmFilterDeleteByKey0(void *engineHandle, const GUID *key)
{
    session *s;
    uint32_t rc = enter_change(engineHandle, &s);
    if (rc)
        return rc;
    if (!key)
        return leave(FWP_E_NULL_POINTER);
    long i = find_filter(key);
    if (i < 0)
        return leave(FWP_E_FILTER_NOT_FOUND);
    remove_at((void **)current.filters, &current.filterCount, (size_t)i);
    return leave_changed(s);
}

/* The enumeration works on a copy of the filters taken when the handle is made. */
uint32_t FwpmFilterCreateEnumHandle0(void *engineHandle, const void *enumTemplate, void **enumHandle)
{
    session *s;
    uint32_t rc = enter(engineHandle, &s);
    if (rc)
        return rc;
    if (!enumHandle)
        return leave(FWP_E_NULL_POINTER);
    if (enumTemplate)
        return leave(FWP_E_INVALID_PARAMETER); /* this stand-in enumerates only without a template */
    enumeration *e = calloc(1, sizeof *e);
    table copy;
    if (!e || !copy_table(&current, &copy))
        return free(e), leave(E_OUTOFMEMORY);
    e->owner = s;
    e->filters = copy.filters;
    e->count = copy.filterCount;
    copy.filters = NULL;
    copy.filterCount = 0;
    free_table(&copy);
    *enumHandle = e;
    return leave(0);
}

uint32_t FwpmFilterEnum0(void *engineHandle, void *enumHandle, uint32_t numEntriesRequested,
    FWPM_FILTER0 ***entries, uint32_t *numEntriesReturned)
{
    session *s;
    uint32_t rc = enter(engineHandle, &s);
    if (rc)
        return rc;
    enumeration *e = enumHandle;
    if (!e || e->owner != s)
        return leave(ERROR_INVALID_HANDLE);
    if (!entries || !numEntriesReturned)
        return leave(FWP_E_NULL_POINTER);
    size_t count = e->count - e->position;
    if (count > numEntriesRequested)
        count = numEntriesRequested;
    *entries = NULL;
    *numEntriesReturned = 0;
    if (count == 0)
        return leave(0);
    /* One block: the pointer array, then each filter's flat copy. */
    flat f = {NULL, count * sizeof(void *)};
    for (size_t i = 0; i < count; i++)
        flat_filter(&f, e->filters[e->position + i]);
    if (!(f.base = malloc(f.used)))
        return leave(E_OUTOFMEMORY);
    FWPM_FILTER0 **list = (FWPM_FILTER0 **)f.base;
    f.used = count * sizeof(void *);
    for (size_t i = 0; i < count; i++)
        list[i] = flat_filter(&f, e->filters[e->position + i]);
    e->position += count;
    *entries = list;
    *numEntriesReturned = (uint32_t)count;
    return leave(0);
}

uint32_t FwpmFilterDestroyEnumHandle0(void *engineHandle, void *enumHandle)
{
    session *s;
    uint32_t rc = enter(engineHandle, &s);
    if (rc)
        return rc;
    enumeration *e = enumHandle;
    if (!e || e->owner != s)
        return leave(ERROR_INVALID_HANDLE);
    for (size_t i = 0; i < e->count; i++)
        free(e->filters[i]);
    free(e->filters);
    free(e);
    return leave(0);
}
