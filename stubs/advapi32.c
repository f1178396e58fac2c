/* Stand-in for the registry calls of Windows' advapi32: the registry belongs to the host, so
 * this is an in-memory store of values, each found by its key handle, subkey path and value
 * name (compared without regard to case) and holding its type and bytes. Strings arrive as
 * UTF-8. Built as the library that DllImport finds for "Advapi32.dll" (see Makefile). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef void *HKEY;

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234

struct value {
    HKEY key;
    char *subKey, *name;
    DWORD type, size;
    void *data;
    struct value *next;
};

static struct value *values;

/* A null or empty name is the key's default value, as a null or empty subkey is the key itself. */
static const char *or_empty(const char *s)
{
    return s != NULL ? s : "";
}

static struct value *find(HKEY key, const char *subKey, const char *name)
{
    for (struct value *v = values; v != NULL; v = v->next) {
        if (v->key == key && strcasecmp(v->subKey, or_empty(subKey)) == 0 && strcasecmp(v->name, or_empty(name)) == 0)
            return v;
    }
    return NULL;
}

LONG RegSetKeyValue(HKEY hKey, const char *lpSubKey, const char *lpValueName, DWORD dwType,
                    const void *lpData, DWORD cbData)
{
    struct value *v = find(hKey, lpSubKey, lpValueName);
    if (v == NULL) {
        v = calloc(1, sizeof *v);
        v->key = hKey;
        v->subKey = strdup(or_empty(lpSubKey));
        v->name = strdup(or_empty(lpValueName));
        v->next = values;
        values = v;
    }
    free(v->data);
    v->data = malloc(cbData);
    memcpy(v->data, lpData, cbData);
    v->type = dwType;
    v->size = cbData;
    return ERROR_SUCCESS;
}

LONG RegGetValue(HKEY hKey, const char *lpSubKey, const char *lpValue, DWORD dwFlags, DWORD *pdwType,
                 void *pvData, DWORD *pcbData)
{
    struct value *v = find(hKey, lpSubKey, lpValue);
    if (v == NULL)
        return ERROR_FILE_NOT_FOUND;
    DWORD available = *pcbData;
    *pcbData = v->size;
    if (pvData == NULL)
        return ERROR_SUCCESS;
    if (available < v->size)
        return ERROR_MORE_DATA;
    memcpy(pvData, v->data, v->size);
    *pdwType = v->type;
    return ERROR_SUCCESS;
}
