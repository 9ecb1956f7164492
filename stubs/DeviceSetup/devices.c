/*
 * Stand-in for the Windows device-setup API that DalraRioUsbSetup P/Invokes: setupapi.dll,
 * cfgmgr32.dll, newdev.dll, the hub calls of kernel32.dll and the registry calls of advapi32.dll
 * (used by the RegistryKey stand-in). Built off Windows only, as one library copied under each of
 * those names. It models the USB device tree as a plain text table named by the environment
 * variable DALRARIO_DEVICES: one [instance id] block a device, with Key=value lines (Parent,
 * Name, Description, Service, Class, HardwareIds, CompatibleIds, Location, Port, Problem,
 * Interfaces; lists are comma-separated) and the device's registry values as
 * Hardware.<name>=sz:<text> or =multi:<a,b> (Driver.<name> for the driver key). Every call reads
 * the table afresh and every change is written back, so a later scan or process sees it.
 * Driver lists are built from the INF files in the INF folder of the working directory.
 * Errors go to errno, which Mono reads as the last Win32 error.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;
#define INVALID ((void *)(intptr_t)-1)
#define FAIL(code) do { errno = (int)(code); return 0; } while (0)

enum { NO_MORE_ITEMS = 259, INSUFFICIENT_BUFFER = 122, INVALID_PARAMETER = 87, FILE_NOT_FOUND = 2 };
#define NO_SUCH_DEVINST 0xE000020Bu
#define KEY_DOES_NOT_EXIST 0xE0000204u
#define LINE_NOT_FOUND 0xE0000102u
#define CR_NO_SUCH_DEVNODE 0x0Du
#define CR_BUFFER_SMALL 0x1Au
#define CR_NO_SUCH_VALUE 0x25u

/* ---------- UTF-16 text ---------- */

static char *narrow(const WCHAR *text)
{
    size_t length = 0, at = 0;
    while (text && text[length]) length++;
    char *out = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        WCHAR c = text[i];
        if (c < 0x80) out[at++] = (char)c;
        else if (c < 0x800) { out[at++] = (char)(0xC0 | c >> 6); out[at++] = (char)(0x80 | (c & 0x3F)); }
        else { out[at++] = (char)(0xE0 | c >> 12); out[at++] = (char)(0x80 | (c >> 6 & 0x3F)); out[at++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[at] = 0;
    return out;
}

/* Writes text as UTF-16 when it fits in capacity characters; returns the characters it needs,
 * its terminating null included. */
static size_t widen(const char *text, WCHAR *out, size_t capacity)
{
    size_t count = 0;
    const unsigned char *s = (const unsigned char *)text;
    WCHAR buffer[4096];
    while (*s && count < 4095) {
        unsigned c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = (c & 0x1F) << 6 | (s[0] & 0x3F); s++; }
        buffer[count++] = (WCHAR)c;
    }
    buffer[count++] = 0;
    if (out && count <= capacity) memcpy(out, buffer, count * sizeof(WCHAR));
    return count;
}

static char *trim(char *text)
{
    while (isspace((unsigned char)*text)) text++;
    char *end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1])) *--end = 0;
    return text;
}

/* Whether item is one of the comma-separated entries of list, ignoring case. */
static int listed(const char *list, const char *item)
{
    size_t length = strlen(item);
    for (const char *at = list; at && *at; at = strchr(at, ',') ? strchr(at, ',') + 1 : NULL) {
        while (*at == ' ') at++;
        if (strncasecmp(at, item, length) == 0 && (at[length] == ',' || at[length] == 0)) return 1;
    }
    return 0;
}

/* ---------- the device table ---------- */

typedef struct { char *id; char **lines; int count; } Device;
typedef struct { char *preamble; Device *devices; int count; } Table;

static Table *load(void)
{
    const char *path = getenv("DALRARIO_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file) { errno = FILE_NOT_FOUND; return NULL; }
    Table *table = calloc(1, sizeof(Table));
    table->preamble = strdup("");
    char line[8192];
    while (fgets(line, sizeof line, file)) {
        char *text = trim(line);
        if (*text == '[' && strchr(text, ']')) {
            *strchr(text, ']') = 0;
            table->devices = realloc(table->devices, (table->count + 1) * sizeof(Device));
            table->devices[table->count++] = (Device){ strdup(text + 1), NULL, 0 };
        } else if (table->count > 0 && strchr(text, '=')) {
            Device *device = &table->devices[table->count - 1];
            device->lines = realloc(device->lines, (device->count + 1) * sizeof(char *));
            device->lines[device->count++] = strdup(text);
        } else if (table->count == 0) {
            size_t length = strlen(table->preamble);
            table->preamble = realloc(table->preamble, length + strlen(text) + 2);
            sprintf(table->preamble + length, "%s\n", text);
        }
    }
    fclose(file);
    return table;
}

static void save(Table *table)
{
    FILE *file = fopen(getenv("DALRARIO_DEVICES"), "w");
    if (!file) return;
    fputs(table->preamble, file);
    for (int i = 0; i < table->count; i++) {
        fprintf(file, "[%s]\n", table->devices[i].id);
        for (int j = 0; j < table->devices[i].count; j++) fprintf(file, "%s\n", table->devices[i].lines[j]);
        fputs("\n", file);
    }
    fclose(file);
}

static void release(Table *table)
{
    if (!table) return;
    for (int i = 0; i < table->count; i++) {
        for (int j = 0; j < table->devices[i].count; j++) free(table->devices[i].lines[j]);
        free(table->devices[i].lines);
        free(table->devices[i].id);
    }
    free(table->devices);
    free(table->preamble);
    free(table);
}

static int find(Table *table, const char *id)
{
    for (int i = 0; table && id && i < table->count; i++)
        if (strcasecmp(table->devices[i].id, id) == 0) return i;
    return -1;
}

/* The value of Key=value, or NULL when the device has no such line. */
static const char *field(const Device *device, const char *key)
{
    size_t length = strlen(key);
    for (int i = 0; i < device->count; i++)
        if (strncasecmp(device->lines[i], key, length) == 0 && device->lines[i][length] == '=') return device->lines[i] + length + 1;
    return NULL;
}

static const char *text(const Device *device, const char *key)
{
    const char *value = field(device, key);
    return value ? value : "";
}

/* Sets Key=value, or removes every line whose key starts with key when value is NULL. */
static void put(Device *device, const char *key, const char *value)
{
    size_t length = strlen(key);
    for (int i = 0; i < device->count; i++) {
        if (strncasecmp(device->lines[i], key, length) != 0 || (value && device->lines[i][length] != '=')) continue;
        free(device->lines[i]);
        memmove(&device->lines[i], &device->lines[i + 1], (size_t)(--device->count - i) * sizeof(char *));
        i--;
    }
    if (!value) return;
    device->lines = realloc(device->lines, (device->count + 1) * sizeof(char *));
    device->lines[device->count] = malloc(length + strlen(value) + 2);
    sprintf(device->lines[device->count++], "%s=%s", key, value);
}

static int started(const Device *device)
{
    return atoi(text(device, "Problem")) == 0;
}

/* ---------- device properties ---------- */

static const char *PropertyKey(DWORD property, DWORD *type)
{
    *type = property == 1 || property == 2 || property == 0x23 ? 7 : property == 0x1C ? 4 : 1;
    switch (property) {
    case 0: return "Description";
    case 1: return "HardwareIds";
    case 2: return "CompatibleIds";
    case 4: return "Service";
    case 7: return "Class";
    case 12: return "Name";
    case 0x1C: return "Port";
    case 0x23: return "Location";
    default: return NULL;
    }
}

/* Writes a value as REG_SZ, REG_MULTI_SZ (comma list) or REG_DWORD; returns the bytes it needs. */
static DWORD encode(const char *value, DWORD type, uint8_t *buffer, DWORD size)
{
    if (type == 4) {
        uint32_t number = (uint32_t)strtoul(value, NULL, 0);
        if (buffer && size >= 4) memcpy(buffer, &number, 4);
        return 4;
    }
    char *copy = strdup(value);
    if (type == 7) for (char *c = copy; *c; c++) if (*c == ',') *c = '\n';
    size_t count = widen(copy, NULL, 0), total = count + (type == 7 ? 1 : 0);
    WCHAR *wide = calloc(total, sizeof(WCHAR));
    widen(copy, wide, count);
    if (type == 7) for (size_t i = 0; i < count; i++) if (wide[i] == '\n') wide[i] = 0;
    if (type == 7 && count == 1) total = 2;
    if (buffer && size >= total * sizeof(WCHAR)) memcpy(buffer, wide, total * sizeof(WCHAR));
    free(wide);
    free(copy);
    return (DWORD)(total * sizeof(WCHAR));
}

static DWORD WriteProperty(const Device *device, DWORD property, DWORD *type, uint8_t *buffer, DWORD size, DWORD *needed)
{
    const char *key = PropertyKey(property, type), *value = key ? field(device, key) : NULL;
    if (!value || !*value) return 13;
    *needed = encode(value, *type, buffer, size);
    return *needed > size ? INSUFFICIENT_BUFFER : 0;
}

/* ---------- INF files ---------- */

typedef struct { char *key; char **fields; int count; } InfLine;
typedef struct { char *name; InfLine *lines; int count; } InfSection;
typedef struct { char *path; InfSection *sections; int count; } Inf;
typedef struct { Inf *inf; Inf *current; DWORD section; DWORD line; } InfContext;

static Inf *InfOpen(const char *path)
{
    FILE *file = fopen(path, "r");
    if (!file) return NULL;
    Inf *inf = calloc(1, sizeof(Inf));
    inf->path = strdup(path);
    char line[4096];
    while (fgets(line, sizeof line, file)) {
        char *comment = strchr(line, ';'), *text;
        if (comment) *comment = 0;
        text = trim(line);
        if (!*text) continue;
        if (*text == '[' && strchr(text, ']')) {
            *strchr(text, ']') = 0;
            inf->sections = realloc(inf->sections, (inf->count + 1) * sizeof(InfSection));
            inf->sections[inf->count++] = (InfSection){ strdup(trim(text + 1)), NULL, 0 };
            continue;
        }
        if (inf->count == 0) continue;
        InfSection *section = &inf->sections[inf->count - 1];
        InfLine entry = { NULL, NULL, 0 };
        char *equals = strchr(text, '=');
        if (equals) { *equals = 0; entry.key = strdup(trim(text)); text = equals + 1; }
        for (char *part = text; part; ) {
            char *comma = strchr(part, ',');
            if (comma) *comma = 0;
            char *value = trim(part);
            size_t length = strlen(value);
            if (length >= 2 && value[0] == '"' && value[length - 1] == '"') { value[length - 1] = 0; value++; }
            entry.fields = realloc(entry.fields, (entry.count + 1) * sizeof(char *));
            entry.fields[entry.count++] = strdup(value);
            part = comma ? comma + 1 : NULL;
        }
        section->lines = realloc(section->lines, (section->count + 1) * sizeof(InfLine));
        section->lines[section->count++] = entry;
    }
    fclose(file);
    return inf;
}

static void InfClose(Inf *inf)
{
    if (!inf || inf == INVALID) return;
    for (int i = 0; i < inf->count; i++) {
        for (int j = 0; j < inf->sections[i].count; j++) {
            InfLine *line = &inf->sections[i].lines[j];
            for (int k = 0; k < line->count; k++) free(line->fields[k]);
            free(line->fields);
            free(line->key);
        }
        free(inf->sections[i].lines);
        free(inf->sections[i].name);
    }
    free(inf->sections);
    free(inf->path);
    free(inf);
}

static int InfFind(const Inf *inf, const char *name)
{
    for (int i = 0; i < inf->count; i++) if (strcasecmp(inf->sections[i].name, name) == 0) return i;
    return -1;
}

/* Field index of the first line with this key: 0 is the key itself. */
static const char *InfValue(const Inf *inf, const char *section, const char *key, int index)
{
    int at = InfFind(inf, section);
    for (int i = 0; at >= 0 && i < inf->sections[at].count; i++) {
        InfLine *line = &inf->sections[at].lines[i];
        if (line->key && strcasecmp(line->key, key) == 0) return index == 0 ? line->key : index <= line->count ? line->fields[index - 1] : NULL;
    }
    return NULL;
}

/* The decorated install section that applies here: .NTamd64, then .NT, then the plain name. */
static void ActualSection(const Inf *inf, const char *section, char *out, size_t size)
{
    static const char *decorations[] = { ".NTamd64", ".NT", "" };
    for (int i = 0; i < 3; i++) {
        snprintf(out, size, "%s%s", section, decorations[i]);
        if (InfFind(inf, out) >= 0) return;
    }
}

/* ---------- device information sets and driver lists ---------- */

typedef struct {
    int32_t size; DWORD flags, flagsEx;
    void *parent, *callback, *context, *queue, *classReserved;
    DWORD reserved; WCHAR driverPath[260];
} InstallParams;
typedef struct { DWORD size; uint8_t classGuid[16]; DWORD devinst; uintptr_t reserved; } DevInfo;
typedef struct {
    int32_t size; int32_t type; uintptr_t reserved;
    WCHAR description[256], manufacturer[256], provider[256];
    DWORD date[2]; uint64_t version;
} DriverInfo;
typedef struct {
    int32_t size; DWORD date[2]; DWORD compatOffset, compatLength; uintptr_t reserved;
    WCHAR section[256], inf[260], description[256], hardwareId[1];
} DriverDetail;
typedef struct { char inf[512], section[256], description[256], manufacturer[256], provider[256], hardwareId[512]; } Driver;
typedef struct { Driver *items; int count; } DriverList;
typedef struct { char id[512]; InstallParams params; DriverList lists[3]; } Member;
typedef struct { Member *members; int count; InstallParams params; DriverList lists[3]; } DevSet;

#define SINGLE_INF 0x10000u
#define ALLOW_EXCLUDED 0x800u

static DevSet *NewSet(void)
{
    DevSet *set = calloc(1, sizeof(DevSet));
    set->params.size = sizeof(InstallParams);
    return set;
}

static Member *Add(DevSet *set, const char *id)
{
    for (int i = 0; i < set->count; i++) if (strcasecmp(set->members[i].id, id) == 0) return &set->members[i];
    set->members = realloc(set->members, (set->count + 1) * sizeof(Member));
    Member *member = memset(&set->members[set->count++], 0, sizeof(Member));
    snprintf(member->id, sizeof member->id, "%s", id);
    member->params.size = sizeof(InstallParams);
    return member;
}

static Member *Of(DevSet *set, const DevInfo *info)
{
    return info && info->reserved < (uintptr_t)set->count ? &set->members[info->reserved] : NULL;
}

static void Fill(DevSet *set, Member *member, DevInfo *info, Table *table)
{
    memset(info->classGuid, 0, 16);
    info->devinst = (DWORD)(find(table, member->id) + 1);
    info->reserved = (uintptr_t)(member - set->members);
}

static void Clear(DriverList *list)
{
    free(list->items);
    list->items = NULL;
    list->count = 0;
}

/* Adds the INF's models: every model for a class list (device NULL), else those whose ids are
 * among the device's hardware or compatible ids. ExcludeFromSelect models need ALLOW_EXCLUDED. */
static void AddModels(DriverList *list, const char *path, const Device *device, DWORD flagsEx)
{
    Inf *inf = InfOpen(path);
    int manufacturers = inf ? InfFind(inf, "Manufacturer") : -1;
    for (int m = 0; manufacturers >= 0 && m < inf->sections[manufacturers].count; m++) {
        InfLine *maker = &inf->sections[manufacturers].lines[m];
        char models[256];
        ActualSection(inf, maker->fields[0], models, sizeof models);
        int at = InfFind(inf, models), excluded = InfFind(inf, "ControlFlags");
        for (int i = 0; at >= 0 && i < inf->sections[at].count; i++) {
            InfLine *model = &inf->sections[at].lines[i];
            int match = device == NULL, hidden = 0;
            for (int k = 1; k < model->count && !match; k++)
                match = listed(text(device, "HardwareIds"), model->fields[k]) || listed(text(device, "CompatibleIds"), model->fields[k]);
            for (int k = 0; excluded >= 0 && k < inf->sections[excluded].count; k++) {
                InfLine *flag = &inf->sections[excluded].lines[k];
                for (int f = 0; flag->key && strcasecmp(flag->key, "ExcludeFromSelect") == 0 && f < flag->count; f++)
                    hidden |= strcmp(flag->fields[f], "*") == 0 || (model->count > 1 && strcasecmp(flag->fields[f], model->fields[1]) == 0);
            }
            if (!match || model->count < 2 || (hidden && !(flagsEx & ALLOW_EXCLUDED))) continue;
            list->items = realloc(list->items, (list->count + 1) * sizeof(Driver));
            Driver *driver = memset(&list->items[list->count++], 0, sizeof(Driver));
            const char *provider = InfValue(inf, "Version", "Provider", 1);
            snprintf(driver->inf, sizeof driver->inf, "%s", path);
            snprintf(driver->section, sizeof driver->section, "%s", model->fields[0]);
            snprintf(driver->description, sizeof driver->description, "%s", model->key ? model->key : "");
            snprintf(driver->manufacturer, sizeof driver->manufacturer, "%s", maker->key ? maker->key : "");
            snprintf(driver->provider, sizeof driver->provider, "%s", provider ? provider : "");
            snprintf(driver->hardwareId, sizeof driver->hardwareId, "%s", model->fields[1]);
        }
    }
    InfClose(inf);
}

static BOOL Build(DevSet *set, Member *member, DWORD type)
{
    if (type != 1 && type != 2) FAIL(INVALID_PARAMETER);
    InstallParams *params = member ? &member->params : &set->params;
    DriverList *list = member ? &member->lists[type] : &set->lists[type];
    Table *table = load();
    const Device *device = NULL;
    if (type == 2) {
        int row = member ? find(table, member->id) : -1;
        if (row < 0) { release(table); FAIL(INVALID_PARAMETER); }
        device = &table->devices[row];
    }
    Clear(list);
    if (params->flags & SINGLE_INF) {
        char *path = narrow(params->driverPath);
        AddModels(list, path, device, params->flagsEx);
        free(path);
    } else {
        DIR *folder = opendir("INF");
        for (struct dirent *entry; folder && (entry = readdir(folder)); ) {
            size_t length = strlen(entry->d_name);
            if (length < 5 || strcasecmp(entry->d_name + length - 4, ".inf") != 0) continue;
            char path[512];
            snprintf(path, sizeof path, "INF/%s", entry->d_name);
            AddModels(list, path, device, params->flagsEx);
        }
        if (folder) closedir(folder);
    }
    release(table);
    return 1;
}

void *SetupDiCreateDeviceInfoList(void *classGuid, void *owner)
{
    (void)classGuid; (void)owner;
    return NewSet();
}

void *SetupDiGetClassDevsW(void *classGuid, const WCHAR *enumerator, void *parent, DWORD flags)
{
    (void)classGuid; (void)parent; (void)flags;
    Table *table = load();
    if (!table) return INVALID;
    char *prefix = narrow(enumerator);
    size_t length = strlen(prefix);
    DevSet *set = NewSet();
    for (int i = 0; i < table->count; i++)
        if (!length || (strncasecmp(table->devices[i].id, prefix, length) == 0 && table->devices[i].id[length] == '\\'))
            Add(set, table->devices[i].id);
    free(prefix);
    release(table);
    return set;
}

BOOL SetupDiDestroyDeviceInfoList(DevSet *set)
{
    for (int i = 0; i < set->count; i++) for (int t = 0; t < 3; t++) Clear(&set->members[i].lists[t]);
    for (int t = 0; t < 3; t++) Clear(&set->lists[t]);
    free(set->members);
    free(set);
    return 1;
}

BOOL SetupDiEnumDeviceInfo(DevSet *set, DWORD index, DevInfo *info)
{
    if (info->size != sizeof(DevInfo)) FAIL(INVALID_PARAMETER);
    if (index >= (DWORD)set->count) FAIL(NO_MORE_ITEMS);
    Table *table = load();
    Fill(set, &set->members[index], info, table);
    release(table);
    return 1;
}

BOOL SetupDiOpenDeviceInfoW(DevSet *set, const WCHAR *instance, void *owner, DWORD flags, DevInfo *info)
{
    (void)owner;
    char *id = narrow(instance);
    Table *table = load();
    int row = find(table, id);
    if (row < 0) { free(id); release(table); FAIL(NO_SUCH_DEVINST); }
    Member *member = Add(set, table->devices[row].id);
    free(id);
    /* DIOD_INHERIT_CLASSDRVS: the device takes the class driver list built on the set. */
    if (flags & 2) {
        Clear(&member->lists[1]);
        member->lists[1].count = set->lists[1].count;
        member->lists[1].items = malloc(set->lists[1].count * sizeof(Driver) + 1);
        memcpy(member->lists[1].items, set->lists[1].items, set->lists[1].count * sizeof(Driver));
    }
    Fill(set, member, info, table);
    release(table);
    return 1;
}

BOOL SetupDiGetDeviceInstanceIdW(DevSet *set, DevInfo *info, WCHAR *buffer, int length, int *required)
{
    Member *member = Of(set, info);
    if (!member) FAIL(INVALID_PARAMETER);
    *required = (int)widen(member->id, buffer, (size_t)length);
    if (*required > length) FAIL(INSUFFICIENT_BUFFER);
    return 1;
}

BOOL SetupDiGetDeviceRegistryPropertyW(DevSet *set, DevInfo *info, DWORD property, DWORD *type, uint8_t *buffer, int size, int *needed)
{
    Member *member = Of(set, info);
    Table *table = load();
    int row = member ? find(table, member->id) : -1;
    DWORD bytes = 0, error = row < 0 ? INVALID_PARAMETER : WriteProperty(&table->devices[row], property, type, buffer, (DWORD)size, &bytes);
    release(table);
    *needed = (int)bytes;
    if (error) FAIL(error);
    return 1;
}

static InstallParams *Params(DevSet *set, DevInfo *info)
{
    Member *member = Of(set, info);
    return info ? (member ? &member->params : NULL) : &set->params;
}

BOOL SetupDiGetDeviceInstallParamsW(DevSet *set, DevInfo *info, InstallParams *params)
{
    InstallParams *current = Params(set, info);
    if (!current || params->size != sizeof(InstallParams)) FAIL(INVALID_PARAMETER);
    *params = *current;
    return 1;
}

BOOL SetupDiSetDeviceInstallParamsW(DevSet *set, DevInfo *info, InstallParams *params)
{
    InstallParams *current = Params(set, info);
    if (!current || params->size != sizeof(InstallParams)) FAIL(INVALID_PARAMETER);
    current->flags = params->flags;
    current->flagsEx = params->flagsEx;
    memcpy(current->driverPath, params->driverPath, sizeof current->driverPath);
    return 1;
}

BOOL SetupDiBuildDriverInfoList(DevSet *set, DevInfo *info, DWORD type)
{
    return Build(set, Of(set, info), type);
}

BOOL SetupDiDestroyDriverInfoList(DevSet *set, DevInfo *info, DWORD type)
{
    Member *member = Of(set, info);
    if (type != 1 && type != 2) FAIL(INVALID_PARAMETER);
    Clear(member ? &member->lists[type] : &set->lists[type]);
    return 1;
}

static Driver *Selected(DevSet *set, DevInfo *info, const DriverInfo *driver)
{
    Member *member = Of(set, info);
    if (!member || (driver->type != 1 && driver->type != 2)) return NULL;
    DriverList *list = &member->lists[driver->type];
    return driver->reserved < (uintptr_t)list->count ? &list->items[driver->reserved] : NULL;
}

BOOL SetupDiEnumDriverInfoW(DevSet *set, DevInfo *info, DWORD type, DWORD index, DriverInfo *driver)
{
    Member *member = Of(set, info);
    if (!member || (type != 1 && type != 2) || driver->size != sizeof(DriverInfo)) FAIL(INVALID_PARAMETER);
    if (index >= (DWORD)member->lists[type].count) FAIL(NO_MORE_ITEMS);
    Driver *item = &member->lists[type].items[index];
    driver->type = (int32_t)type;
    driver->reserved = index;
    widen(item->description, driver->description, 256);
    widen(item->manufacturer, driver->manufacturer, 256);
    widen(item->provider, driver->provider, 256);
    return 1;
}

BOOL SetupDiGetDriverInfoDetailW(DevSet *set, DevInfo *info, DriverInfo *driver, DriverDetail *detail, DWORD size, DWORD *needed)
{
    Driver *item = Selected(set, info, driver);
    if (!item) FAIL(INVALID_PARAMETER);
    /* The hardware id is a multi-string that runs past the fixed structure. */
    DWORD bytes = (DWORD)(offsetof(DriverDetail, hardwareId) + (widen(item->hardwareId, NULL, 0) + 1) * sizeof(WCHAR));
    *needed = bytes < sizeof(DriverDetail) ? sizeof(DriverDetail) : bytes;
    if (!detail || size < *needed) FAIL(INSUFFICIENT_BUFFER);
    if (detail->size != sizeof(DriverDetail)) FAIL(INVALID_PARAMETER);
    widen(item->section, detail->section, 256);
    widen(item->inf, detail->inf, 260);
    widen(item->description, detail->description, 256);
    size_t count = widen(item->hardwareId, detail->hardwareId, 4096);
    detail->hardwareId[count] = 0;
    return 1;
}

BOOL SetupDiGetINFClassW(const WCHAR *path, uint8_t *classGuid, WCHAR *name, DWORD size, DWORD *needed)
{
    char *file = narrow(path);
    Inf *inf = InfOpen(file);
    free(file);
    const char *cls = inf ? InfValue(inf, "Version", "Class", 1) : NULL, *guid = inf ? InfValue(inf, "Version", "ClassGUID", 1) : NULL;
    unsigned a, b, c, d[8];
    *needed = 0;
    int ok = cls && guid && sscanf(guid, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &a, &b, &c, &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7]) == 11;
    if (ok) {
        uint32_t first = a; uint16_t second = (uint16_t)b, third = (uint16_t)c;
        memcpy(classGuid, &first, 4); memcpy(classGuid + 4, &second, 2); memcpy(classGuid + 6, &third, 2);
        for (int i = 0; i < 8; i++) classGuid[8 + i] = (uint8_t)d[i];
        *needed = (DWORD)widen(cls, name, size);
        ok = *needed <= size;
    }
    InfClose(inf);
    if (!ok) FAIL(*needed > size ? INSUFFICIENT_BUFFER : 13);
    return 1;
}

/* ---------- installing drivers ---------- */

BOOL DiInstallDevice(void *parent, DevSet *set, DevInfo *info, DriverInfo *driver, DWORD flags, BOOL *reboot)
{
    (void)parent;
    Member *member = Of(set, info);
    Table *table = load();
    int row = member ? find(table, member->id) : -1;
    Driver *item = driver ? Selected(set, info, driver) : NULL;
    Inf *inf = item ? InfOpen(item->inf) : NULL;
    /* Flag 4 (DIIDFLAG_INSTALLNULLDRIVER) leaves the device with no function driver. */
    if (row < 0 || (!(flags & 4) && !inf)) { release(table); FAIL(row < 0 ? NO_SUCH_DEVINST : INVALID_PARAMETER); }
    Device *device = &table->devices[row];
    const char *service = "", *cls = text(device, "Class");
    char interfaces[1024] = "", section[300];
    if (inf) {
        ActualSection(inf, item->section, section, sizeof section);
        strcat(section, ".Services");
        int at = InfFind(inf, section);
        /* The service whose AddService flags carry 0x2 (SPSVCINST_ASSOCSERVICE) is the function driver. */
        for (int i = 0; at >= 0 && i < inf->sections[at].count; i++) {
            InfLine *line = &inf->sections[at].lines[i];
            if (line->key && strcasecmp(line->key, "AddService") == 0 && line->count > 1 && (strtoul(line->fields[1], NULL, 0) & 2)) service = line->fields[0];
        }
        ActualSection(inf, item->section, section, sizeof section);
        strcat(section, ".Interfaces");
        at = InfFind(inf, section);
        for (int i = 0; at >= 0 && i < inf->sections[at].count; i++) {
            InfLine *line = &inf->sections[at].lines[i];
            if (!line->key || strcasecmp(line->key, "AddInterface") != 0) continue;
            if (*interfaces) strcat(interfaces, ",");
            strncat(interfaces, line->fields[0], sizeof interfaces - strlen(interfaces) - 2);
        }
        if (InfValue(inf, "Version", "Class", 1)) cls = InfValue(inf, "Version", "Class", 1);
    }
    put(device, "Driver.", NULL);
    if (inf) {
        const char *name = strrchr(item->inf, '/') ? strrchr(item->inf, '/') + 1 : item->inf;
        char value[600];
        snprintf(value, sizeof value, "sz:%s", name);
        put(device, "Driver.InfPath", value);
        snprintf(value, sizeof value, "sz:%s", item->section);
        put(device, "Driver.InfSection", value);
    }
    char *copy = strdup(cls);
    put(device, "Class", copy);
    put(device, "Service", service);
    put(device, "Problem", *service ? "0" : "28");
    put(device, "Interfaces", interfaces);
    free(copy);
    save(table);
    release(table);
    InfClose(inf);
    *reboot = 0;
    return 1;
}

/* ---------- INF reading ---------- */

void *SetupOpenInfFileW(const WCHAR *path, const WCHAR *cls, DWORD style, void *errorLine)
{
    (void)cls; (void)style; (void)errorLine;
    char *file = narrow(path);
    Inf *inf = InfOpen(file);
    free(file);
    if (!inf) { errno = FILE_NOT_FOUND; return INVALID; }
    return inf;
}

void SetupCloseInfFile(Inf *inf)
{
    InfClose(inf);
}

BOOL SetupDiGetActualSectionToInstallW(Inf *inf, const WCHAR *section, WCHAR *actual, DWORD size, DWORD *needed, void *extension)
{
    (void)extension;
    char *name = narrow(section), result[300];
    ActualSection(inf, name, result, sizeof result);
    free(name);
    if (InfFind(inf, result) < 0) FAIL(LINE_NOT_FOUND);
    *needed = (DWORD)widen(result, actual, size);
    if (*needed > size) FAIL(INSUFFICIENT_BUFFER);
    return 1;
}

static BOOL Match(Inf *inf, DWORD section, DWORD from, const WCHAR *key, InfContext *context)
{
    char *name = key ? narrow(key) : NULL;
    for (DWORD i = from; i < (DWORD)inf->sections[section].count; i++) {
        const char *found = inf->sections[section].lines[i].key;
        if (name && (!found || strcasecmp(found, name) != 0)) continue;
        *context = (InfContext){ inf, inf, section, i };
        free(name);
        return 1;
    }
    free(name);
    FAIL(LINE_NOT_FOUND);
}

BOOL SetupFindFirstLineW(Inf *inf, const WCHAR *section, const WCHAR *key, InfContext *context)
{
    char *name = narrow(section);
    int at = InfFind(inf, name);
    free(name);
    if (at < 0) FAIL(LINE_NOT_FOUND);
    return Match(inf, (DWORD)at, 0, key, context);
}

BOOL SetupFindNextMatchLineW(InfContext *context, const WCHAR *key, InfContext *next)
{
    return Match(context->inf, context->section, context->line + 1, key, next);
}

static const char *FieldOf(const InfContext *context, DWORD index)
{
    InfLine *line = &context->inf->sections[context->section].lines[context->line];
    return index == 0 ? line->key : index <= (DWORD)line->count ? line->fields[index - 1] : NULL;
}

BOOL SetupGetStringFieldW(InfContext *context, DWORD index, WCHAR *value, DWORD size, DWORD *needed)
{
    const char *field = FieldOf(context, index);
    if (!field) FAIL(INVALID_PARAMETER);
    *needed = (DWORD)widen(field, value, size);
    if (*needed > size) FAIL(INSUFFICIENT_BUFFER);
    return 1;
}

BOOL SetupGetIntField(InfContext *context, DWORD index, int *value)
{
    const char *field = FieldOf(context, index);
    char *end;
    if (!field || !*field) FAIL(13);
    *value = (int)strtol(field, &end, 0);
    if (*end) FAIL(13);
    return 1;
}

/* ---------- configuration manager ---------- */

static Table *Node(DWORD node, Device **device)
{
    Table *table = load();
    *device = table && node >= 1 && node <= (DWORD)table->count ? &table->devices[node - 1] : NULL;
    return table;
}

DWORD CM_Locate_DevNodeW(DWORD *node, const WCHAR *instance, DWORD flags)
{
    (void)flags;
    char *id = narrow(instance);
    Table *table = load();
    int row = find(table, id);
    free(id);
    release(table);
    if (row < 0) return CR_NO_SUCH_DEVNODE;
    *node = (DWORD)row + 1;
    return 0;
}

DWORD CM_Get_DevNode_Status(DWORD *status, DWORD *problem, DWORD node, DWORD flags)
{
    (void)flags;
    Device *device;
    Table *table = Node(node, &device);
    DWORD result = CR_NO_SUCH_DEVNODE;
    if (device) {
        /* DN_STARTED is 0x8 and DN_HAS_PROBLEM 0x400; DN_DRIVER_LOADED 0x2 marks a service. */
        *problem = (DWORD)atoi(text(device, "Problem"));
        *status = (started(device) ? 0x8u : 0x400u) | (*text(device, "Service") ? 0x2u : 0u);
        result = 0;
    }
    release(table);
    return result;
}

DWORD CM_Get_Device_IDW(DWORD node, WCHAR *buffer, int length, DWORD flags)
{
    (void)flags;
    Device *device;
    Table *table = Node(node, &device);
    DWORD result = !device ? CR_NO_SUCH_DEVNODE : widen(device->id, buffer, (size_t)length) > (size_t)length ? CR_BUFFER_SMALL : 0;
    release(table);
    return result;
}

/* Parent, first child or next sibling, through the Parent lines of the table. */
static DWORD Relative(DWORD *result, DWORD node, int relation)
{
    Device *device;
    Table *table = Node(node, &device);
    int found = -1;
    if (device && relation == 0) found = find(table, field(device, "Parent"));
    for (int i = relation == 1 ? 0 : (int)node; device && relation != 0 && i < table->count && found < 0; i++)
        if (strcasecmp(text(&table->devices[i], "Parent"), relation == 1 ? device->id : text(device, "Parent")) == 0) found = i;
    release(table);
    if (found < 0) return CR_NO_SUCH_DEVNODE;
    *result = (DWORD)found + 1;
    return 0;
}

DWORD CM_Get_Parent(DWORD *parent, DWORD node, DWORD flags) { (void)flags; return Relative(parent, node, 0); }
DWORD CM_Get_Child(DWORD *child, DWORD node, DWORD flags) { (void)flags; return Relative(child, node, 1); }
DWORD CM_Get_Sibling(DWORD *sibling, DWORD node, DWORD flags) { (void)flags; return Relative(sibling, node, 2); }

DWORD CM_Get_DevNode_Registry_PropertyW(DWORD node, DWORD property, DWORD *type, uint8_t *buffer, DWORD *length, DWORD flags)
{
    (void)flags;
    Device *device;
    Table *table = Node(node, &device);
    DWORD needed = 0, error = device ? WriteProperty(device, property - 1, type, buffer, *length, &needed) : INVALID_PARAMETER;
    release(table);
    if (!device) return CR_NO_SUCH_DEVNODE;
    *length = needed;
    return error == INSUFFICIENT_BUFFER ? CR_BUFFER_SMALL : error ? CR_NO_SUCH_VALUE : 0;
}

static void GuidText(const uint8_t *guid, char *out)
{
    uint32_t a; uint16_t b, c;
    memcpy(&a, guid, 4); memcpy(&b, guid + 4, 2); memcpy(&c, guid + 6, 2);
    sprintf(out, "{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}", a, b, c, guid[8], guid[9], guid[10], guid[11], guid[12], guid[13], guid[14], guid[15]);
}

/* Interface paths of the devices (all, or the one named) that expose the interface class, as a
 * multi-string; returns the characters it needs, its final extra null included. */
static size_t InterfacePaths(const char *guid, const char *id, WCHAR *out, size_t capacity)
{
    Table *table = load();
    size_t total = 0;
    for (int i = 0; table && i < table->count; i++) {
        Device *device = &table->devices[i];
        if ((id && *id && strcasecmp(device->id, id) != 0) || !listed(text(device, "Interfaces"), guid)) continue;
        char path[1200], lower[64];
        for (int k = 0; guid[k] && k < 63; k++) lower[k] = (char)tolower((unsigned char)guid[k]), lower[k + 1] = 0;
        snprintf(path, sizeof path, "\\\\?\\%s#%s", device->id, lower);
        for (char *c = path + 4; *c; c++) if (*c == '\\') *c = '#';
        size_t count = widen(path, NULL, 0);
        if (out && total + count < capacity) widen(path, out + total, count);
        total += count;
    }
    release(table);
    if (out && total < capacity) out[total] = 0;
    return total + 1;
}

DWORD CM_Get_Device_Interface_List_SizeW(DWORD *size, const uint8_t *cls, const WCHAR *instance, DWORD flags)
{
    (void)flags;
    char guid[64], *id = instance ? narrow(instance) : NULL;
    GuidText(cls, guid);
    *size = (DWORD)InterfacePaths(guid, id, NULL, 0);
    free(id);
    return 0;
}

DWORD CM_Get_Device_Interface_ListW(const uint8_t *cls, const WCHAR *instance, WCHAR *buffer, DWORD size, DWORD flags)
{
    (void)flags;
    char guid[64], *id = instance ? narrow(instance) : NULL;
    GuidText(cls, guid);
    DWORD needed = (DWORD)InterfacePaths(guid, id, buffer, size);
    free(id);
    return needed > size ? CR_BUFFER_SMALL : 0;
}

/* ---------- hub handles (kernel32) ---------- */

/* Mono closes a SafeFileHandle through its own handle table, which ignores a handle whose
 * leading words are zero; the hub's state follows them. */
typedef struct { uint8_t zero[32]; char hub[512]; DWORD access; } Hub;

void *CreateFileW(const WCHAR *path, DWORD access, DWORD share, void *security, DWORD creation, DWORD flags, void *template_)
{
    (void)share; (void)security; (void)creation; (void)flags; (void)template_;
    char *wanted = narrow(path);
    Table *table = load();
    Hub *hub = NULL;
    for (int i = 0; table && i < table->count && !hub; i++) {
        char interfaces[1024], *guid, *rest;
        snprintf(interfaces, sizeof interfaces, "%s", text(&table->devices[i], "Interfaces"));
        for (guid = strtok_r(interfaces, ",", &rest); guid && !hub; guid = strtok_r(NULL, ",", &rest)) {
            WCHAR paths[1300];
            InterfacePaths(trim(guid), table->devices[i].id, paths, 1300);
            char *candidate = narrow(paths);
            if (strcasecmp(candidate, wanted) == 0) {
                hub = calloc(1, sizeof(Hub));
                snprintf(hub->hub, sizeof hub->hub, "%s", table->devices[i].id);
                hub->access = access;
            }
            free(candidate);
        }
    }
    release(table);
    free(wanted);
    if (!hub) { errno = FILE_NOT_FOUND; return INVALID; }
    return hub;
}

BOOL DeviceIoControl(Hub *hub, DWORD code, uint8_t *input, int inputSize, uint8_t *output, int outputSize, int *returned, void *overlapped)
{
    (void)overlapped;
    if (inputSize < 4) FAIL(INVALID_PARAMETER);
    uint32_t port;
    memcpy(&port, input, 4);
    Table *table = load();
    Device *device = NULL;
    for (int i = 0; table && i < table->count && !device; i++)
        if (strcasecmp(text(&table->devices[i], "Parent"), hub->hub) == 0 && strtoul(text(&table->devices[i], "Port"), NULL, 0) == port) device = &table->devices[i];
    unsigned vid = 0, pid = 0;
    if (device) sscanf(device->id, "USB\\VID_%4x&PID_%4x", &vid, &pid);
    release(table);
    if (code == 0x220448) {
        /* IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX: the packed 35-byte structure with the
         * device descriptor at offset 4 and ConnectionStatus (1: connected) at 31. */
        if (outputSize < 35) FAIL(INSUFFICIENT_BUFFER);
        memset(output, 0, 35);
        memcpy(output, &port, 4);
        if (device) {
            uint16_t vendor = (uint16_t)vid, product = (uint16_t)pid, usb = 0x0200;
            output[4] = 18; output[5] = 1; memcpy(output + 6, &usb, 2); output[11] = 64;
            memcpy(output + 12, &vendor, 2); memcpy(output + 14, &product, 2); output[21] = 1;
            output[22] = 1; output[23] = 2; output[31] = 1;
        }
        *returned = 35;
        return 1;
    }
    if (code == 0x220444) {
        /* IOCTL_USB_HUB_CYCLE_PORT needs a handle opened for writing (GENERIC_WRITE). */
        if (!(hub->access & 0x40000000u)) FAIL(5);
        if (!device) FAIL(1167);
        if (outputSize < 8) FAIL(INSUFFICIENT_BUFFER);
        memset(output + 4, 0, 4);
        *returned = 8;
        return 1;
    }
    FAIL(1);
}

/* ---------- device registry keys (setupapi and advapi32) ---------- */

typedef struct { char id[512]; const char *scope; } Key;

static void *OpenKey(DevSet *set, DevInfo *info, DWORD type, int create)
{
    Member *member = Of(set, info);
    Table *table = load();
    int row = member ? find(table, member->id) : -1;
    /* A driver key (DIREG_DRV, 2) exists only while the device has a driver. */
    int exists = row >= 0 && (type == 1 || create || *text(&table->devices[row], "Service"));
    release(table);
    if (!exists) { errno = (int)(row < 0 ? NO_SUCH_DEVINST : KEY_DOES_NOT_EXIST); return INVALID; }
    Key *key = calloc(1, sizeof(Key));
    snprintf(key->id, sizeof key->id, "%s", member->id);
    key->scope = type == 1 ? "Hardware." : "Driver.";
    return key;
}

void *SetupDiCreateDevRegKeyW(DevSet *set, DevInfo *info, DWORD scope, DWORD profile, DWORD type, void *inf, const WCHAR *section)
{
    (void)scope; (void)profile; (void)inf; (void)section;
    return OpenKey(set, info, type, 1);
}

void *SetupDiOpenDevRegKey(DevSet *set, DevInfo *info, DWORD scope, DWORD profile, DWORD type, DWORD access)
{
    (void)scope; (void)profile; (void)access;
    return OpenKey(set, info, type, 0);
}

static Device *KeyDevice(Table *table, const Key *key, const WCHAR *name, char *entry, size_t size)
{
    char *value = narrow(name);
    snprintf(entry, size, "%s%s", key->scope, value);
    free(value);
    int row = find(table, key->id);
    return row < 0 ? NULL : &table->devices[row];
}

int32_t RegQueryValueExW(Key *key, const WCHAR *name, DWORD *reserved, DWORD *type, uint8_t *data, DWORD *size)
{
    (void)reserved;
    char entry[600];
    Table *table = load();
    Device *device = table ? KeyDevice(table, key, name, entry, sizeof entry) : NULL;
    const char *value = device ? field(device, entry) : NULL;
    int32_t result = FILE_NOT_FOUND;
    if (value) {
        DWORD kind = strncmp(value, "multi:", 6) == 0 ? 7 : strncmp(value, "dword:", 6) == 0 ? 4 : 1;
        DWORD capacity = data && size ? *size : 0;
        DWORD needed = encode(strchr(value, ':') ? strchr(value, ':') + 1 : value, kind, data, capacity);
        if (type) *type = kind;
        if (size) *size = needed;
        result = data && needed > capacity ? 234 : 0;
    }
    release(table);
    return result;
}

int32_t RegSetValueExW(Key *key, const WCHAR *name, DWORD reserved, DWORD type, const uint8_t *data, DWORD size)
{
    (void)reserved;
    if (type != 1 && type != 7) return INVALID_PARAMETER;
    char entry[600];
    Table *table = load();
    Device *device = table ? KeyDevice(table, key, name, entry, sizeof entry) : NULL;
    if (!device) { release(table); return FILE_NOT_FOUND; }
    /* REG_MULTI_SZ data is null-separated strings; they are stored comma-separated. */
    size_t count = size / sizeof(WCHAR);
    WCHAR *copy = calloc(count + 1, sizeof(WCHAR));
    memcpy(copy, data, count * sizeof(WCHAR));
    while (type == 7 && count > 0 && copy[count - 1] == 0) count--;
    for (size_t i = 0; type == 7 && i < count; i++) if (copy[i] == 0) copy[i] = ',';
    copy[count] = 0;
    char *value = narrow(copy), *line = malloc(strlen(value) + 8);
    sprintf(line, "%s:%s", type == 7 ? "multi" : "sz", value);
    put(device, entry, line);
    save(table);
    free(line); free(value); free(copy);
    release(table);
    return 0;
}

int32_t RegDeleteValueW(Key *key, const WCHAR *name)
{
    char entry[600];
    Table *table = load();
    Device *device = table ? KeyDevice(table, key, name, entry, sizeof entry) : NULL;
    int32_t result = device && field(device, entry) ? 0 : FILE_NOT_FOUND;
    if (result == 0) { put(device, entry, NULL); save(table); }
    release(table);
    return result;
}

int32_t RegCloseKey(Key *key)
{
    free(key);
    return 0;
}
