/* Stand-in for the Windows data protection API (crypt32.dll CryptProtectData and
 * CryptUnprotectData, kernel32.dll LocalFree) so DraneRa's WindowsSecret runs under Mono.
 * It does not encrypt: protect wraps the data with a marker, its scope (this user's id, or the
 * machine for flag 4) and the entropy; unprotect refuses data not wrapped so, wrapped for another
 * user, or wrapped with other entropy. DraneRa.dll.config maps both DLL names to this library. */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>

typedef struct { uint32_t size; unsigned char *data; } blob;

static const char marker[8] = "STSDPAPI";
#define MACHINE 0xFFFFFFFFu
#define HEADER (sizeof marker + 8)

int CryptProtectData(blob *in, const void *description, blob *entropy, void *reserved, void *prompt, uint32_t flags, blob *out)
{
    uint32_t owner = (flags & 4) ? MACHINE : (uint32_t)getuid(), length = entropy ? entropy->size : 0;
    unsigned char *p = malloc(HEADER + length + in->size);
    if (!p) return 0;
    memcpy(p, marker, sizeof marker);
    memcpy(p + 8, &owner, 4);
    memcpy(p + 12, &length, 4);
    if (length) memcpy(p + HEADER, entropy->data, length);
    memcpy(p + HEADER + length, in->data, in->size);
    out->size = HEADER + length + in->size;
    out->data = p;
    return 1;
}

int CryptUnprotectData(blob *in, void *description, blob *entropy, void *reserved, void *prompt, uint32_t flags, blob *out)
{
    uint32_t owner, length, wanted = entropy ? entropy->size : 0;
    if (in->size < HEADER || memcmp(in->data, marker, sizeof marker)) return 0;
    memcpy(&owner, in->data + 8, 4);
    memcpy(&length, in->data + 12, 4);
    if ((owner != MACHINE && owner != (uint32_t)getuid()) || length != wanted || in->size - HEADER < length
        || (length && memcmp(in->data + HEADER, entropy->data, length))) return 0;
    out->size = in->size - HEADER - length;
    out->data = malloc(out->size ? out->size : 1);
    if (!out->data) return 0;
    memcpy(out->data, in->data + HEADER + length, out->size);
    return 1;
}

void *LocalFree(void *pointer)
{
    free(pointer);
    return NULL;
}
