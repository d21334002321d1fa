/*
 * Stand-in for Windows Credential Manager (advapi32: CredWrite, CredRead, CredDelete, CredFree)
 * on machines without Windows. Built as libadvapi32.so beside the program, so that the
 * DllImport("advapi32") declarations of WindowsCredentialStore load it. Generic credentials
 * (target name, user name, blob) are kept in the file ~/.advapi32-credentials, one record each
 * target; strings are UTF-16 as in CREDENTIALW.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar16;

/* The CREDENTIALW layout that WindowsCredentialStore.NativeCredential marshals. */
typedef struct {
    uint32_t Flags;
    uint32_t Type;
    wchar16 *TargetName;
    wchar16 *Comment;
    uint32_t LastWrittenLow;
    uint32_t LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias;
    wchar16 *UserName;
} Credential;

typedef struct {
    uint32_t type, target_length, user_length, blob_size;
    wchar16 *target, *user;
    uint8_t *blob;
} Record;

static size_t length16(const wchar16 *text)
{
    size_t length = 0;
    while (text && text[length]) length++;
    return length;
}

static void store_path(char *path, size_t size)
{
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.advapi32-credentials", home ? home : ".");
}

static void free_records(Record *records, size_t count)
{
    for (size_t i = 0; i < count; i++) {
        free(records[i].target);
        free(records[i].user);
        free(records[i].blob);
    }
    free(records);
}

static int read_part(FILE *file, void **part, size_t size)
{
    *part = malloc(size ? size : 1);
    return *part && fread(*part, 1, size, file) == size;
}

/* Reads every stored record; a missing file is an empty store. */
static Record *load(size_t *count)
{
    char path[4096];
    store_path(path, sizeof path);
    *count = 0;
    Record *records = NULL;
    FILE *file = fopen(path, "rb");
    if (!file) return NULL;
    Record record = { 0 };
    while (fread(&record, sizeof(uint32_t), 4, file) == 4) {
        int ok = read_part(file, (void **)&record.target, record.target_length * sizeof(wchar16))
            && read_part(file, (void **)&record.user, record.user_length * sizeof(wchar16))
            && read_part(file, (void **)&record.blob, record.blob_size);
        Record *grown = ok ? realloc(records, (*count + 1) * sizeof(Record)) : NULL;
        if (!grown) { free(record.target); free(record.user); free(record.blob); break; }
        records = grown;
        records[(*count)++] = record;
        memset(&record, 0, sizeof record);
    }
    fclose(file);
    return records;
}

static int save(const Record *records, size_t count)
{
    char path[4096], temporary[4200];
    store_path(path, sizeof path);
    snprintf(temporary, sizeof temporary, "%s.tmp", path);
    FILE *file = fopen(temporary, "wb");
    if (!file) return 0;
    chmod(temporary, 0600);
    int ok = 1;
    for (size_t i = 0; i < count && ok; i++) {
        uint32_t header[4] = { records[i].type, records[i].target_length, records[i].user_length, records[i].blob_size };
        ok = fwrite(header, sizeof(uint32_t), 4, file) == 4
            && fwrite(records[i].target, sizeof(wchar16), records[i].target_length, file) == records[i].target_length
            && fwrite(records[i].user, sizeof(wchar16), records[i].user_length, file) == records[i].user_length
            && fwrite(records[i].blob, 1, records[i].blob_size, file) == records[i].blob_size;
    }
    ok = fclose(file) == 0 && ok;
    return ok && rename(temporary, path) == 0;
}

static long find(const Record *records, size_t count, const wchar16 *target, size_t target_length, uint32_t type)
{
    for (size_t i = 0; i < count; i++)
        if (records[i].type == type && records[i].target_length == target_length
            && memcmp(records[i].target, target, target_length * sizeof(wchar16)) == 0) return (long)i;
    return -1;
}

int CredWrite(const Credential *credential, uint32_t flags)
{
    (void)flags;
    if (!credential || !credential->TargetName) return 0;
    size_t count;
    Record *records = load(&count);
    Record record = {
        credential->Type, (uint32_t)length16(credential->TargetName), (uint32_t)length16(credential->UserName),
        credential->CredentialBlobSize, credential->TargetName, credential->UserName, credential->CredentialBlob
    };
    long index = find(records, count, record.target, record.target_length, record.type);
    Record *all = malloc((count + 1) * sizeof(Record));
    if (!all) { free_records(records, count); return 0; }
    size_t total = 0;
    for (size_t i = 0; i < count; i++) if ((long)i != index) all[total++] = records[i];
    all[total++] = record;
    int ok = save(all, total);
    free(all);
    free_records(records, count);
    return ok;
}

/* Returns one block holding the CREDENTIALW and its strings and blob, freed by CredFree. */
int CredRead(const wchar16 *target, uint32_t type, uint32_t flags, Credential **result)
{
    (void)flags;
    if (!target || !result) return 0;
    size_t count;
    Record *records = load(&count);
    long index = find(records, count, target, length16(target), type);
    if (index < 0) { free_records(records, count); return 0; }
    Record *found = &records[index];
    size_t target_bytes = (found->target_length + 1) * sizeof(wchar16);
    size_t user_bytes = (found->user_length + 1) * sizeof(wchar16);
    uint8_t *block = calloc(1, sizeof(Credential) + target_bytes + user_bytes + found->blob_size);
    if (!block) { free_records(records, count); return 0; }
    Credential *credential = (Credential *)block;
    credential->Type = found->type;
    credential->Persist = 2;
    credential->TargetName = (wchar16 *)(block + sizeof(Credential));
    credential->UserName = (wchar16 *)(block + sizeof(Credential) + target_bytes);
    credential->CredentialBlob = block + sizeof(Credential) + target_bytes + user_bytes;
    credential->CredentialBlobSize = found->blob_size;
    memcpy(credential->TargetName, found->target, found->target_length * sizeof(wchar16));
    memcpy(credential->UserName, found->user, found->user_length * sizeof(wchar16));
    memcpy(credential->CredentialBlob, found->blob, found->blob_size);
    free_records(records, count);
    *result = credential;
    return 1;
}

/* The caller declares no character set here, so the target name comes as UTF-8. */
int CredDelete(const char *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    if (!target) return 0;
    size_t length = 0, size = strlen(target);
    wchar16 *wide = malloc((size + 1) * sizeof(wchar16));
    if (!wide) return 0;
    for (size_t i = 0; i < size;) {
        uint32_t point = (uint8_t)target[i];
        int extra = point >= 0xF0 ? 3 : point >= 0xE0 ? 2 : point >= 0xC0 ? 1 : 0;
        if (extra) point &= 0x3F >> extra;
        for (i++; extra-- > 0 && i < size; i++) point = (point << 6) | ((uint8_t)target[i] & 0x3F);
        if (point >= 0x10000) {
            point -= 0x10000;
            wide[length++] = (wchar16)(0xD800 | (point >> 10));
            wide[length++] = (wchar16)(0xDC00 | (point & 0x3FF));
        } else wide[length++] = (wchar16)point;
    }
    size_t count;
    Record *records = load(&count);
    long index = find(records, count, wide, length, type);
    free(wide);
    int ok = 0;
    if (index >= 0) {
        Record removed = records[index];
        records[index] = records[count - 1];
        records[count - 1] = removed;
        ok = save(records, count - 1);
    }
    free_records(records, count);
    return ok;
}

void CredFree(void *buffer)
{
    free(buffer);
}
