/*
 * Stand-in for the monitor's PnP device, the setupapi.dll and cfgmgr32.dll entry points
 * DisplayApi calls to disable and enable it ("true 4:3 stretch"), for runs under Mono on Linux.
 * Built twice, as libsetupapi.so and libcfgmgr32.so. There is one monitor device; whether it is
 * disabled is kept in the file "$RESSYNC_DISPLAY.pnp" ("disabled" or "enabled").
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define CM_PROB_DISABLED 22

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; uint32_t InstallFunction; uint32_t StateChange; uint32_t Scope; uint32_t HwProfile; } SP_PROPCHANGE_PARAMS;

static int pending = 0; /* the state change set by SetupDiSetClassInstallParams */
static int set_token;

static void state_path(char *buf, size_t n)
{
    const char *d = getenv("RESSYNC_DISPLAY");
    snprintf(buf, n, "%s.pnp", d ? d : "/tmp/ressync-display");
}

static int is_disabled(void)
{
    char p[4096], s[16] = "";
    FILE *f;
    state_path(p, sizeof p);
    if (!(f = fopen(p, "r"))) return 0;
    if (!fgets(s, sizeof s, f)) s[0] = 0;
    fclose(f);
    return strncmp(s, "disabled", 8) == 0;
}

void *SetupDiGetClassDevsW(const void *guid, const void *enumerator, void *hwnd, uint32_t flags)
{
    (void)guid; (void)enumerator; (void)hwnd; (void)flags;
    return &set_token;
}

void *SetupDiGetClassDevs(const void *guid, const void *enumerator, void *hwnd, uint32_t flags)
{
    return SetupDiGetClassDevsW(guid, enumerator, hwnd, flags);
}

int SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (set != &set_token || index > 0 || !data) return 0;
    data->DevInst = 1;
    return 1;
}

int SetupDiSetClassInstallParamsW(void *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *p, uint32_t size)
{
    (void)data; (void)size;
    if (set != &set_token || !p || p->InstallFunction != DIF_PROPERTYCHANGE) return 0;
    pending = (int)p->StateChange;
    return 1;
}

int SetupDiSetClassInstallParams(void *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *p, uint32_t size)
{
    return SetupDiSetClassInstallParamsW(set, data, p, size);
}

int SetupDiCallClassInstaller(uint32_t function, void *set, SP_DEVINFO_DATA *data)
{
    char p[4096];
    FILE *f;
    (void)data;
    if (set != &set_token || function != DIF_PROPERTYCHANGE || (pending != DICS_ENABLE && pending != DICS_DISABLE)) return 0;
    state_path(p, sizeof p);
    if (!(f = fopen(p, "w"))) return 0;
    fputs(pending == DICS_DISABLE ? "disabled\n" : "enabled\n", f);
    fclose(f);
    pending = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return set == &set_token;
}

uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devInst, uint32_t flags)
{
    (void)flags;
    if (!status || !problem || devInst != 1) return 0x1F; /* CR_FAILURE */
    *problem = is_disabled() ? CM_PROB_DISABLED : 0;
    *status = *problem ? 0x400 : 0x8; /* DN_HAS_PROBLEM : DN_STARTED */
    return 0;
}
