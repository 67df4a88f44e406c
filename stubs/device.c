/*
 * Stand-in for the Windows USB stack and for Sync-Up devices, so that the program runs and is
 * tested without hardware. The Makefile builds this one file into libwinusb.so, libsetupapi.so
 * and libkernel32.so, which Mono loads for winusb.dll, setupapi.dll and kernel32 when
 * LD_LIBRARY_PATH points at stubs/.
 *
 * It implements only the Win32 functions the project calls, synchronously: the SetupDi calls
 * that list device interfaces, CreateFileW, SetFileCompletionNotificationModes, and the WinUsb_*
 * calls of WinUsbDevice. The devices (serial numbers from SYNCUP_DEVICES, comma-separated; two
 * by default) have a CDC-style primary interface (class 2/2/1) and a data interface (10/0/0)
 * with bulk IN 0x81 and bulk OUT 0x02, and answer the messages of DESIGN.md from their own
 * state: versions, part numbers, MAC address, boot loader mode and a 64 KiB flash of 128-byte
 * pages. After a reset a device reports the version block at the start of its flash, and its
 * first iWRAP answer is empty.
 *
 * Each library holds its own copy of this file's globals, so all device state is reached through
 * the handles that CreateFileW and WinUsb_Initialize return.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define MAX_DEVICES 16
#define FLASH_SIZE 0x10000
#define PAGE_SIZE 128
#define IN_SIZE 4096
#define BULK_IN 0x81
#define BULK_OUT 0x02

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_GEN_FAILURE 31
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SEM_TIMEOUT 121
#define ERROR_NO_MORE_ITEMS 259

typedef int BOOL;

typedef struct
{
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

/* The device interface GUID of WinUsbDeviceManagement.GUID_DEVINTERFACE_WINUSB. */
static const GUID interface_guid = {0x83dfb297, 0x6ef7, 0x4a6c, {0x90, 0x56, 0xe7, 0x83, 0x07, 0xf0, 0xd8, 0x2c}};
static const char interface_guid_text[] = "{83dfb297-6ef7-4a6c-9056-e78307f0d82c}";

struct device;

typedef struct
{
    struct device *device;
    int number;     /* 0: primary (communications) interface, 1: data interface */
} interface_t;

typedef struct device
{
    /* Mono closes a CreateFile handle as one of its own: it reads a type and a reference count
     * from the handle's first words and leaves the handle alone while both are zero. */
    uint32_t mono_reserved[4];
    char serial[64];
    char path[160];
    int busy;           /* between WinUsb_Initialize and WinUsb_Free */
    int boot_loader;
    int iwrap_empty;
    uint8_t version[12];    /* version block of the running application */
    uint8_t mac[6];
    uint8_t flash[FLASH_SIZE];
    uint8_t in[IN_SIZE];    /* bytes waiting on the bulk IN pipe */
    int in_length;
    interface_t interfaces[2];
    pthread_mutex_t lock;
    pthread_cond_t arrived;
} device_t;

typedef struct
{
    int count;
} device_set_t;

static device_t devices[MAX_DEVICES];
static int device_count = -1;
static pthread_once_t devices_once = PTHREAD_ONCE_INIT;
static int corrupt_next_reply;
static int fail_next_read;

static void add_device(const char *serial, size_t length)
{
    if (length == 0 || length >= sizeof devices[0].serial || device_count == MAX_DEVICES)
    {
        return;
    }
    device_t *d = &devices[device_count];
    memcpy(d->serial, serial, length);
    snprintf(d->path, sizeof d->path, "\\\\?\\usb#vid_22f3&pid_0001#%.*s#%s", (int)length, serial,
             interface_guid_text);
    memset(d->flash, 0xFF, FLASH_SIZE);
    /* The factory image: v1.0.100 "release". */
    static const uint8_t factory[12] = {1, 0, 100, 0, 'r', 'e', 'l', 'e', 'a', 's', 'e', 0};
    memcpy(d->flash, factory, sizeof factory);
    memcpy(d->version, factory, sizeof factory);
    uint32_t hash = 2166136261u;
    for (size_t i = 0; i < length; i++)
    {
        hash = (hash ^ (uint8_t)serial[i]) * 16777619u;
    }
    uint8_t mac[6] = {0x00, 0x07, 0x80, (uint8_t)(hash >> 16), (uint8_t)(hash >> 8), (uint8_t)hash};
    memcpy(d->mac, mac, sizeof mac);
    for (int i = 0; i < 2; i++)
    {
        d->interfaces[i].device = d;
        d->interfaces[i].number = i;
    }
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->arrived, NULL);
    device_count++;
}

static void init_devices(void)
{
    const char *list = getenv("SYNCUP_DEVICES");
    if (list == NULL)
    {
        list = "SU100001,SU100002";
    }
    device_count = 0;
    while (*list != '\0')
    {
        size_t length = strcspn(list, ",");
        add_device(list, length);
        list += length;
        if (*list == ',')
        {
            list++;
        }
    }
}

static int get_device_count(void)
{
    pthread_once(&devices_once, init_devices);
    return device_count;
}

/* CRC-8 with polynomial 0x8C (bit-reversed), as the devices compute it. */
static uint8_t crc8(const uint8_t *data, size_t length)
{
    uint8_t crc = 0;
    for (size_t i = 0; i < length; i++)
    {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
        {
            crc = (crc & 1) ? (uint8_t)((crc >> 1) ^ 0x8C) : (uint8_t)(crc >> 1);
        }
    }
    return crc;
}

static void reply(device_t *d, uint8_t id, int done, const void *payload, size_t length)
{
    if (d->in_length + (int)length + 5 > IN_SIZE)
    {
        return;
    }
    uint8_t *out = d->in + d->in_length;
    out[0] = 0x02;
    out[1] = id;
    out[2] = (uint8_t)length;
    memcpy(out + 3, payload, length);
    out[3 + length] = crc8(payload, length);
    if (corrupt_next_reply)
    {
        out[3 + length] ^= 0xFF;
        corrupt_next_reply = 0;
    }
    out[4 + length] = done ? 0x06 : 0x15;
    d->in_length += (int)length + 5;
}

static void reply_string(device_t *d, uint8_t id, const char *text)
{
    reply(d, id, 1, text, strlen(text));
}

static void reply_version(device_t *d, uint8_t id, const uint8_t *block)
{
    reply(d, id, 1, block, 4 + strnlen((const char *)block + 4, 8));
}

static uint32_t little_endian(const uint8_t *bytes)
{
    return bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | ((uint32_t)bytes[3] << 24);
}

/* Handles one request frame: 0x02 ID LEN payload CRC 0x03. */
static void handle_request(device_t *d, const uint8_t *message, size_t size)
{
    static const uint8_t boot_version[12] = {2, 1, 12, 0, 'b', 'o', 'o', 't', 0, 0, 0, 0};
    if (size < 5 || message[0] != 0x02)
    {
        return;
    }
    uint8_t id = message[1];
    size_t length = message[2];
    const uint8_t *payload = message + 3;
    if (size < length + 5 || payload[length] != crc8(payload, length) || payload[length + 1] != 0x03)
    {
        reply(d, id, 0, NULL, 0);
        return;
    }
    switch (id)
    {
    case 0x10:
        reply_version(d, id, boot_version);
        break;
    case 0x11:
        reply_version(d, id, d->version);
        break;
    case 0x12:
        reply_string(d, id, d->iwrap_empty ? "" : "iWRAP 5.0.2 build 1021");
        d->iwrap_empty = 0;
        break;
    case 0x13:
        reply_string(d, id, "HW-1040-02");
        break;
    case 0x14:
        reply_string(d, id, "BL-2020-01");
        break;
    case 0x15:
        reply_string(d, id, "AP-3010-04");
        break;
    case 0x16:
        reply(d, id, 1, d->mac, sizeof d->mac);
        break;
    case 0x20:
        reply(d, id, 1, NULL, 0);
        d->boot_loader = 1;
        break;
    case 0x21:
        reply(d, id, d->boot_loader, NULL, 0);
        break;
    case 0x22:
    {
        uint8_t info[6] = {PAGE_SIZE & 0xFF, PAGE_SIZE >> 8, FLASH_SIZE & 0xFF, (FLASH_SIZE >> 8) & 0xFF, FLASH_SIZE >> 16, 0};
        reply(d, id, d->boot_loader, info, d->boot_loader ? sizeof info : 0);
        break;
    }
    case 0x23:
    {
        uint32_t address = (length >= 4) ? little_endian(payload) : FLASH_SIZE;
        int ok = d->boot_loader && length == 4 + PAGE_SIZE && address % PAGE_SIZE == 0 && address < FLASH_SIZE;
        if (ok)
        {
            memcpy(d->flash + address, payload + 4, PAGE_SIZE);
        }
        reply(d, id, ok, NULL, 0);
        break;
    }
    case 0x24:
        reply(d, id, 1, NULL, 0);
        d->boot_loader = 0;
        memcpy(d->version, d->flash, sizeof d->version);
        d->iwrap_empty = 1;
        break;
    default:
        reply(d, id, 0, NULL, 0);
        break;
    }
}

/* Test hook: the next reply of any device goes out with a wrong CRC. */
void SyncUpStub_CorruptNextReply(void)
{
    corrupt_next_reply = 1;
}

/* Test hook: the next bulk IN read of any device fails with ERROR_GEN_FAILURE. */
void SyncUpStub_FailNextRead(void)
{
    fail_next_read = 1;
}

/* ---- setupapi ---- */

void *SetupDiGetClassDevsW(const GUID *class_guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    (void)enumerator;
    (void)parent;
    (void)flags;
    device_set_t *set = malloc(sizeof *set);
    set->count = memcmp(class_guid, &interface_guid, sizeof(GUID)) == 0 ? get_device_count() : 0;
    return set;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    return 1;
}

typedef struct
{
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

BOOL SetupDiEnumDeviceInfo(device_set_t *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if ((int)index >= set->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->DevInst = index;
    return 1;
}

typedef struct
{
    uint32_t cbSize;
    GUID InterfaceClassGuid;
    uint32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

BOOL SetupDiEnumDeviceInterfaces(device_set_t *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    (void)info;
    if ((int)index >= set->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;
    data->Reserved = index;
    return 1;
}

/* Fills an SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the UTF-16 path from byte 4. */
BOOL SetupDiGetDeviceInterfaceDetailW(device_set_t *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size,
                                      uint32_t *required, void *info)
{
    (void)info;
    if ((int)data->Reserved >= set->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    const char *path = devices[data->Reserved].path;
    uint32_t needed = 4 + 2 * (uint32_t)(strlen(path) + 1);
    if (required != NULL)
    {
        *required = needed;
    }
    if (detail == NULL || size < needed)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    for (size_t i = 0; i <= strlen(path); i++)
    {
        detail[4 + 2 * i] = (uint8_t)path[i];
        detail[5 + 2 * i] = 0;
    }
    return 1;
}

/* ---- kernel32 ---- */

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                  uint32_t flags, int template_file)
{
    (void)access;
    (void)share;
    (void)security;
    (void)disposition;
    (void)flags;
    (void)template_file;
    char path[160];
    size_t i = 0;
    for (; name[i] != 0 && i < sizeof path - 1; i++)
    {
        path[i] = (char)name[i];
    }
    path[i] = '\0';
    for (int n = 0; n < get_device_count(); n++)
    {
        if (strcasecmp(devices[n].path, path) == 0)
        {
            if (devices[n].busy)
            {
                errno = ERROR_ACCESS_DENIED;
                return (void *)-1;
            }
            return &devices[n];
        }
    }
    errno = ERROR_FILE_NOT_FOUND;
    return (void *)-1;
}

/* Every call here completes at once and queues no completion, which is the mode WinUsbDevice
 * sets (FILE_SKIP_COMPLETION_PORT_ON_SUCCESS). */
BOOL SetFileCompletionNotificationModes(void *file, uint8_t flags)
{
    (void)file;
    (void)flags;
    return 1;
}

/* ---- winusb ---- */

typedef struct
{
    uint8_t bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints;
    uint8_t bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface;
} USB_INTERFACE_DESCRIPTOR;

typedef struct
{
    int PipeType;   /* 2: bulk, 3: interrupt */
    uint8_t PipeId;
    uint16_t MaximumPacketSize;
    uint8_t Interval;
} WINUSB_PIPE_INFORMATION;

BOOL WinUsb_Initialize(device_t *d, interface_t **handle)
{
    pthread_mutex_lock(&d->lock);
    int was_busy = d->busy;
    d->busy = 1;
    d->in_length = 0;
    pthread_mutex_unlock(&d->lock);
    if (was_busy)
    {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    *handle = &d->interfaces[0];
    return 1;
}

BOOL WinUsb_Free(interface_t *handle)
{
    if (handle->number == 0)
    {
        handle->device->busy = 0;
    }
    return 1;
}

BOOL WinUsb_GetAssociatedInterface(interface_t *handle, uint8_t index, interface_t **associated)
{
    if (handle->number != 0 || index != 0)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    *associated = &handle->device->interfaces[1];
    return 1;
}

BOOL WinUsb_QueryInterfaceSettings(interface_t *handle, uint8_t alternate, USB_INTERFACE_DESCRIPTOR *descriptor)
{
    static const USB_INTERFACE_DESCRIPTOR primary = {9, 4, 0, 0, 1, 2, 2, 1, 0};
    static const USB_INTERFACE_DESCRIPTOR data = {9, 4, 1, 0, 2, 10, 0, 0, 0};
    if (alternate != 0)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    *descriptor = handle->number == 0 ? primary : data;
    return 1;
}

BOOL WinUsb_QueryPipe(interface_t *handle, uint8_t alternate, uint8_t index, WINUSB_PIPE_INFORMATION *pipe)
{
    static const WINUSB_PIPE_INFORMATION notification = {3, 0x83, 16, 16};
    static const WINUSB_PIPE_INFORMATION bulk[2] = {{2, BULK_IN, 64, 0}, {2, BULK_OUT, 64, 0}};
    if (alternate != 0 || index >= (handle->number == 0 ? 1 : 2))
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    *pipe = handle->number == 0 ? notification : bulk[index];
    return 1;
}

BOOL WinUsb_SetPipePolicy(interface_t *handle, uint8_t pipe, uint32_t type, uint32_t length, void *value)
{
    (void)handle;
    (void)pipe;
    (void)type;
    (void)length;
    (void)value;
    return 1;
}

/* Answers MAXIMUM_TRANSFER_SIZE (8) with 4096; other policies read as 0. */
BOOL WinUsb_GetPipePolicy(interface_t *handle, uint8_t pipe, uint32_t type, uint32_t *length, uint32_t *value)
{
    (void)handle;
    (void)pipe;
    *value = (type == 8) ? IN_SIZE : 0;
    *length = 4;
    return 1;
}

/* DEVICE_SPEED (1): full speed, reported as 1. */
BOOL WinUsb_QueryDeviceInformation(interface_t *handle, uint32_t type, uint32_t *length, uint8_t *buffer)
{
    (void)handle;
    if (type != 1 || *length < 1)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    buffer[0] = 1;
    *length = 1;
    return 1;
}

BOOL WinUsb_ResetPipe(interface_t *handle, uint8_t pipe)
{
    device_t *d = handle->device;
    if (pipe == BULK_IN)
    {
        pthread_mutex_lock(&d->lock);
        d->in_length = 0;
        pthread_mutex_unlock(&d->lock);
    }
    return 1;
}

BOOL WinUsb_WritePipe(interface_t *handle, uint8_t pipe, const uint8_t *buffer, uint32_t length, uint32_t *transferred,
                      void *overlapped)
{
    (void)overlapped;
    device_t *d = handle->device;
    *transferred = 0;
    if (handle->number != 1 || pipe != BULK_OUT)
    {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    pthread_mutex_lock(&d->lock);
    /* The transfer is read as a byte stream: bytes outside a frame, such as the zeros that pad a
     * write to whole packets, are skipped, and every frame is answered. */
    for (uint32_t at = 0; at < length; at++)
    {
        if (buffer[at] == 0x02 && length - at >= 5)
        {
            handle_request(d, buffer + at, length - at);
            at += buffer[at + 2] + 4u;
        }
    }
    pthread_cond_broadcast(&d->arrived);
    pthread_mutex_unlock(&d->lock);
    *transferred = length;
    return 1;
}

/* Returns what waits on bulk IN; with nothing there after 10 ms it fails with
 * ERROR_SEM_TIMEOUT, which WinUsbDevice's receive loop treats as "read again". */
BOOL WinUsb_ReadPipe(interface_t *handle, uint8_t pipe, uint8_t *buffer, uint32_t length, uint32_t *transferred,
                     void *overlapped)
{
    (void)overlapped;
    device_t *d = handle->device;
    *transferred = 0;
    if (handle->number != 1 || pipe != BULK_IN)
    {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    if (fail_next_read)
    {
        fail_next_read = 0;
        errno = ERROR_GEN_FAILURE;
        return 0;
    }
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_nsec += 10 * 1000 * 1000;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&d->lock);
    while (d->in_length == 0)
    {
        if (pthread_cond_timedwait(&d->arrived, &d->lock, &deadline) != 0)
        {
            break;
        }
    }
    uint32_t count = (uint32_t)d->in_length < length ? (uint32_t)d->in_length : length;
    memcpy(buffer, d->in, count);
    memmove(d->in, d->in + count, d->in_length - count);
    d->in_length -= (int)count;
    pthread_mutex_unlock(&d->lock);
    if (count == 0)
    {
        errno = ERROR_SEM_TIMEOUT;
        return 0;
    }
    *transferred = count;
    return 1;
}
