/* Stands in for dxgi.dll (DirectX Graphics Infrastructure): the graphics adapters that
 * Gpu.AdapterNames enumerates over its COM interfaces (CreateDXGIFactory1, IDXGIFactory1::
 * EnumAdapters1, IDXGIAdapter1::GetDesc1, Release).
 * The adapters are those the setting UFC3_DXGI_ADAPTERS lists, in its order, separated by ';':
 * a description each, with ":software" or ":remote" after it for such an adapter, e.g.
 * UFC3_DXGI_ADAPTERS="NVIDIA GeForce RTX 4070;Microsoft Basic Render Driver:software". */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define DXGI_ERROR_NOT_FOUND ((int32_t)0x887A0002)
#define FLAG_REMOTE 1u
#define FLAG_SOFTWARE 2u

/* As Gpu declares DXGI_ADAPTER_DESC1. */
typedef struct
{
    uint16_t description[128];
    uint32_t vendor_id, device_id, subsys_id, revision;
    size_t dedicated_video_memory, dedicated_system_memory, shared_system_memory;
    uint32_t luid_low;
    int32_t luid_high;
    uint32_t flags;
} AdapterDesc;

/* A COM object: its vtable first, then a reference count. */
typedef struct
{
    void **vtbl;
    uint32_t refs;
    AdapterDesc desc;
} Object;

static uint32_t add_ref(Object *self)
{
    return ++self->refs;
}

static uint32_t release(Object *self)
{
    uint32_t left = --self->refs;
    if (left == 0) free(self);
    return left;
}

static int32_t get_desc1(Object *self, AdapterDesc *desc)
{
    *desc = self->desc;
    return 0;
}

static void *adapter_vtbl[11] = { [1] = add_ref, [2] = release, [10] = get_desc1 };

static Object *new_object(void **vtbl)
{
    Object *o = calloc(1, sizeof *o);
    o->vtbl = vtbl;
    o->refs = 1;
    return o;
}

/* UTF-8 to the UTF-16 of a description, cut at 127 units so it stays terminated. */
static void to_utf16(const char *s, size_t len, uint16_t *out)
{
    size_t n = 0;
    for (size_t i = 0; i < len && n < 127; )
    {
        unsigned c = (unsigned char)s[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more > 0 && i < len; more--) c = c << 6 | ((unsigned char)s[i++] & 0x3F);
        if (c > 0xFFFF && n < 126)
        {
            out[n++] = 0xD800 | (c - 0x10000) >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        }
        else if (c <= 0xFFFF) out[n++] = c;
    }
}

static int32_t enum_adapters1(Object *self, uint32_t index, Object **adapter)
{
    const char *s = getenv("UFC3_DXGI_ADAPTERS");
    for (uint32_t i = 0; s && *s; i++)
    {
        size_t len = strcspn(s, ";");
        if (i == index)
        {
            Object *a = new_object(adapter_vtbl);
            const char *colon = memrchr(s, ':', len);
            size_t name = len;
            if (colon && (size_t)(s + len - colon) == 9 && !strncmp(colon, ":software", 9)) a->desc.flags = FLAG_SOFTWARE;
            if (colon && (size_t)(s + len - colon) == 7 && !strncmp(colon, ":remote", 7)) a->desc.flags = FLAG_REMOTE;
            if (a->desc.flags) name = colon - s;
            to_utf16(s, name, a->desc.description);
            /* A locally unique id per adapter, as the real LUID is. */
            a->desc.luid_low = index + 1;
            *adapter = a;
            return 0;
        }
        s += len + (s[len] == ';');
    }
    *adapter = NULL;
    return DXGI_ERROR_NOT_FOUND;
}

static void *factory_vtbl[13] = { [1] = add_ref, [2] = release, [12] = enum_adapters1 };

int32_t CreateDXGIFactory1(const void *riid, void **factory)
{
    *factory = new_object(factory_vtbl);
    return 0;
}
