/*
 * Stand-in for the native scan readers TZF_API_x64.dll and TZF_API-ext_x64.dll, which can't be
 * had here. It holds exactly the functions that TZFImporter calls and reads a plain-text
 * stand-in scan file, one "key value" field a line (the README describes the keys). Every
 * answer is read from that file; a missing field gives a nonzero status, false, 0 or no image.
 * One source is built under both library names by stubs.targets.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { void *handle; } TZF_HANDLER;
typedef struct { char *text; } Scan;
typedef void (*IntensityCallback)(float *intensity, int64_t pointCount, int64_t scanLineIndex, void *userOption);
typedef void (*ImageCallback)(uint8_t *bytes, int64_t width, int64_t height, int64_t pixelWidth, void *userOption);

/* The value of a field, up to the end of its line, or NULL when the scan lacks it. */
static const char *field(TZF_HANDLER h, const char *key, size_t *length)
{
    Scan *scan = h.handle;
    size_t keyLength = strlen(key);
    for (const char *line = scan ? scan->text : NULL; line && *line; line = strchr(line, '\n'), line = line ? line + 1 : NULL)
    {
        if (strncmp(line, key, keyLength) == 0 && line[keyLength] == ' ')
        {
            const char *value = line + keyLength + 1;
            *length = strcspn(value, "\r\n");
            return value;
        }
    }
    return NULL;
}

static int64_t number(TZF_HANDLER h, const char *key, int64_t missing)
{
    size_t length;
    const char *value = field(h, key, &length);
    return value ? strtoll(value, NULL, 10) : missing;
}

static int64_t real(TZF_HANDLER h, const char *key, double *out)
{
    size_t length;
    const char *value = field(h, key, &length);
    if (!value)
        return 1;
    *out = strtod(value, NULL);
    return 0;
}

/* Reads count numbers of a field, after skipping skip of them; nonzero when they aren't all there. */
static int64_t numbers(TZF_HANDLER h, const char *key, int64_t skip, int64_t count, double *out)
{
    size_t length;
    const char *value = field(h, key, &length);
    if (!value)
        return 1;
    const char *end = value + length;
    for (int64_t i = 0; i < skip + count; i++)
    {
        char *next;
        double parsed = strtod(value, &next);
        if (next == value || next > end)
            return 1;
        if (i >= skip)
            out[i - skip] = parsed;
        value = next;
    }
    return 0;
}

/* Copies a text field into a buffer of size bytes, ended by a zero. */
static int64_t text(TZF_HANDLER h, const char *key, char *out, size_t size)
{
    size_t length;
    const char *value = field(h, key, &length);
    if (!value)
        return 1;
    if (length >= size)
        length = size - 1;
    memcpy(out, value, length);
    out[length] = 0;
    return 0;
}

static int64_t image(TZF_HANDLER h, const char *key, ImageCallback cb, void *userOption)
{
    double size[3];
    if (numbers(h, key, 0, 3, size) != 0)
        return 1;
    int64_t count = (int64_t)size[0] * (int64_t)size[1] * (int64_t)size[2];
    double *values = malloc(sizeof(double) * (count > 0 ? count : 1));
    uint8_t *bytes = malloc(count > 0 ? count : 1);
    int64_t status = numbers(h, key, 3, count, values);
    for (int64_t i = 0; status == 0 && i < count; i++)
        bytes[i] = (uint8_t)values[i];
    if (status == 0)
        cb(bytes, (int64_t)size[0], (int64_t)size[1], (int64_t)size[2], userOption);
    free(values);
    free(bytes);
    return status;
}

TZF_HANDLER TZF_Sudo_OpenW(const uint16_t *filename)
{
    /* UTF-16 to UTF-8, joining surrogate pairs. */
    size_t units = 0;
    while (filename[units])
        units++;
    char *path = malloc(units * 3 + 1), *p = path;
    for (size_t i = 0; i < units; i++)
    {
        uint32_t c = filename[i];
        if (c >= 0xD800 && c < 0xDC00 && filename[i + 1] >= 0xDC00 && filename[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (filename[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
            *p++ = (char)(0xC0 | c >> 6), *p++ = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000)
            *p++ = (char)(0xE0 | c >> 12), *p++ = (char)(0x80 | (c >> 6 & 0x3F)), *p++ = (char)(0x80 | (c & 0x3F));
        else
            *p++ = (char)(0xF0 | c >> 18), *p++ = (char)(0x80 | (c >> 12 & 0x3F)), *p++ = (char)(0x80 | (c >> 6 & 0x3F)), *p++ = (char)(0x80 | (c & 0x3F));
    }
    *p = 0;
    TZF_HANDLER h = { NULL };
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file)
        return h;
    Scan *scan = malloc(sizeof(Scan));
    size_t length = 0, capacity = 4096;
    scan->text = malloc(capacity);
    for (size_t read; (read = fread(scan->text + length, 1, capacity - length - 1, file)) > 0;)
    {
        length += read;
        if (capacity - length - 1 == 0)
            scan->text = realloc(scan->text, capacity *= 2);
    }
    fclose(file);
    scan->text[length] = 0;
    h.handle = scan;
    return h;
}

void TZF_CloseFile(TZF_HANDLER h)
{
    Scan *scan = h.handle;
    if (scan)
        free(scan->text);
    free(scan);
}

int64_t TZF_GetScanRowCount(TZF_HANDLER h) { return number(h, "rows", 0); }
int64_t TZF_GetScanColumnCount(TZF_HANDLER h) { return number(h, "columns", 0); }
int64_t TZF_GetValidPointCount(TZF_HANDLER h) { return number(h, "points", 0); }
int64_t TZF_GetPatchRowCount(TZF_HANDLER h) { return number(h, "patch_rows", 0); }
int64_t TZF_GetPatchColumnCount(TZF_HANDLER h) { return number(h, "patch_columns", 0); }
int TZF_ScanContainsColorInformation(TZF_HANDLER h) { return number(h, "color", 0) != 0; }
int TZF_IsColorAvailableForMapping(TZF_HANDLER h) { return number(h, "color_mapping", 0) != 0; }
int TZF_Has3DLock(TZF_HANDLER h) { return number(h, "locked", 0) != 0; }
int TZF_NeedsSpeckleFiltering(TZF_HANDLER h) { return number(h, "speckle", 0) != 0; }
int TZF_HasBeenReprojected(TZF_HANDLER h) { return number(h, "reprojected", 0) != 0; }
int TZF_IsFullScan(TZF_HANDLER h) { return number(h, "full_scan", 0) != 0; }
int64_t TZF_GetTiltCompensationStatus(TZF_HANDLER h) { return number(h, "tilt", -1); }
int64_t TZF_SpatialSamplingDistanceInMM(TZF_HANDLER h) { return number(h, "sampling_mm", 0); }
int64_t TZF_GetGridResolutionHA(TZF_HANDLER h, double *resHA) { return real(h, "resolution_ha", resHA); }
int64_t TZF_GetGridResolutionVA(TZF_HANDLER h, double *resVA) { return real(h, "resolution_va", resVA); }
int64_t TZF_GetCompletionLevel(TZF_HANDLER h, double *completionLevel) { return real(h, "completion", completionLevel); }
int64_t TZF_GetUUID(TZF_HANDLER h, char *uuid) { return text(h, "uuid", uuid, 64); }
int64_t TZF_GetParentUUID(TZF_HANDLER h, char *uuid) { return text(h, "parent_uuid", uuid, 64); }
int64_t TZF_GetInstrumentName(TZF_HANDLER h, char *out) { return text(h, "instrument", out, 512); }
int64_t TZF_GetScanningMode(TZF_HANDLER h, char *out) { return text(h, "scanning_mode", out, 512); }
int64_t TZF_GetColorizationMode(TZF_HANDLER h, char *out) { return text(h, "colorization_mode", out, 512); }
int64_t TZF_GetRegistrationInformation(TZF_HANDLER h, double *registration) { return numbers(h, "registration", 0, 12, registration); }
int64_t TZF_GetPreview_Intensity(TZF_HANDLER h, ImageCallback cb, void *userOption) { return image(h, "preview_intensity", cb, userOption); }
int64_t TZF_GetPreview_Color(TZF_HANDLER h, ImageCallback cb, void *userOption) { return image(h, "preview_color", cb, userOption); }
int64_t TZF_GetThumbnail(TZF_HANDLER h, ImageCallback cb, void *userOption) { return image(h, "thumbnail", cb, userOption); }

int64_t TZF_GetIntensity(TZF_HANDLER h, int64_t scanLineIndex, IntensityCallback cb, void *userOption)
{
    int64_t rows = number(h, "rows", 0);
    if (scanLineIndex < 0 || scanLineIndex >= number(h, "columns", 0))
        return 1;
    double *values = malloc(sizeof(double) * (rows > 0 ? rows : 1));
    float *line = malloc(sizeof(float) * (rows > 0 ? rows : 1));
    int64_t status = numbers(h, "intensity", scanLineIndex * rows, rows, values);
    for (int64_t i = 0; status == 0 && i < rows; i++)
        line[i] = (float)values[i];
    if (status == 0)
        cb(line, rows, scanLineIndex, userOption);
    free(values);
    free(line);
    return status;
}

/* The queries by file name open the scan, ask the same question and close it. */
#define BY_FILE_NAME(type, name, call) \
    type name(const uint16_t *path) { TZF_HANDLER h = TZF_Sudo_OpenW(path); type result = call; TZF_CloseFile(h); return result; }
#define TEXT_BY_FILE_NAME(name, call) \
    int64_t name(const uint16_t *path, char *out) { TZF_HANDLER h = TZF_Sudo_OpenW(path); int64_t status = call(h, out); TZF_CloseFile(h); return status; }

BY_FILE_NAME(int64_t, TZF_GetTiltCompensationStatusFromFileName, TZF_GetTiltCompensationStatus(h))
BY_FILE_NAME(int64_t, TZF_GetPatchColumnCountFromFileName, TZF_GetPatchColumnCount(h))
BY_FILE_NAME(int64_t, TZF_GetPatchRowCountFromFileName, TZF_GetPatchRowCount(h))
BY_FILE_NAME(int64_t, TZF_Has3DLockFromFileName, TZF_Has3DLock(h))
BY_FILE_NAME(int, TZF_NeedsSpeckleFilteringFromFileName, TZF_NeedsSpeckleFiltering(h))
BY_FILE_NAME(int, TZF_HasBeenReprojectedFromFileName, TZF_HasBeenReprojected(h))
BY_FILE_NAME(int, TZF_IsColorAvailableForMappingFromFileName, TZF_IsColorAvailableForMapping(h))
BY_FILE_NAME(int, TZF_ScanContainsColorInformationFromFileName, TZF_ScanContainsColorInformation(h))
TEXT_BY_FILE_NAME(TZF_GetScanningModeFromFileName, TZF_GetScanningMode)
TEXT_BY_FILE_NAME(TZF_GetColorizationModeFromFileName, TZF_GetColorizationMode)
TEXT_BY_FILE_NAME(TZF_GetInstrumentNameFromFileName, TZF_GetInstrumentName)

/* Fills a buffer of 255 UTF-16 units with the datetime text, one unit a byte. */
int64_t TZF_ScanDateTime(const uint16_t *path, uint16_t *isoDateTime)
{
    char value[255];
    TZF_HANDLER h = TZF_Sudo_OpenW(path);
    int64_t status = text(h, "datetime", value, sizeof value);
    TZF_CloseFile(h);
    for (size_t i = 0; status == 0 && (i == 0 || value[i - 1]); i++)
        isoDateTime[i] = (unsigned char)value[i];
    return status;
}
