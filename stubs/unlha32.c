/* Stand-in for Windows' unlha32.dll: Unlha writes and restores LHA archives (level-0 headers, -lh0- stored files,
   -lhd- folders) for the "a" and "e" command lines that Archiver builds; it writes nothing to the output
   buffer, which no caller reads. */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum { UNKNOWN_COMMAND = 1, CANNOT_OPEN, NOT_A_HEADER, UNKNOWN_METHOD, BAD_CRC, CANNOT_WRITE };

/* CRC-16 with the reflected polynomial 0xa001, as LHA stores it. */
static unsigned crc16(const unsigned char *data, size_t length)
{
    unsigned crc = 0;
    while (length--) {
        crc ^= *data++;
        for (int bit = 0; bit < 8; bit++)
            crc = crc & 1 ? crc >> 1 ^ 0xa001 : crc >> 1;
    }
    return crc;
}

static void put32(unsigned char *p, unsigned long value)
{
    for (int i = 0; i < 4; i++)
        p[i] = value >> 8 * i;
}

static unsigned long get32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (unsigned long)p[3] << 24;
}

/* The level-0 header's checksum: the sum of its bytes after the first two. */
static unsigned char header_sum(const unsigned char *header)
{
    unsigned char sum = 0;
    for (int i = 2; i < header[0] + 2; i++)
        sum += header[i];
    return sum;
}

/* Writes one level-0 header and its stored data; name holds the path relative to the base folder, '\' separated. */
static int write_entry(FILE *archive, const char *name, const unsigned char *data, size_t size, int folder)
{
    unsigned char header[24 + 255];
    size_t nameLength = strlen(name);
    if (nameLength > 255 - 22)
        return CANNOT_WRITE;
    memcpy(header + 2, folder ? "-lhd-" : "-lh0-", 5);
    put32(header + 7, size);
    put32(header + 11, size);
    put32(header + 15, 0);
    header[19] = folder ? 0x10 : 0x20;
    header[20] = 0;
    header[21] = nameLength;
    memcpy(header + 22, name, nameLength);
    unsigned crc = crc16(data, size);
    header[22 + nameLength] = crc;
    header[23 + nameLength] = crc >> 8;
    header[0] = 22 + nameLength;
    header[1] = header_sum(header);
    if (fwrite(header, 1, 24 + nameLength, archive) != 24 + nameLength || fwrite(data, 1, size, archive) != size)
        return CANNOT_WRITE;
    return 0;
}

/* Adds everything under path to the archive, stored under prefix (empty, or ending in '\'). */
static int add_folder(FILE *archive, const char *path, const char *prefix)
{
    DIR *folder = opendir(path);
    if (!folder)
        return CANNOT_OPEN;
    int result = 0;
    struct dirent *entry;
    while (!result && (entry = readdir(folder))) {
        if (!strcmp(entry->d_name, ".") || !strcmp(entry->d_name, ".."))
            continue;
        char full[4096], name[4096];
        struct stat status;
        snprintf(full, sizeof full, "%s/%s", path, entry->d_name);
        snprintf(name, sizeof name, "%s%s", prefix, entry->d_name);
        if (stat(full, &status)) {
            result = CANNOT_OPEN;
        } else if (S_ISDIR(status.st_mode)) {
            strcat(name, "\\");
            result = write_entry(archive, name, NULL, 0, 1);
            if (!result)
                result = add_folder(archive, full, name);
        } else {
            FILE *file = fopen(full, "rb");
            unsigned char *data = malloc(status.st_size + 1);
            if (!file || !data || fread(data, 1, status.st_size, file) != (size_t)status.st_size)
                result = CANNOT_OPEN;
            else
                result = write_entry(archive, name, data, status.st_size, 0);
            free(data);
            if (file)
                fclose(file);
        }
    }
    closedir(folder);
    return result;
}

/* Turns the archive's '\' separators into '/'. */
static void to_slashes(char *path)
{
    for (; *path; path++)
        *path = *path == '\\' ? '/' : *path;
}

/* Creates every folder on the way to path, whose separators are '/'. */
static void make_folders(char *path)
{
    for (char *slash = strchr(path, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = 0;
        mkdir(path, 0777);
        *slash = '/';
    }
}

/* Restores every entry of the archive under the current directory. */
static int extract(FILE *archive)
{
    unsigned char header[24 + 255];
    int size;
    while ((size = fgetc(archive)) > 0) {
        header[0] = size;
        if (size < 22 || fread(header + 1, 1, size + 1, archive) != (size_t)size + 1 || header[20] != 0
            || memcmp(header + 2, "-lh", 3) || header[6] != '-' || header[21] + 22 > size || header_sum(header) != header[1])
            return NOT_A_HEADER;
        char name[256];
        memcpy(name, header + 22, header[21]);
        name[header[21]] = 0;
        to_slashes(name);
        unsigned long length = get32(header + 7);
        unsigned char *data = malloc(length + 1);
        if (!data || fread(data, 1, length, archive) != length) {
            free(data);
            return NOT_A_HEADER;
        }
        int result = 0;
        make_folders(name);
        if (header[5] == 'd') {
            if (mkdir(name, 0777) && errno != EEXIST)
                result = CANNOT_WRITE;
        } else if (header[5] != '0' || get32(header + 11) != length) {
            result = UNKNOWN_METHOD;
        } else if (crc16(data, length) != (unsigned)(header[22 + header[21]] | header[23 + header[21]] << 8)) {
            result = BAD_CRC;
        } else {
            FILE *file = fopen(name, "wb");
            if (!file || fwrite(data, 1, length, file) != length)
                result = CANNOT_WRITE;
            if (file && fclose(file))
                result = CANNOT_WRITE;
        }
        free(data);
        if (result)
            return result;
    }
    return size < 0 && !feof(archive) ? NOT_A_HEADER : 0;
}

/* Reads the next word of the command line into word, quotes removed; returns the rest, or NULL at its end. */
static const char *next_word(const char *line, char *word, size_t size)
{
    size_t length = 0;
    int quoted = 0;
    while (*line == ' ')
        line++;
    if (!*line)
        return NULL;
    for (; *line && (quoted || *line != ' '); line++) {
        if (*line == '"')
            quoted = !quoted;
        else if (length + 1 < size)
            word[length++] = *line;
    }
    word[length] = 0;
    return line;
}

int Unlha(void *hwnd, const char *cmdLine, char *output, unsigned outputSize)
{
    (void)hwnd, (void)output, (void)outputSize;
    char command[16], archivePath[4096], word[4096];
    const char *rest = next_word(cmdLine, command, sizeof command);
    int writing = rest && !strcmp(command, "a");
    if (!rest || (!writing && strcmp(command, "e")))
        return UNKNOWN_COMMAND;
    while ((rest = next_word(rest, archivePath, sizeof archivePath)) && archivePath[0] == '/')
        ;
    FILE *archive = rest ? fopen(archivePath, writing ? "wb" : "rb") : NULL;
    if (!archive)
        return CANNOT_OPEN;
    int result = 0;
    while (writing && !result && (rest = next_word(rest, word, sizeof word))) {
        size_t length = strlen(word);
        /* A word that ends in '\' names a base folder: what lies under it is stored relative to it. */
        if (word[0] != '/' && length && word[length - 1] == '\\') {
            word[length - 1] = 0;
            to_slashes(word);
            result = add_folder(archive, word, "");
        }
    }
    if (writing)
        result = fputc(0, archive) == EOF && !result ? CANNOT_WRITE : result;
    else
        result = extract(archive);
    if (fclose(archive) && !result)
        result = CANNOT_WRITE;
    return result;
}
