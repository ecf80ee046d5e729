/*
 * Stand-in for the display part of Windows' user32.dll, for runs under Mono on Linux, where
 * there is no display driver to ask. Mono loads it as libuser32.so for DllImport("user32.dll").
 *
 * It holds one or more monitors in the text file named by RESSYNC_DISPLAY, one monitor a line:
 *
 *     \\.\DISPLAY1 primary 1920x1080@144 1920x1080@144 1920x1080@60 1280x960@144
 *     <device name> <primary|-> <current mode> <mode> <mode> ...
 *
 * Like Windows, ChangeDisplaySettingsExW refuses a mode that is not in the monitor's list
 * (DISP_CHANGE_BADMODE) and leaves the desktop as it was; an accepted change is written back to
 * the file, so a run can read what the program did. Only the entry points DisplayApi calls are
 * exported; the rest stay missing, as the program expects off Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

#define MAXMON 4
#define MAXMODE 64
#define ENUM_CURRENT_SETTINGS ((uint32_t)-1)
#define ENUM_REGISTRY_SETTINGS ((uint32_t)-2)
#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define DM_DISPLAYFREQUENCY 0x400000
#define CDS_TEST 0x2
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_FAILED (-1)
#define DISP_CHANGE_BADMODE (-2)

typedef struct { int w, h, hz; } Mode;
typedef struct { char name[32]; int primary; Mode cur; Mode modes[MAXMODE]; int nmodes; } Monitor;

#pragma pack(push, 1)
typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t rest[8];
} DEVMODEW;

typedef struct {
    uint32_t cb;
    WCHAR DeviceName[32];
    WCHAR DeviceString[128];
    uint32_t StateFlags;
    WCHAR DeviceID[128];
    WCHAR DeviceKey[128];
} DISPLAY_DEVICEW;
#pragma pack(pop)

static int parse_mode(const char *s, Mode *m)
{
    m->hz = 60;
    return sscanf(s, "%dx%d@%d", &m->w, &m->h, &m->hz) >= 2;
}

/* Reads the file anew on every call, so a run can change the monitors between calls. */
static int load(Monitor *mon)
{
    const char *path = getenv("RESSYNC_DISPLAY");
    FILE *f = path ? fopen(path, "r") : NULL;
    int n = 0;
    char line[4096];
    if (!f) return 0;
    while (n < MAXMON && fgets(line, sizeof line, f)) {
        Monitor *m = &mon[n];
        char *tok = strtok(line, " \t\r\n");
        if (!tok || tok[0] == '#') continue;
        memset(m, 0, sizeof *m);
        strncpy(m->name, tok, sizeof m->name - 1);
        tok = strtok(NULL, " \t\r\n");
        m->primary = tok && strcmp(tok, "primary") == 0;
        tok = strtok(NULL, " \t\r\n");
        if (!tok || !parse_mode(tok, &m->cur)) continue;
        while ((tok = strtok(NULL, " \t\r\n")) && m->nmodes < MAXMODE)
            if (parse_mode(tok, &m->modes[m->nmodes])) m->nmodes++;
        n++;
    }
    fclose(f);
    return n;
}

static void save(Monitor *mon, int n)
{
    const char *path = getenv("RESSYNC_DISPLAY");
    char tmp[4096];
    FILE *f;
    if (!path) return;
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    if (!(f = fopen(tmp, "w"))) return;
    for (int i = 0; i < n; i++) {
        fprintf(f, "%s %s %dx%d@%d", mon[i].name, mon[i].primary ? "primary" : "-", mon[i].cur.w, mon[i].cur.h, mon[i].cur.hz);
        for (int k = 0; k < mon[i].nmodes; k++)
            fprintf(f, " %dx%d@%d", mon[i].modes[k].w, mon[i].modes[k].h, mon[i].modes[k].hz);
        fputc('\n', f);
    }
    fclose(f);
    rename(tmp, path);
}

static void to_w(WCHAR *dst, const char *src, int cap)
{
    int i = 0;
    for (; src[i] && i < cap - 1; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

static void from_w(char *dst, const WCHAR *src, int cap)
{
    int i = 0;
    for (; src[i] && i < cap - 1; i++) dst[i] = (char)src[i];
    dst[i] = 0;
}

/* NULL or an empty name is the primary monitor. */
static int find(Monitor *mon, int n, const WCHAR *device)
{
    char name[64];
    if (!device || !device[0]) {
        for (int i = 0; i < n; i++) if (mon[i].primary) return i;
        return n > 0 ? 0 : -1;
    }
    from_w(name, device, sizeof name);
    for (int i = 0; i < n; i++) if (strcasecmp(mon[i].name, name) == 0) return i;
    return -1;
}

static void fill(DEVMODEW *dm, const Monitor *m, const Mode *mode)
{
    to_w(dm->dmDeviceName, m->name, 32);
    dm->dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
    dm->dmBitsPerPel = 32;
    dm->dmPelsWidth = mode->w;
    dm->dmPelsHeight = mode->h;
    dm->dmDisplayFrequency = mode->hz;
}

int EnumDisplaySettingsExW(const WCHAR *device, uint32_t modeNum, DEVMODEW *dm, uint32_t flags)
{
    Monitor mon[MAXMON];
    int n = load(mon), i = find(mon, n, device);
    (void)flags;
    if (i < 0 || !dm) return 0;
    if (modeNum == ENUM_CURRENT_SETTINGS || modeNum == ENUM_REGISTRY_SETTINGS) { fill(dm, &mon[i], &mon[i].cur); return 1; }
    if (modeNum >= (uint32_t)mon[i].nmodes) return 0;
    fill(dm, &mon[i], &mon[i].modes[modeNum]);
    return 1;
}

int EnumDisplaySettingsW(const WCHAR *device, uint32_t modeNum, DEVMODEW *dm)
{
    return EnumDisplaySettingsExW(device, modeNum, dm, 0);
}

/* Adapters when device is NULL; for an adapter's name, its one monitor. */
int EnumDisplayDevicesW(const WCHAR *device, uint32_t devNum, DISPLAY_DEVICEW *dd, uint32_t flags)
{
    Monitor mon[MAXMON];
    int n = load(mon);
    char buf[96];
    (void)flags;
    if (!dd) return 0;
    if (device && device[0]) {
        int i = find(mon, n, device);
        if (i < 0 || devNum > 0) return 0;
        snprintf(buf, sizeof buf, "%s\\Monitor0", mon[i].name);
        to_w(dd->DeviceName, buf, 32);
        to_w(dd->DeviceString, "Generic PnP Monitor", 128);
        dd->StateFlags = 0x3;
        to_w(dd->DeviceID, "MONITOR\\STANDIN", 128);
        to_w(dd->DeviceKey, "", 128);
        return 1;
    }
    if (devNum >= (uint32_t)n) return 0;
    to_w(dd->DeviceName, mon[devNum].name, 32);
    to_w(dd->DeviceString, "Stand-in Display Adapter", 128);
    dd->StateFlags = 0x1 | (mon[devNum].primary ? 0x4 : 0);
    to_w(dd->DeviceID, "PCI\\STANDIN", 128);
    to_w(dd->DeviceKey, "", 128);
    return 1;
}

int ChangeDisplaySettingsExW(const WCHAR *device, DEVMODEW *dm, void *hwnd, uint32_t flags, void *lparam)
{
    Monitor mon[MAXMON];
    int n = load(mon), i = find(mon, n, device);
    (void)hwnd; (void)lparam;
    if (i < 0) return DISP_CHANGE_FAILED;
    if (!dm) return DISP_CHANGE_SUCCESSFUL;
    Monitor *m = &mon[i];
    int w = (dm->dmFields & DM_PELSWIDTH) ? (int)dm->dmPelsWidth : m->cur.w;
    int h = (dm->dmFields & DM_PELSHEIGHT) ? (int)dm->dmPelsHeight : m->cur.h;
    int hz = (dm->dmFields & DM_DISPLAYFREQUENCY) ? (int)dm->dmDisplayFrequency : 0;
    const Mode *pick = NULL;
    for (int k = 0; k < m->nmodes; k++) {
        const Mode *c = &m->modes[k];
        if (c->w != w || c->h != h) continue;
        if (hz > 1 ? c->hz == hz : (!pick || c->hz > pick->hz)) pick = c;
        if (hz > 1 && pick) break;
    }
    if (!pick) return DISP_CHANGE_BADMODE;
    if (flags & CDS_TEST) return DISP_CHANGE_SUCCESSFUL;
    m->cur = *pick;
    save(mon, n);
    return DISP_CHANGE_SUCCESSFUL;
}
