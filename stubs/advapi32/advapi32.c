/* Stand-in for the Windows Credential Manager part of advapi32.dll (CredWrite, CredRead,
   CredDelete, CredFree), for running CredentialStore off Windows. Each credential is kept as a
   file in the folder that CYVITRO_CREDENTIAL_DIR names (else the current folder), so that it
   outlives the process. Built as libadvapi32.dll.so, a name that a DllImport of "advapi32.dll" probes off Windows. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_FOUND 1168

typedef struct {
    uint32_t low;
    uint32_t high;
} FILETIME;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIALW;

static size_t wide_length(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    return length;
}

static void credential_path(const uint16_t *target, uint32_t type, char *path, size_t size)
{
    const char *dir = getenv("CYVITRO_CREDENTIAL_DIR");
    char name[256];
    size_t i;
    for (i = 0; target[i] && i < sizeof(name) - 1; i++) {
        uint16_t c = target[i];
        name[i] = (c < 128 && (c == '.' || c == '-' || (c >= '0' && c <= '9') || ((c | 32) >= 'a' && (c | 32) <= 'z'))) ? (char)c : '_';
    }
    name[i] = 0;
    snprintf(path, size, "%s/%s.%u.cred", dir ? dir : ".", name, type);
}

int CredWrite(const CREDENTIALW *credential, uint32_t flags)
{
    char path[4096];
    (void)flags;
    credential_path(credential->TargetName, credential->Type, path, sizeof(path));
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    size_t written = fwrite(credential->CredentialBlob, 1, credential->CredentialBlobSize, file);
    if (fclose(file) != 0 || written != credential->CredentialBlobSize) return 0;
    return 1;
}

int CredRead(const uint16_t *target, uint32_t type, int32_t flags, CREDENTIALW **credential)
{
    char path[4096];
    (void)flags;
    credential_path(target, type, path, sizeof(path));
    FILE *file = fopen(path, "rb");
    if (!file) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    fseek(file, 0, SEEK_END);
    long blob_size = ftell(file);
    fseek(file, 0, SEEK_SET);
    size_t target_bytes = (wide_length(target) + 1) * sizeof(uint16_t);
    CREDENTIALW *result = calloc(1, sizeof(CREDENTIALW) + target_bytes + (size_t)blob_size);
    if (!result || fread((uint8_t *)(result + 1) + target_bytes, 1, (size_t)blob_size, file) != (size_t)blob_size) {
        free(result);
        fclose(file);
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    fclose(file);
    result->Type = type;
    result->TargetName = (uint16_t *)(result + 1);
    memcpy(result->TargetName, target, target_bytes);
    result->CredentialBlobSize = (uint32_t)blob_size;
    result->CredentialBlob = (uint8_t *)(result + 1) + target_bytes;
    *credential = result;
    return 1;
}

int CredDelete(const uint16_t *target, uint32_t type, int32_t flags)
{
    char path[4096];
    (void)flags;
    credential_path(target, type, path, sizeof(path));
    if (remove(path) != 0) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
