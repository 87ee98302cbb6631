/* Stand-in for Windows' powrprof.dll on Linux: CallNtPowerInformation with ProcessorInformation
 * (11) fills one PROCESSOR_POWER_INFORMATION per logical processor from /proc/cpuinfo's
 * "cpu MHz" lines, and cpufreq's cpuinfo_max_freq where the machine has it.
 * start.sh builds it as libpowrprof.so, which Mono finds for "powrprof.dll" through LD_LIBRARY_PATH. */
#include <stdio.h>
#include <string.h>

typedef struct { unsigned Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState; } PROCESSOR_POWER_INFORMATION;

#define STATUS_SUCCESS 0x00000000u
#define STATUS_UNSUCCESSFUL 0xC0000001u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_BUFFER_TOO_SMALL 0xC0000023u
#define MAX_CPUS 1024

static unsigned max_mhz(unsigned cpu, unsigned current) {
    char path[96]; unsigned khz = 0;
    snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%u/cpufreq/cpuinfo_max_freq", cpu);
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%u", &khz) != 1) khz = 0; fclose(f); }
    return khz ? khz / 1000 : current;
}

unsigned CallNtPowerInformation(int level, void *input, unsigned inputLength, void *output, unsigned outputLength) {
    (void)input; (void)inputLength;
    if (level != 11) return STATUS_INVALID_PARAMETER;
    FILE *f = fopen("/proc/cpuinfo", "r");
    if (!f) return STATUS_UNSUCCESSFUL;
    static unsigned mhz[MAX_CPUS];
    unsigned n = 0; char line[256]; double v;
    while (n < MAX_CPUS && fgets(line, sizeof line, f))
        if (strncmp(line, "cpu MHz", 7) == 0 && sscanf(strchr(line, ':') + 1, "%lf", &v) == 1) mhz[n++] = (unsigned)(v + 0.5);
    fclose(f);
    if (n == 0) return STATUS_UNSUCCESSFUL;
    /* like Windows: the buffer must hold every processor */
    if (output == NULL || outputLength < n * sizeof(PROCESSOR_POWER_INFORMATION)) return STATUS_BUFFER_TOO_SMALL;
    PROCESSOR_POWER_INFORMATION *p = output;
    for (unsigned i = 0; i < n; i++) {
        memset(&p[i], 0, sizeof p[i]);
        p[i].Number = i; p[i].CurrentMhz = mhz[i];
        p[i].MaxMhz = p[i].MhzLimit = max_mhz(i, mhz[i]);
    }
    return STATUS_SUCCESS;
}
