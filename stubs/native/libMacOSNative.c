/*
 * Stand-in for libMacOSNative, the agent's native layer over macOS. It is not the real library:
 * it reads the OS events from text instead of macOS, and reads device facts from this host.
 *
 * initMainLoop runs on the calling thread until exitMainLoop. It reads one event a line from the
 * file named by the environment variable LIBMACOSNATIVE_EVENTS (following it as it grows), or from
 * standard input when that is unset:
 *
 *     <kind> key=value key="a value with spaces" ...
 *
 * Each line fills the record of its kind and calls the callback registered for it; a kind with no
 * callback registered is skipped, and says so through the logs-collector callback. Missing keys
 * are zero or NULL. Kinds and their keys:
 *   process           type=started|ended|activated|deactivated pid ppid uid ruid sid exit path user publisher version args
 *   user              type=logon|logout|logon_failed|lock|unlock|sleep|wake|boot|shutdown|screen_saver_on|screen_saver_off
 *                     uid sid user login_window=0|1 already_logon=0|1
 *   app_change        method=0|1|2 path name version short_version copyright
 *   app_crash         application path version publisher app_time crash_time user module module_path module_version module_time
 *   app_hang          application path version publisher duration
 *   app_unresponsive  pid application path user version publisher duration
 *   asset             processor firmware system_type time_zone memory disk_free disk_free_percent
 *   system_update     time name version
 *   system_crash      time process stack_trace
 *   service           type=0..3 pid time (default: now) name image user
 *   resource          time (default: now) cpu memory disk_io network gpu0 gpu0_usage gpu1 gpu1_usage gpu2 gpu2_usage
 *                     apps=N app<i>_processes app<i>_cpu app<i>_memory app<i>_disk_io app<i>_network app<i>_user app<i>_package app<i>_process
 *   network_adapter   description manufacturer model type driver driver_provider driver_version mac
 *   network           type=0..3 description nic_type mac breadcrumb ssid mode frequency channel rssi signal_quality
 *                     ipv4_enabled ipv4_addresses ipv6_enabled ipv6_addresses rx_avg_bps rx_link_bps tx_avg_bps tx_link_bps
 *   device_perf       cpu_user cpu_idle cpu_system cpu_total gpus=N gpu<i>_model gpu<i>_usage in_errors out_errors
 *                     disk_reads disk_writes disk_free_mb memory_committed paging memory_percent cpu_temperature
 *                     batteries=N battery<i>_charge battery<i>_discharge battery<i>_capacity
 * Lines that are empty or start with # are skipped.
 *
 * nativeLog prints "level subsystem message" to standard error. getDeviceInfo and getBootTime read
 * this host; getShutdownTime answers false.
 */
#include <ctype.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>
#include <sys/utsname.h>
#include <time.h>
#include <unistd.h>

/* ---- records, in the managed layouts ---- */

typedef struct { int event_type, process_type, pid, parent_id, uid, ruid, sid, exit_code; char *path; int nargs; char **args; char *user_name, *publisher, *version; } ProcessEventData;
typedef struct { int event_type, uid, sid; uint8_t is_from_login_window, is_already_logon; char *username; } UserEventData;
typedef struct { int method; char path[1024], name[256], version[256], short_version[256], copyright[256]; } AppChangeEventData;
typedef struct { char *application, *app_path, *app_version, *app_publisher; uint64_t app_timestamp, crash_time; char *user, *module, *module_path, *module_version; uint64_t module_timestamp; } AppCrashEventData;
typedef struct { char *application, *app_path, *version, *publisher; uint64_t duration; } AppHangEventData;
typedef struct { int pid; char *application, *app_path, *user, *version, *publisher; uint64_t duration; } AppUnresponsiveEventData;
typedef struct { char *processor, *firmware_version, *system_type, *time_zone; uint64_t memory_bytes; double disk_free_space; float disk_free_space_percentage; } AssetEventData;
typedef struct { uint64_t install_time; char *name, *version; } SystemUpdateEventData;
typedef struct { uint64_t crash_time; char *process_name, *stack_trace; } SystemCrashEventData;
typedef struct { int event_type, pid; uint64_t timestamp; char *service_name, *image_name, *user_name; } ServiceEventData;

typedef struct { float cpu, memory; uint64_t disk_io, network; char *gpu_name0; float gpu_usage0; char *gpu_name1; float gpu_usage1; char *gpu_name2; float gpu_usage2; } DeviceResourceConsumerData;
typedef struct { uint32_t process_count; float cpu, memory, gpu0, gpu1, gpu2; uint64_t disk_io, network; char *user, *package_name, *process_name; } AppResourceConsumerData;
#define MAX_APP_RESOURCE_CONSUMERS 16
typedef struct { uint64_t timestamp; DeviceResourceConsumerData device; uint32_t app_count; AppResourceConsumerData apps[MAX_APP_RESOURCE_CONSUMERS]; } ResourceConsumerEventData;

typedef struct { char *description, *manufacturer, *model, *type, *driver_name, *driver_provider, *driver_version; uint64_t driver_published_date, driver_install_date; int driver_problem; char *driver_problem_description, *physical_address; } NetworkAdapterData;
typedef struct { char *nic_description, *breadcrumb, *physical_address, *nic_type; } NetEventCommonData;
typedef struct { char *mode, *available_modes, *wifi_generation; float frequency; int channel; char *ssid, *bssid, *bss_ipv4_address, *bss_available_modes, *bss_wifi_generation; } NetEventDot11BasicData;
typedef struct { int wps_enabled; char *wps_modes, *auth_type, *encryption, *security_standard; } NetEventDot11SecurityData;
typedef struct { int rssi, signal_quality; } NetEventDot11StatsData;
typedef struct { int ipv4_enabled, ipv4_dhcp_enabled, ipv6_enabled, ipv6_dhcp_enabled; char *ipv4_addresses, *ipv4_dns_servers, *ipv4_gateways, *ipv4_dhcp_server, *ipv6_addresses, *ipv6_dns_servers, *ipv6_gateways, *ipv6_dhcp_server; } NetEventIPData;
typedef struct { uint64_t rx_avg_bps, rx_link_speed, tx_avg_bps, tx_link_speed; } NetEventL2StatsData;
typedef struct { int event_type; NetEventCommonData common; NetEventDot11BasicData basic; NetEventDot11SecurityData security; NetEventDot11StatsData stats; NetEventIPData ip; NetEventL2StatsData l2; } NetEventL2Data;

#define MAX_GPUS 4
#define MAX_BATTERIES 4
typedef struct { float user, idle, system, total; } CpuUtilizationData;
typedef struct { char model[128]; uint32_t utilization; } GpuUtilizationData;
typedef struct { uint32_t in_errors, out_errors; } NetworkUtilizationData;
typedef struct { uint64_t reads, writes; double free_mb; } DiskUtilizationData;
typedef struct { uint64_t committed; float paging, percent; } MemoryUtilizationData;
typedef struct { uint64_t cpu_temperature; } ThermalUtilizationData;
typedef struct { float charge, discharge; uint64_t capacity; } BatteryUtilizationData;
typedef struct { CpuUtilizationData cpu; uint32_t gpu_count; GpuUtilizationData gpus[MAX_GPUS]; NetworkUtilizationData network; DiskUtilizationData disk; MemoryUtilizationData memory; ThermalUtilizationData thermal; uint32_t battery_count; BatteryUtilizationData batteries[MAX_BATTERIES]; } DevicePerfEventData;

typedef struct { char vendor[256], model[256], serial[256], computer_name[256], processor[256], system_type[256]; uint64_t memory_bytes; } DeviceInfo;

/* ---- callbacks ---- */

typedef void (*callback_t)(void *record);
typedef void (*logs_callback_t)(uint32_t level, const char *subsystem, const char *message);

enum { K_PROCESS, K_USER, K_APP_CHANGE, K_APP_CRASH, K_APP_HANG, K_APP_UNRESPONSIVE, K_ASSET, K_SYSTEM_UPDATE,
       K_SYSTEM_CRASH, K_SERVICE, K_RESOURCE, K_NETWORK_ADAPTER, K_NETWORK, K_DEVICE_PERF, K_COUNT };
static const char *kind_names[K_COUNT] = { "process", "user", "app_change", "app_crash", "app_hang", "app_unresponsive",
    "asset", "system_update", "system_crash", "service", "resource", "network_adapter", "network", "device_perf" };
static volatile callback_t callbacks[K_COUNT];
static volatile logs_callback_t logs_callback;
static volatile int exit_requested;

static void collect_log(uint32_t level, const char *message)
{
    logs_callback_t cb = logs_callback;
    if (cb) cb(level, "libMacOSNative", message);
    else fprintf(stderr, "%u libMacOSNative %s\n", level, message);
}

#define REGISTER(name, kind, ...) \
    void register##name##EventsCallback(callback_t cb, ##__VA_ARGS__) { callbacks[kind] = cb; } \
    void unregister##name##EventsCallback(void) { callbacks[kind] = NULL; }

REGISTER(Process, K_PROCESS)
REGISTER(User, K_USER)
REGISTER(AppChange, K_APP_CHANGE, const char *cache_dir, uint32_t interval)
REGISTER(AppCrash, K_APP_CRASH, const char *cache_dir, uint32_t interval)
REGISTER(AppHang, K_APP_HANG, const char *cache_dir, uint32_t interval)
REGISTER(AppUnresponsive, K_APP_UNRESPONSIVE, uint32_t interval)
REGISTER(Asset, K_ASSET, uint32_t interval)
REGISTER(SystemUpdate, K_SYSTEM_UPDATE, const char *cache_dir, uint32_t interval)
REGISTER(SystemCrash, K_SYSTEM_CRASH, const char *cache_dir, uint32_t interval)
REGISTER(Service, K_SERVICE, const char *cache_dir, uint32_t interval)
REGISTER(ResourceConsumer, K_RESOURCE, uint32_t sampling_interval, uint32_t forwarding_interval)
REGISTER(DevicePerf, K_DEVICE_PERF, uint32_t interval)

/* One call registers both network callbacks: the adapter inventory and the connection events. */
void registerNetEventsCallback(callback_t adapter_cb, callback_t network_cb, double refresh, double stats, double connection_delay, double stats_delay)
{
    callbacks[K_NETWORK_ADAPTER] = adapter_cb;
    callbacks[K_NETWORK] = network_cb;
}

void unregisterNetEventsCallback(void)
{
    callbacks[K_NETWORK_ADAPTER] = NULL;
    callbacks[K_NETWORK] = NULL;
}

void registerLogsCollectorCallback(logs_callback_t cb) { logs_callback = cb; }
void unregisterLogsCollectorCallback(void) { logs_callback = NULL; }

void nativeLog(uint32_t level, const char *subsystem, const char *category, const char *message)
{
    fprintf(stderr, "%u %s %s", level, subsystem ? subsystem : "", message ? message : "");
    if (!message || !*message || message[strlen(message) - 1] != '\n') fputc('\n', stderr);
    fflush(stderr);
}

/* ---- line parsing ---- */

#define MAX_PAIRS 128
typedef struct { int count; char *keys[MAX_PAIRS]; char *values[MAX_PAIRS]; } Pairs;

/* Splits "key=value key="quoted value"" in place. */
static void parse_pairs(char *s, Pairs *p)
{
    p->count = 0;
    while (*s && p->count < MAX_PAIRS) {
        while (isspace((unsigned char)*s)) s++;
        if (!*s) break;
        char *key = s;
        while (*s && *s != '=' && !isspace((unsigned char)*s)) s++;
        char *value = "";
        if (*s == '=') {
            *s++ = '\0';
            if (*s == '"') {
                value = ++s;
                while (*s && *s != '"') s++;
            } else {
                value = s;
                while (*s && !isspace((unsigned char)*s)) s++;
            }
        }
        if (*s) *s++ = '\0';
        p->keys[p->count] = key;
        p->values[p->count++] = value;
    }
}

static const char *get(const Pairs *p, const char *key)
{
    for (int i = 0; i < p->count; i++)
        if (strcmp(p->keys[i], key) == 0) return p->values[i];
    return NULL;
}

static char *str(const Pairs *p, const char *key) { return (char *)get(p, key); }
static uint64_t u64(const Pairs *p, const char *key) { const char *v = get(p, key); return v ? strtoull(v, NULL, 10) : 0; }
static int num(const Pairs *p, const char *key) { const char *v = get(p, key); return v ? atoi(v) : 0; }
static double dbl(const Pairs *p, const char *key) { const char *v = get(p, key); return v ? strtod(v, NULL) : 0; }

static char *stri(const Pairs *p, const char *prefix, int i, const char *suffix)
{
    char key[64];
    snprintf(key, sizeof key, "%s%d%s", prefix, i, suffix);
    return str(p, key);
}

static double dbli(const Pairs *p, const char *prefix, int i, const char *suffix)
{
    const char *v = stri(p, prefix, i, suffix);
    return v ? strtod(v, NULL) : 0;
}

static void copy(char *dest, size_t size, const char *value)
{
    snprintf(dest, size, "%s", value ? value : "");
}

/* A type given by name is looked up in names; a number is taken as it is. */
static int type_of(const Pairs *p, const char *const *names, int count)
{
    const char *v = get(p, "type");
    if (!v) return 0;
    for (int i = 0; i < count; i++)
        if (strcmp(v, names[i]) == 0) return i;
    return atoi(v);
}

static const char *const process_types[] = { "started", "ended", "activated", "deactivated" };
static const char *const user_types[] = { "logon", "logout", "logon_failed", "lock", "unlock", "sleep", "wake", "boot",
    "shutdown", "screen_saver_on", "screen_saver_off" };

static uint64_t now_millis(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void dispatch(int kind, Pairs *p)
{
    callback_t cb = callbacks[kind];
    if (!cb) {
        char message[160];
        snprintf(message, sizeof message, "No callback registered for %s events; line skipped.", kind_names[kind]);
        collect_log(3, message);
        return;
    }

    switch (kind) {
    case K_PROCESS: {
        char *args[64];
        int nargs = 0;
        char *arg_text = str(p, "args");
        char *copy_of_args = arg_text ? strdup(arg_text) : NULL;
        for (char *a = copy_of_args ? strtok(copy_of_args, " ") : NULL; a && nargs < 64; a = strtok(NULL, " ")) args[nargs++] = a;
        ProcessEventData r = { type_of(p, process_types, 4), num(p, "process_type"), num(p, "pid"), num(p, "ppid"), num(p, "uid"),
            num(p, "ruid"), num(p, "sid"), num(p, "exit"), str(p, "path"), nargs, args, str(p, "user"), str(p, "publisher"), str(p, "version") };
        cb(&r);
        free(copy_of_args);
        break;
    }
    case K_USER: {
        UserEventData r = { type_of(p, user_types, 11), num(p, "uid"), num(p, "sid"), (uint8_t)num(p, "login_window"),
            (uint8_t)num(p, "already_logon"), str(p, "user") };
        cb(&r);
        break;
    }
    case K_APP_CHANGE: {
        AppChangeEventData r = { num(p, "method") };
        copy(r.path, sizeof r.path, str(p, "path"));
        copy(r.name, sizeof r.name, str(p, "name"));
        copy(r.version, sizeof r.version, str(p, "version"));
        copy(r.short_version, sizeof r.short_version, str(p, "short_version"));
        copy(r.copyright, sizeof r.copyright, str(p, "copyright"));
        cb(&r);
        break;
    }
    case K_APP_CRASH: {
        AppCrashEventData r = { str(p, "application"), str(p, "path"), str(p, "version"), str(p, "publisher"), u64(p, "app_time"),
            u64(p, "crash_time"), str(p, "user"), str(p, "module"), str(p, "module_path"), str(p, "module_version"), u64(p, "module_time") };
        cb(&r);
        break;
    }
    case K_APP_HANG: {
        AppHangEventData r = { str(p, "application"), str(p, "path"), str(p, "version"), str(p, "publisher"), u64(p, "duration") };
        cb(&r);
        break;
    }
    case K_APP_UNRESPONSIVE: {
        AppUnresponsiveEventData r = { num(p, "pid"), str(p, "application"), str(p, "path"), str(p, "user"), str(p, "version"),
            str(p, "publisher"), u64(p, "duration") };
        cb(&r);
        break;
    }
    case K_ASSET: {
        AssetEventData r = { str(p, "processor"), str(p, "firmware"), str(p, "system_type"), str(p, "time_zone"), u64(p, "memory"),
            dbl(p, "disk_free"), (float)dbl(p, "disk_free_percent") };
        cb(&r);
        break;
    }
    case K_SYSTEM_UPDATE: {
        SystemUpdateEventData r = { u64(p, "time"), str(p, "name"), str(p, "version") };
        cb(&r);
        break;
    }
    case K_SYSTEM_CRASH: {
        SystemCrashEventData r = { u64(p, "time"), str(p, "process"), str(p, "stack_trace") };
        cb(&r);
        break;
    }
    case K_SERVICE: {
        ServiceEventData r = { num(p, "type"), num(p, "pid"), get(p, "time") ? u64(p, "time") : now_millis(), str(p, "name"), str(p, "image"), str(p, "user") };
        cb(&r);
        break;
    }
    case K_RESOURCE: {
        static ResourceConsumerEventData r;
        memset(&r, 0, sizeof r);
        r.timestamp = get(p, "time") ? u64(p, "time") : now_millis();
        r.device = (DeviceResourceConsumerData){ (float)dbl(p, "cpu"), (float)dbl(p, "memory"), u64(p, "disk_io"), u64(p, "network"),
            str(p, "gpu0"), (float)dbl(p, "gpu0_usage"), str(p, "gpu1"), (float)dbl(p, "gpu1_usage"), str(p, "gpu2"), (float)dbl(p, "gpu2_usage") };
        r.app_count = (uint32_t)num(p, "apps");
        if (r.app_count > MAX_APP_RESOURCE_CONSUMERS) r.app_count = MAX_APP_RESOURCE_CONSUMERS;
        for (uint32_t i = 0; i < r.app_count; i++) {
            const char *v = stri(p, "app", i, "_processes");
            r.apps[i] = (AppResourceConsumerData){ v ? (uint32_t)atoi(v) : 0, (float)dbli(p, "app", i, "_cpu"), (float)dbli(p, "app", i, "_memory"),
                0, 0, 0, (uint64_t)dbli(p, "app", i, "_disk_io"), (uint64_t)dbli(p, "app", i, "_network"), stri(p, "app", i, "_user"),
                stri(p, "app", i, "_package"), stri(p, "app", i, "_process") };
        }
        cb(&r);
        break;
    }
    case K_NETWORK_ADAPTER: {
        NetworkAdapterData r = { str(p, "description"), str(p, "manufacturer"), str(p, "model"), str(p, "type"), str(p, "driver"),
            str(p, "driver_provider"), str(p, "driver_version"), 0, 0, 0, NULL, str(p, "mac") };
        cb(&r);
        break;
    }
    case K_NETWORK: {
        NetEventL2Data r;
        memset(&r, 0, sizeof r);
        r.event_type = num(p, "type");
        r.common = (NetEventCommonData){ str(p, "description"), str(p, "breadcrumb"), str(p, "mac"), str(p, "nic_type") };
        r.basic.mode = str(p, "mode");
        r.basic.frequency = (float)dbl(p, "frequency");
        r.basic.channel = num(p, "channel");
        r.basic.ssid = str(p, "ssid");
        r.stats = (NetEventDot11StatsData){ num(p, "rssi"), num(p, "signal_quality") };
        r.ip.ipv4_enabled = num(p, "ipv4_enabled");
        r.ip.ipv4_addresses = str(p, "ipv4_addresses");
        r.ip.ipv6_enabled = num(p, "ipv6_enabled");
        r.ip.ipv6_addresses = str(p, "ipv6_addresses");
        r.l2 = (NetEventL2StatsData){ u64(p, "rx_avg_bps"), u64(p, "rx_link_bps"), u64(p, "tx_avg_bps"), u64(p, "tx_link_bps") };
        cb(&r);
        break;
    }
    case K_DEVICE_PERF: {
        static DevicePerfEventData r;
        memset(&r, 0, sizeof r);
        r.cpu = (CpuUtilizationData){ (float)dbl(p, "cpu_user"), (float)dbl(p, "cpu_idle"), (float)dbl(p, "cpu_system"), (float)dbl(p, "cpu_total") };
        r.gpu_count = (uint32_t)num(p, "gpus");
        if (r.gpu_count > MAX_GPUS) r.gpu_count = MAX_GPUS;
        for (uint32_t i = 0; i < r.gpu_count; i++) {
            copy(r.gpus[i].model, sizeof r.gpus[i].model, stri(p, "gpu", i, "_model"));
            r.gpus[i].utilization = (uint32_t)dbli(p, "gpu", i, "_usage");
        }
        r.network = (NetworkUtilizationData){ (uint32_t)num(p, "in_errors"), (uint32_t)num(p, "out_errors") };
        r.disk = (DiskUtilizationData){ u64(p, "disk_reads"), u64(p, "disk_writes"), dbl(p, "disk_free_mb") };
        r.memory = (MemoryUtilizationData){ u64(p, "memory_committed"), (float)dbl(p, "paging"), (float)dbl(p, "memory_percent") };
        r.thermal.cpu_temperature = u64(p, "cpu_temperature");
        r.battery_count = (uint32_t)num(p, "batteries");
        if (r.battery_count > MAX_BATTERIES) r.battery_count = MAX_BATTERIES;
        for (uint32_t i = 0; i < r.battery_count; i++)
            r.batteries[i] = (BatteryUtilizationData){ (float)dbli(p, "battery", i, "_charge"), (float)dbli(p, "battery", i, "_discharge"),
                (uint64_t)dbli(p, "battery", i, "_capacity") };
        cb(&r);
        break;
    }
    }
}

static void handle_line(char *line)
{
    line[strcspn(line, "\r\n")] = '\0';
    while (isspace((unsigned char)*line)) line++;
    if (!*line || *line == '#') return;

    char *rest = line;
    while (*rest && !isspace((unsigned char)*rest)) rest++;
    if (*rest) *rest++ = '\0';

    for (int kind = 0; kind < K_COUNT; kind++) {
        if (strcmp(line, kind_names[kind]) == 0) {
            Pairs pairs;
            parse_pairs(rest, &pairs);
            dispatch(kind, &pairs);
            return;
        }
    }

    char message[160];
    snprintf(message, sizeof message, "Unknown event kind '%.100s'; line skipped.", line);
    collect_log(3, message);
}

/* ---- main loop ---- */

void initMainLoop(void)
{
    const char *events_path = getenv("LIBMACOSNATIVE_EVENTS");
    int fd = 0;
    if (events_path && *events_path) {
        /* The file may be created after the program starts. */
        while (!exit_requested && (fd = open(events_path, O_RDONLY)) < 0) usleep(100000);
    }

    char line[8192], chunk[4096];
    size_t used = 0;
    while (!exit_requested && fd >= 0) {
        struct pollfd pfd = { fd, POLLIN, 0 };
        if (poll(&pfd, 1, 100) <= 0) continue;
        ssize_t n = read(fd, chunk, sizeof chunk);
        if (n <= 0) {
            /* At the end of the input it waits for more, like tail -f. */
            usleep(100000);
            continue;
        }
        for (ssize_t i = 0; i < n && !exit_requested; i++) {
            if (used < sizeof line - 1) line[used++] = chunk[i];
            if (chunk[i] == '\n') {
                line[used] = '\0';
                handle_line(line);
                used = 0;
            }
        }
    }

    if (fd > 0) close(fd);
    exit_requested = 0;
}

void exitMainLoop(void)
{
    exit_requested = 1;
}

/* ---- device facts of this host ---- */

int getDeviceInfo(DeviceInfo *info)
{
    struct utsname u;
    memset(info, 0, sizeof *info);
    if (uname(&u) != 0) return 0;
    copy(info->vendor, sizeof info->vendor, u.sysname);
    copy(info->model, sizeof info->model, u.machine);
    copy(info->system_type, sizeof info->system_type, u.machine);
    copy(info->processor, sizeof info->processor, u.machine);
    copy(info->serial, sizeof info->serial, "Not Available");
    gethostname(info->computer_name, sizeof info->computer_name - 1);

    FILE *f = fopen("/proc/cpuinfo", "r");
    char line[512];
    while (f && fgets(line, sizeof line, f)) {
        char *colon = strchr(line, ':');
        if (colon && strncmp(line, "model name", 10) == 0) {
            colon += 2;
            colon[strcspn(colon, "\n")] = '\0';
            copy(info->processor, sizeof info->processor, colon);
            break;
        }
    }
    if (f) fclose(f);

    f = fopen("/etc/machine-id", "r");
    if (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = '\0';
        copy(info->serial, sizeof info->serial, line);
    }
    if (f) fclose(f);

    struct sysinfo si;
    if (sysinfo(&si) == 0) info->memory_bytes = (uint64_t)si.totalram * si.mem_unit;
    return 1;
}

/* Boot time in milliseconds since the epoch. */
int getBootTime(uint64_t *time)
{
    struct sysinfo si;
    if (sysinfo(&si) != 0) return 0;
    *time = now_millis() - (uint64_t)si.uptime * 1000;
    return 1;
}

/* This host keeps no record of the last shutdown. */
int getShutdownTime(uint64_t *time)
{
    *time = 0;
    return 0;
}
