/* Stand-in for Windows' user32.dll: LoadString reads a string from the RT_STRING table of a PE image that the process has mapped. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static uint32_t u16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const unsigned char *p) { return u16(p) | u16(p + 2) << 16; }

/* Finds the entry with the given id in a resource directory (offsets relative to the section) and returns its offset, or 0. */
static uint32_t find_entry(const unsigned char *rsrc, uint32_t size, uint32_t dir, uint32_t id, int any)
{
    if (dir + 16 > size)
        return 0;
    uint32_t count = u16(rsrc + dir + 12) + u16(rsrc + dir + 14);
    for (uint32_t i = 0; i < count && dir + 24 + i * 8 <= size; i++) {
        const unsigned char *entry = rsrc + dir + 16 + i * 8;
        if (any || u32(entry) == id)
            return u32(entry + 4) & 0x7fffffff;
    }
    return 0;
}

/* Copies string id of the image in data to buffer as UTF-8; returns its length in characters, or 0 where the image has none. */
static int load_from_image(const unsigned char *data, size_t length, unsigned id, char *buffer, unsigned size)
{
    if (length < 64)
        return 0;
    uint32_t pe = u32(data + 0x3c);
    if (pe + 24 > length || memcmp(data + pe, "PE\0\0", 4))
        return 0;
    const unsigned char *optional = data + pe + 24;
    uint32_t sections = u16(data + pe + 6), directories = u16(optional) == 0x20b ? 112 : 96;
    const unsigned char *section = optional + u16(data + pe + 20);
    if (pe + 24 + directories + 24 > length)
        return 0;
    uint32_t rva = u32(optional + directories + 16);
    for (uint32_t s = 0; rva && s < sections && section + 40 <= data + length; s++, section += 40) {
        uint32_t start = u32(section + 12), raw = u32(section + 20), rawSize = u32(section + 16);
        if (rva < start || rva >= start + rawSize || raw + rawSize > length)
            continue;
        const unsigned char *rsrc = data + raw + (rva - start);
        uint32_t rsrcSize = rawSize - (rva - start);
        /* RT_STRING is type 6; each block holds 16 strings, block id/16+1; the first language is taken. */
        uint32_t type = find_entry(rsrc, rsrcSize, 0, 6, 0);
        uint32_t block = type ? find_entry(rsrc, rsrcSize, type, id / 16 + 1, 0) : 0;
        uint32_t leaf = block ? find_entry(rsrc, rsrcSize, block, 0, 1) : 0;
        if (!leaf || leaf + 8 > rsrcSize)
            return 0;
        uint32_t at = u32(rsrc + leaf) - start + raw, end = at + u32(rsrc + leaf + 4);
        if (end > length)
            return 0;
        for (unsigned i = 0; i < id % 16 && at + 2 <= end; i++)
            at += 2 + 2 * u16(data + at);
        if (at + 2 > end || !u16(data + at) || at + 2 + 2 * u16(data + at) > end)
            return 0;
        uint32_t characters = u16(data + at), written = 0, copied = 0;
        for (const unsigned char *c = data + at + 2; copied < characters; c += 2, copied++) {
            uint32_t unit = u16(c), bytes = unit < 0x80 ? 1 : unit < 0x800 ? 2 : 3;
            if (written + bytes >= size)
                break;
            for (uint32_t b = bytes - 1; b > 0; b--, unit >>= 6)
                buffer[written + b] = 0x80 | (unit & 0x3f);
            buffer[written] = (bytes == 1 ? 0 : bytes == 2 ? 0xc0 : 0xe0) | unit;
            written += bytes;
        }
        buffer[written] = 0;
        return copied;
    }
    return 0;
}

/* Mono passes no usable module handle (Marshal.GetHINSTANCE gives -1), so every mapped PE file is searched in turn. */
int LoadString(void *module, unsigned id, char *buffer, unsigned size)
{
    (void)module;
    FILE *maps = fopen("/proc/self/maps", "r");
    char line[4096], previous[4096] = "", magic[2];
    int result = 0;
    while (maps && !result && fgets(line, sizeof line, maps)) {
        char *path = strchr(line, '/');
        if (!path || !strcmp(path, previous))
            continue;
        strcpy(previous, path);
        path[strcspn(path, "\n")] = 0;
        FILE *file = fopen(path, "rb");
        unsigned char *data = NULL;
        long length = 0;
        if (file && fread(magic, 1, 2, file) == 2 && !memcmp(magic, "MZ", 2) && !fseek(file, 0, SEEK_END)
            && (length = ftell(file)) > 0 && (data = malloc(length)) && !fseek(file, 0, SEEK_SET)
            && fread(data, 1, length, file) == (size_t)length)
            result = load_from_image(data, length, id, buffer, size);
        free(data);
        if (file)
            fclose(file);
    }
    if (maps)
        fclose(maps);
    errno = result ? 0 : ENOENT;
    return result;
}
