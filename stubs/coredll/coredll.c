/*
 * Stand-in for coredll.dll, the Windows CE system library the code calls through
 * [DllImport("coredll")]. Built as libcoredll.so, which Mono loads for those imports.
 * It does no harm to this machine: the clock, time zone and power state are never changed;
 * the calls report success so the callers go on. The memory report reads this machine's figures.
 * The GPIO driver (device "EGP1:") is played here: it takes the buzzer on and off calls.
 */
#include <stdint.h>
#include <string.h>
#include <sys/sysinfo.h>

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint32_t dwTotalPhys;
    uint32_t dwAvailPhys;
    uint32_t dwTotalPageFile;
    uint32_t dwAvailPageFile;
    uint32_t dwTotalVirtual;
    uint32_t dwAvailVirtual;
} MEMORYSTATUS;

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define IO_CTL_PIN_B0_ON 11
#define IO_CTL_PIN_B0_OFF 12

/* The GPIO device; its address serves as the handle. */
static char gpio_device;

static uint32_t clamp32(unsigned long long value)
{
    return value > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)value;
}

void GlobalMemoryStatus(MEMORYSTATUS *ms)
{
    struct sysinfo si;
    memset(ms, 0, sizeof *ms);
    ms->dwLength = sizeof *ms;
    if (sysinfo(&si) != 0)
        return;
    unsigned long long unit = si.mem_unit;
    unsigned long long total = si.totalram * unit, avail = (si.freeram + si.bufferram) * unit;
    ms->dwMemoryLoad = total ? (uint32_t)(100 - avail * 100 / total) : 0;
    ms->dwTotalPhys = clamp32(total);
    ms->dwAvailPhys = clamp32(avail);
    ms->dwTotalPageFile = clamp32(si.totalswap * unit);
    ms->dwAvailPageFile = clamp32(si.freeswap * unit);
    ms->dwTotalVirtual = clamp32(total + si.totalswap * unit);
    ms->dwAvailVirtual = clamp32(avail + si.freeswap * unit);
}

/* Returns ERROR_SUCCESS; the power state stays as it is. */
int32_t SetSystemPowerState(const char *psState, int32_t stateFlags, int32_t options)
{
    (void)psState; (void)stateFlags; (void)options;
    return 0;
}

/* Reports success; the clock is not changed. */
uint32_t SetSystemTime(const void *lpSystemTime)
{
    (void)lpSystemTime;
    return 1;
}

/* Reports success; the time zone is not changed. */
int32_t SetTimeZoneInformation(const void *lpTimeZoneInformation)
{
    (void)lpTimeZoneInformation;
    return 1;
}

/* Tells the boot sequence a launched program has started; nothing waits for it here. */
void SignalStarted(uint32_t dword)
{
    (void)dword;
}

void *CreateFile(const char *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode,
                 void *lpSecurityAttributes, uint32_t dwCreationDisposition,
                 uint32_t dwFlagsAndAttributes, void *hTemplateFile)
{
    (void)dwDesiredAccess; (void)dwShareMode; (void)lpSecurityAttributes;
    (void)dwCreationDisposition; (void)dwFlagsAndAttributes; (void)hTemplateFile;
    if (lpFileName != NULL && strcmp(lpFileName, "EGP1:") == 0)
        return &gpio_device;
    return INVALID_HANDLE_VALUE;
}

int32_t DeviceIoControl(void *hDevice, uint32_t dwIoControlCode, void *lpInBuffer,
                        uint32_t nInBufferSize, void *lpOutBuffer, uint32_t nOutBufferSize,
                        int32_t *lpBytesReturned, void *lpOverlapped)
{
    (void)lpInBuffer; (void)nInBufferSize; (void)lpOutBuffer; (void)nOutBufferSize;
    (void)lpOverlapped;
    if (hDevice != (void *)&gpio_device)
        return 0;
    switch (dwIoControlCode) {
    case IO_CTL_PIN_B0_ON:
    case IO_CTL_PIN_B0_OFF:
        break;
    default:
        return 0;
    }
    if (lpBytesReturned != NULL)
        *lpBytesReturned = 0;
    return 1;
}
