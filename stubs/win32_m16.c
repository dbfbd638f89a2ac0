/*
 * Stand-in for the Windows API and the M16 board with its USB keypads, for running the service
 * under Mono off Windows. Built as libuser32.so beside the service's exe; the exe's config maps
 * kernel32.dll, hid.dll and setupapi.dll to it too.
 *
 * - user32: SystemParametersInfo keeps the foreground lock timeout (value in pvParam, as Win32
 *   does) and prints each change of it.
 * - setupapi, hid, kernel32: the attached HID devices are read, on each listing, from the file
 *   named by M16_DEVICES (default m16-devices.txt in the working directory), one device a line
 *   as hex vendor and product ids, e.g. "1617 4001".
 * - The M16 answers feature report 1 with M16_FIRMWARE and M16_BOARD, and prints the keyboard
 *   settings it receives in feature report 2.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SPI_GETFOREGROUNDLOCKTIMEOUT 0x2000
#define SPI_SETFOREGROUNDLOCKTIMEOUT 0x2001
#define MAX_DEVICES 32
#define INVALID_HANDLE_VALUE ((intptr_t)-1)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID classGuid; uint32_t flags; uintptr_t reserved; } DEVICE_INTERFACE_DATA;
typedef struct { uint32_t size; uint16_t vendorId, productId, version; } HIDD_ATTRIBUTES;
typedef struct { int count; unsigned ids[MAX_DEVICES]; } DEVICE_SET;

static int foreground_lock_timeout = 200000; /* Windows' default */

int SystemParametersInfo(int action, int uiParam, void *pvParam, int winIni)
{
    if (action == SPI_GETFOREGROUNDLOCKTIMEOUT) {
        *(int *)pvParam = foreground_lock_timeout;
        return 1;
    }
    if (action == SPI_SETFOREGROUNDLOCKTIMEOUT) {
        printf("user32 stand-in: foreground lock timeout %d -> %d\n", foreground_lock_timeout, (int)(intptr_t)pvParam);
        fflush(stdout);
        foreground_lock_timeout = (int)(intptr_t)pvParam;
        return 1;
    }
    return 0;
}

/* Reads the attached devices as vendor id << 16 | product id. */
static int read_devices(unsigned *ids)
{
    const char *name = getenv("M16_DEVICES");
    FILE *file = fopen(name ? name : "m16-devices.txt", "r");
    char line[128];
    unsigned vendor, product;
    int count = 0;
    if (!file)
        return 0;
    while (count < MAX_DEVICES && fgets(line, sizeof line, file))
        if (sscanf(line, "%x %x", &vendor, &product) == 2)
            ids[count++] = vendor << 16 | product;
    fclose(file);
    return count;
}

void HidD_GetHidGuid(GUID *guid)
{
    static const GUID hid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
    *guid = hid;
}

intptr_t SetupDiGetClassDevs(const GUID *guid, void *enumerator, void *parent, int flags)
{
    DEVICE_SET *set = malloc(sizeof *set);
    set->count = read_devices(set->ids);
    return (intptr_t)set;
}

int SetupDiEnumDeviceInterfaces(DEVICE_SET *set, void *info, const GUID *guid, int index, DEVICE_INTERFACE_DATA *data)
{
    if (index < 0 || index >= set->count)
        return 0;
    data->classGuid = *guid;
    data->flags = 1;
    data->reserved = set->ids[index];
    return 1;
}

/* Writes the device path after the detail's 4-byte cbSize, as one-byte characters. */
int SetupDiGetDeviceInterfaceDetail(DEVICE_SET *set, DEVICE_INTERFACE_DATA *data, char *detail, int size, int *required, void *info)
{
    char path[64];
    int length = snprintf(path, sizeof path, "\\\\?\\hid#vid_%04x&pid_%04x", (unsigned)(data->reserved >> 16), (unsigned)(data->reserved & 0xFFFF));
    if (required)
        *required = 4 + length + 1;
    if (!detail || size < 4 + length + 1)
        return 0;
    memcpy(detail + 4, path, length + 1);
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
    free(set);
    return 1;
}

/* Opens a device path that is attached now; the handle is the device's ids. */
intptr_t CreateFile(const char *name, unsigned access, unsigned share, void *security, unsigned disposition, unsigned flags, void *template)
{
    unsigned vendor, product, ids[MAX_DEVICES];
    int count = read_devices(ids);
    if (sscanf(name, "\\\\?\\hid#vid_%x&pid_%x", &vendor, &product) != 2)
        return INVALID_HANDLE_VALUE;
    for (int i = 0; i < count; i++)
        if (ids[i] == (vendor << 16 | product))
            return ids[i];
    return INVALID_HANDLE_VALUE;
}

int CloseHandle(intptr_t handle)
{
    return handle != INVALID_HANDLE_VALUE;
}

int HidD_GetAttributes(intptr_t device, HIDD_ATTRIBUTES *attributes)
{
    attributes->vendorId = (uint16_t)(device >> 16);
    attributes->productId = (uint16_t)device;
    attributes->version = 1;
    return 1;
}

/* Report 1: firmware version and board type, each zero-terminated, after the report id. */
int HidD_GetFeature(intptr_t device, unsigned char *report, int length)
{
    const char *firmware = getenv("M16_FIRMWARE"), *board = getenv("M16_BOARD");
    firmware = firmware ? firmware : "";
    board = board ? board : "";
    if (report[0] != 1 || (int)(strlen(firmware) + strlen(board) + 3) > length)
        return 0;
    memset(report + 1, 0, length - 1);
    strcpy((char *)report + 1, firmware);
    strcpy((char *)report + 2 + strlen(firmware), board);
    return 1;
}

/* Report 2: keyboard speed in byte 1, input language id in bytes 2 and 3. */
int HidD_SetFeature(intptr_t device, unsigned char *report, int length)
{
    if (report[0] != 2 || length < 4)
        return 0;
    printf("M16 stand-in: keyboard settings from %04x:%04x: speed %d, language 0x%04X\n",
           (unsigned)(device >> 16), (unsigned)(device & 0xFFFF), report[1], report[2] | report[3] << 8);
    fflush(stdout);
    return 1;
}
