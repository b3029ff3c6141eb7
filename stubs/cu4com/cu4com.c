/*
 * Stand-in for the antenna maker's native comlib (the ObnevanApi* C entry points that
 * RalroNex.Services.Cu4ComLib imports from "cu4com") and for the antenna behind it, which are
 * not available here. It opens no socket: the "antenna" lives in this library. It keeps the
 * antenna settings, answers connect/ping/battery/SD-card/GNSS calls, and while measuring hands
 * out traces on the set trigger (time, wheel or key). The samples are computed: a direct wave,
 * a flat layer and a few buried point objects, whose reflections form hyperbolas over the trace
 * number. Every trace of the last run stays "on the SD card" and SyncTraces replays it.
 * InitializeWifi restarts the unit's Wi-Fi: the link drops and Connect is refused until the
 * unit is back, WIFI_RESTART_S seconds later.
 *
 * Structs match the sequential C# structs in Cu4ComLib.cs field by field.
 *
 * Environment (all optional):
 *   CU4COM_SPEED=m/s        simulated walking speed for the time and wheel triggers (0.5)
 *   CU4COM_DROP_EVERY=N     every Nth live trace is lost on the link (kept for sync)
 *   CU4COM_MODEL=model,type antenna model codes (15,44 = GX450; 17,53 = EL Core)
 *   CU4COM_OFF=1            the antenna is switched off: Connect times out
 *   CU4COM_DEBUG=1          print each call to stderr
 */

#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define API __attribute__((visibility("default")))

/* ---- status codes (CU4ComStatus) ---- */
#define DATACOLLECT_OK 0
#define DATACOLLECT_ERROR_DATA_EMPTY (-1)
#define DATACOLLECT_ERROR_NOTCONNECTED (-2)
#define DATACOLLECT_ERROR_TIMEOUT (-3)
#define DATACOLLECT_ERROR_REPEATEDCALLS (-4)
#define DATACOLLECT_ERROR_MISSING_TRACE (-5)
#define DATACOLLECT_ERROR_PARAMETER (-8)
#define DATACOLLECT_ERROR_NOTINITIALIZED (-9)
#define DATACOLLECT_ERROR_OVERFLOW (-10)
#define DATACOLLECT_WARN_NOT_ACTIVATED 1
#define DATACOLLECT_WARN_STATUS_BUSY 2
#define DATACOLLECT_WARN_NOT_SUPPORTED 4

#define POLL_TRACEDATA 0x01
#define POLL_ADDITIONALDATA 0x02
#define POLL_ERROR 0x04

/* additional data element ids (V2AdditionalDataId, ELEM_V2_ID_INDEX) */
#define ID_LONGPOS 1
#define ID_DISTANCE_METER 2
#define ID_TICS_1MS 3
#define ID_ANTGNDATA 4
#define ID_PPS_TIME 6
#define ID_BATTERY_BANK 16
#define ID_BATTERY_BANK_CAPACITY 17
#define ID_BATTERY_BANK_AVG_REM 18
#define ID_BATTERY_BANK_TEMP 19

/* SyncStates */
#define SYNC_NOTSET 0
#define SYNC_SYNC 2
#define SYNC_READY 3
#define SYNC_FINISHED 4
#define SYNC_FINISHED_ERROR 5

#define TRIG_TIME 0
#define TRIG_WHEEL 1
#define TRIG_KEY 2

#define MODEL_ELCORE 17

/* Seconds a unit restarting its Wi-Fi is away. The app declares the link lost only after 5 s
   of failed pings, so the unit must still be away then for the app to see the drop. */
#define WIFI_RESTART_S 8.0

/* ---- structs shared with C# ---- */
typedef struct {
    uint32_t monitorid;
    uint32_t antennaid;
    uint32_t model;
    uint32_t type;
    uint32_t mcu;
    uint32_t usa_fpga;
    uint32_t usa_mcu;
    uint32_t fpga;
    uint32_t permission;
    uint32_t sd_card_enable;
    uint32_t trigType;
    uint16_t trig_dir;              /* a C# char */
    int32_t trigCondition;
    double wheelCalibr;
    double distInterval;
    float timeInterval;
    uint32_t antennaSeparation;
    uint32_t delayAdjValue;
    uint32_t usa_nsamples;
    uint32_t reprate;
    uint32_t reprateDiv;
    uint32_t mcu_freq;
    uint32_t adc_freq;
    uint32_t zerolevel;
    uint32_t signalPosition;
    uint32_t clippedsamples;
    uint32_t runs;
    uint32_t autostack;
    uint32_t nstacks;
    uint32_t filesamples;
} AntennaProp;

typedef struct {
    uint32_t traceNr;
    uint32_t nSamples;
} TraceDataRecord;

typedef struct {
    int32_t elemId;
    uint32_t nValues;
} AddDataRecord;

typedef struct {
    int32_t value1;
    uint32_t value2;
} CollectErrorMsg;

typedef struct {
    uint32_t inPkg, inData, inBadAddress, inBadPort, inBadProto, inBadBlockSize, inGoodPkg,
        inFirstFrame, inIncomplMessage, inWrongPkgnum, inRespPkg, inRespPkgErr,
        respPkgLastPCPkgnr, lastPkgnr, lastCmd;
} TraficData;

/* ---- state ---- */
#define TRACE_QUEUE 1024
#define ADD_QUEUE 512
#define ADD_WORDS 32
#define ERR_QUEUE 64

typedef struct {
    int32_t elemId;
    uint32_t n;
    uint32_t data[ADD_WORDS];
} AddRec;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int g_ready;
static int g_debug;
static int g_off;
static double g_speed = 0.5;
static unsigned g_drop_every;
static double g_t0;

static char g_ip[64];
static int g_initialised;
static int g_connected;
static double g_wifi_back;          /* Connect is refused until this time (Wi-Fi restart) */
static int g_activated = 1;
static int g_test_pattern;
static int g_acq_filter;
static AntennaProp g_p;
static TraficData g_traffic;

static int g_gps_mode;
static double g_gps_since;
static double g_last_gga = -10.0;
static double g_pos_x;              /* metres walked in the current run */

static int g_measuring;
static double g_meas_start;
static uint32_t g_produced;         /* traces triggered in the current run */
static uint32_t g_stored;           /* traces on the SD card (last run) */
static uint32_t g_status_sec;
static uint32_t g_wheel_ticks;
static double g_run_dx = 0.025;     /* metres between traces of the stored run */

static uint32_t g_tq[TRACE_QUEUE];
static unsigned g_tq_head, g_tq_count;
static AddRec g_aq[ADD_QUEUE];
static unsigned g_aq_head, g_aq_count;
static CollectErrorMsg g_eq[ERR_QUEUE];
static unsigned g_eq_head, g_eq_count;

static int g_has_preview;
static uint32_t g_preview_nr;

static int g_sync_state;
static int g_sync_running;
static int g_sync_abort;
static uint32_t g_reads;            /* traces read, for sync progress */

static int g_up_active;
static double g_up_start, g_up_duration;
static int g_up_error;
static int g_up_progress;

/* ---- helpers ---- */
static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (double)ts.tv_sec + ts.tv_nsec / 1e9;
}

static void sleep_ms(int ms)
{
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L };
    nanosleep(&ts, NULL);
}

static void dbg(const char *fmt, ...)
{
    if (!g_debug)
        return;
    va_list ap;
    va_start(ap, fmt);
    fprintf(stderr, "cu4com: ");
    vfprintf(stderr, fmt, ap);
    fprintf(stderr, "\n");
    va_end(ap);
}

static void set_defaults(void)
{
    memset(&g_p, 0, sizeof g_p);
    g_p.monitorid = 1;
    g_p.antennaid = 12345678;
    g_p.model = 15;                 /* GX */
    g_p.type = 44;                  /* GX450 */
    g_p.mcu = 0x0005143C;           /* firmware 5180 in the low word */
    g_p.usa_fpga = 0x00010002;
    g_p.usa_mcu = 0x00010005;
    g_p.fpga = 0x00020003;
    g_p.permission = 1;
    g_p.sd_card_enable = 1;
    g_p.trigType = TRIG_TIME;
    g_p.trig_dir = 1;
    g_p.trigCondition = 13;
    g_p.wheelCalibr = 508.0;
    g_p.distInterval = 13 / 508.0;
    g_p.timeInterval = 0.0f;        /* the app sets its default when this is 0 */
    g_p.antennaSeparation = 180;
    g_p.delayAdjValue = 0;
    g_p.usa_nsamples = 1536;
    g_p.reprate = 100000;
    g_p.reprateDiv = 1;
    g_p.mcu_freq = 48000000;
    g_p.adc_freq = 320000;          /* with 32 runs: 10240 MHz sampling */
    g_p.zerolevel = 30;
    g_p.signalPosition = 65535 - 10;
    g_p.clippedsamples = 16;
    g_p.runs = 32;
    g_p.autostack = 1;
    g_p.nstacks = 0;
    g_p.filesamples = 1520;
}

static void ensure_ready(void)
{
    if (g_ready)
        return;
    g_ready = 1;
    g_t0 = now_s();
    set_defaults();
    const char *s;
    if ((s = getenv("CU4COM_DEBUG")) && *s && *s != '0')
        g_debug = 1;
    if ((s = getenv("CU4COM_OFF")) && *s && *s != '0')
        g_off = 1;
    if ((s = getenv("CU4COM_SPEED")) && atof(s) > 0)
        g_speed = atof(s);
    if ((s = getenv("CU4COM_DROP_EVERY")) && atoi(s) > 1)
        g_drop_every = (unsigned)atoi(s);
    if ((s = getenv("CU4COM_MODEL"))) {
        unsigned m, t;
        if (sscanf(s, "%u,%u", &m, &t) == 2) {
            g_p.model = m;
            g_p.type = t;
        }
    }
}

/* One command packet to the unit and its answer. */
static void count_cmd(uint32_t cmd, int ok)
{
    g_traffic.lastCmd = cmd;
    g_traffic.lastPkgnr++;
    g_traffic.inPkg++;
    g_traffic.inRespPkg++;
    if (ok)
        g_traffic.inGoodPkg++;
    else
        g_traffic.inRespPkgErr++;
    g_traffic.respPkgLastPCPkgnr = g_traffic.lastPkgnr;
}

static void count_data(void)
{
    g_traffic.inPkg++;
    g_traffic.inData++;
    g_traffic.inGoodPkg++;
}

static int is_elcore(void) { return g_p.model == MODEL_ELCORE; }

/* Battery pack voltage: a slow drain from 12.1 V over the library's lifetime. */
static double battery_volts(void)
{
    double v = 12.1 - 0.004 * (now_s() - g_t0) / 60.0;
    return v < 9.0 ? 9.0 : v;
}

static uint32_t ms_counter(void)
{
    return (uint32_t)(uint64_t)((now_s() - g_t0) * 1000.0);
}

static void push_error(int32_t code, uint32_t detail)
{
    if (g_eq_count == ERR_QUEUE)
        return;
    g_eq[(g_eq_head + g_eq_count) % ERR_QUEUE] = (CollectErrorMsg){ code, detail };
    g_eq_count++;
}

static void push_add(int32_t id, const uint32_t *data, uint32_t n)
{
    if (n > ADD_WORDS)
        n = ADD_WORDS;
    if (g_aq_count == ADD_QUEUE) {
        g_aq_head = (g_aq_head + 1) % ADD_QUEUE;
        g_aq_count--;
    }
    AddRec *r = &g_aq[(g_aq_head + g_aq_count) % ADD_QUEUE];
    r->elemId = id;
    r->n = n;
    memset(r->data, 0, sizeof r->data);
    memcpy(r->data, data, n * sizeof(uint32_t));
    g_aq_count++;
}

/* Returns the trace number pushed out of a full queue, or 0. */
static uint32_t push_trace(uint32_t nr)
{
    uint32_t lost = 0;
    if (g_tq_count == TRACE_QUEUE) {
        lost = g_tq[g_tq_head];
        g_tq_head = (g_tq_head + 1) % TRACE_QUEUE;
        g_tq_count--;
    }
    g_tq[(g_tq_head + g_tq_count) % TRACE_QUEUE] = nr;
    g_tq_count++;
    return lost;
}

static void push_gga(void)
{
    double lat = 59.3293, lon = 18.0686;
    lon += g_pos_x / (111320.0 * cos(lat * M_PI / 180.0));
    time_t t = time(NULL);
    struct tm tm;
    gmtime_r(&t, &tm);
    double alat = fabs(lat), alon = fabs(lon);
    int dlat = (int)alat, dlon = (int)alon;
    char body[96], text[ADD_WORDS * 4];
    snprintf(body, sizeof body, "GPGGA,%02d%02d%02d.00,%02d%08.5f,%c,%03d%08.5f,%c,1,09,0.9,25.0,M,24.0,M,,",
             tm.tm_hour, tm.tm_min, tm.tm_sec, dlat, (alat - dlat) * 60.0, lat >= 0 ? 'N' : 'S',
             dlon, (alon - dlon) * 60.0, lon >= 0 ? 'E' : 'W');
    unsigned char cs = 0;
    for (const char *c = body; *c; c++)
        cs ^= (unsigned char)*c;
    memset(text, 0, sizeof text);
    snprintf(text, sizeof text, "$%s*%02X\r\n", body, cs);
    uint32_t words[ADD_WORDS];
    memcpy(words, text, sizeof words);
    push_add(ID_ANTGNDATA, words, (uint32_t)((strlen(text) + 4) / 4));
    g_last_gga = now_s();
}

/* Records the unit sends once a second while measuring. */
static void push_status(void)
{
    if (is_elcore()) {
        uint32_t d[2] = { 1, (uint32_t)(battery_volts() * 1000.0) & 0xFFFF };
        push_add(ID_BATTERY_BANK, d, 2);
        if (g_status_sec % 5 == 0) {
            double frac = (battery_volts() - 9.5) / (12.25 - 9.5);
            uint32_t cap[2] = { 1, (uint32_t)(6600 * (frac < 0 ? 0 : frac)) };
            uint32_t rem[2] = { 1, (uint32_t)(290 * (frac < 0 ? 0 : frac)) };
            uint32_t temp[2] = { 1, 3011 };
            push_add(ID_BATTERY_BANK_CAPACITY, cap, 2);
            push_add(ID_BATTERY_BANK_AVG_REM, rem, 2);
            push_add(ID_BATTERY_BANK_TEMP, temp, 2);
        }
    } else {
        /* battery reference reading; the app scales it to volts */
        uint32_t vref = (uint32_t)(battery_volts() / (4.8297877 * 0.00080566405) * 16.0 / 100.0);
        uint32_t d[1] = { vref };
        push_add(ID_LONGPOS, d, 1);
    }
    if (g_gps_mode >= 1)
        push_gga();
    if (g_gps_mode == 2 && is_elcore()) {
        uint64_t gps = (uint64_t)time(NULL) - 315964800ULL + 18;
        uint32_t d[5] = { g_produced, (uint32_t)(gps % 604800), (uint32_t)(gps / 604800), 0, 18 };
        push_add(ID_PPS_TIME, d, 5);
    }
}

static void trigger_trace(void)
{
    uint32_t nr = ++g_produced;
    g_stored = nr;
    g_pos_x = (nr - 1) * g_run_dx;
    if (g_drop_every && nr % g_drop_every == 0) {
        dbg("trace %u lost on the link", nr);
        return;
    }
    uint32_t lost = push_trace(nr);
    if (lost)
        push_error(DATACOLLECT_ERROR_OVERFLOW, lost);
    uint32_t tics[2] = { nr, ms_counter() };
    push_add(ID_TICS_1MS, tics, 2);
    if (g_p.trigType == TRIG_WHEEL) {
        uint32_t ticks = (uint32_t)((nr - 1) * (uint32_t)g_p.trigCondition);
        uint32_t d[1] = { g_p.trig_dir == 1 ? ticks : UINT32_MAX - ticks };
        push_add(ID_DISTANCE_METER, d, 1);
    }
}

/* Brings the running measurement up to now: the traces and status records that are due. */
static void advance(void)
{
    if (!g_measuring)
        return;
    double el = now_s() - g_meas_start;
    uint64_t due = g_produced;
    if (g_p.trigType == TRIG_TIME && g_p.timeInterval > 0) {
        due = (uint64_t)(el / g_p.timeInterval) + 1;
    } else if (g_p.trigType == TRIG_WHEEL && g_p.trigCondition > 0) {
        g_wheel_ticks = (uint32_t)(g_p.wheelCalibr * g_speed * el);
        due = g_wheel_ticks / (uint32_t)g_p.trigCondition + 1;
    }
    while (g_produced < due)
        trigger_trace();
    while (g_status_sec < (uint32_t)el) {
        g_status_sec++;
        push_status();
    }
}

/* ---- the radar: samples of one trace ---- */
static double ricker(double f_ghz, double t_ns)
{
    double a = M_PI * f_ghz * t_ns;
    a *= a;
    return (1.0 - 2.0 * a) * exp(-a);
}

static double centre_freq_ghz(void)
{
    switch (g_p.type) {
    case 41: case 50: case 1: return 0.08;
    case 42: case 51: return 0.16;
    case 44: case 53: return 0.45;
    case 47: case 52: return 0.6;
    case 46: case 48: case 49: return 0.75;
    default: return 0.45;
    }
}

static double noise(uint32_t nr, uint32_t i)
{
    uint32_t h = nr * 2654435761u ^ (i + 0x9E3779B9u) * 2246822519u;
    h ^= h >> 15;
    h *= 2246822519u;
    h ^= h >> 13;
    h *= 3266489917u;
    h ^= h >> 16;
    return (h / 4294967295.0) * 2.0 - 1.0;
}

static void make_trace(uint32_t nr, double x, int32_t *out, uint32_t n)
{
    if (g_test_pattern) {
        for (uint32_t i = 0; i < n; i++)
            out[i] = (int32_t)(((i + nr) % 256) * 65536) - 8388608;
        return;
    }
    /* objects repeat every 12 m along the profile: {position m, depth m} */
    static const double objects[][2] = { { 2.5, 0.6 }, { 5.0, 1.2 }, { 8.0, 0.4 }, { 10.0, 1.8 } };
    const double period = 12.0, v = 0.1 /* m/ns */, layer = 2.5, amp = 1.0e8;
    double runs = g_p.runs ? g_p.runs : 1;
    double f_mhz = g_p.adc_freq / 1000.0 * runs;
    double dt = f_mhz > 0 ? 1000.0 / f_mhz : 0.1;       /* ns per sample */
    int spd = 65535 - (int)g_p.signalPosition;
    if (spd < 0)
        spd = 0;
    /* the direct wave sits at acquisition sample 376; signal position and clipped samples
       cut that many samples off the front */
    double i0 = 376.0 - ((double)spd * runs + g_p.clippedsamples);
    double t0 = i0 * dt;
    double fc = centre_freq_ghz();
    double bg = g_acq_filter ? 0.03 : 1.0;              /* the unit's background removal */
    double stacks = g_p.nstacks > 1 ? g_p.nstacks : 1;
    double xm = fmod(x, period);
    for (uint32_t i = 0; i < n; i++) {
        double t = i * dt;
        double s = bg * (ricker(fc, t - t0) - 0.3 * ricker(fc, t - t0 - 1.5 / fc));
        double tl = 2.0 * layer / v;
        s += bg * 0.15 * exp(-tl / 35.0) * ricker(fc, t - t0 - tl);
        for (unsigned k = 0; k < sizeof objects / sizeof objects[0]; k++) {
            double dx = xm - objects[k][0];
            if (dx > period / 2)
                dx -= period;
            if (dx < -period / 2)
                dx += period;
            double z = objects[k][1];
            double r = sqrt(z * z + dx * dx);
            double tr = 2.0 * r / v;
            double c = z / r;
            s += 0.35 * c * c * exp(-tr / 35.0) * ricker(fc, t - t0 - tr);
        }
        s += 0.002 * noise(nr, i) / sqrt(stacks);
        out[i] = (int32_t)lrint(s * amp);
    }
}

/* ---- API ---- */
#define LOCK() do { pthread_mutex_lock(&g_lock); ensure_ready(); } while (0)
#define UNLOCK() pthread_mutex_unlock(&g_lock)

/* Common checks for a command to the unit; returns 0 to go on. */
static int cmd_check(uint32_t cmd, const char *name, int idle_only)
{
    dbg("%s", name);
    if (!g_initialised)
        return DATACOLLECT_ERROR_NOTINITIALIZED;
    if (!g_connected)
        return DATACOLLECT_ERROR_NOTCONNECTED;
    advance();
    if (idle_only && g_measuring) {
        count_cmd(cmd, 0);
        return DATACOLLECT_WARN_STATUS_BUSY;
    }
    count_cmd(cmd, 1);
    return 0;
}

API const char *ObnevanApiGetComLibVersion(void)
{
    return "cu4com stand-in 1.0.0";
}

API int ObnevanApiInitComLib(const char *ip)
{
    LOCK();
    dbg("InitComLib(%s)", ip ? ip : "");
    int r = DATACOLLECT_ERROR_PARAMETER;
    if (ip && *ip && strlen(ip) < sizeof g_ip) {
        strcpy(g_ip, ip);
        g_initialised = 1;
        g_connected = 0;
        r = DATACOLLECT_OK;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiConnect(void)
{
    LOCK();
    dbg("Connect");
    int r;
    if (!g_initialised)
        r = DATACOLLECT_ERROR_NOTINITIALIZED;
    else if (g_off || now_s() < g_wifi_back)
        r = DATACOLLECT_ERROR_TIMEOUT;
    else {
        g_connected = 1;
        g_traffic.inFirstFrame++;
        count_cmd(1, 1);
        r = DATACOLLECT_OK;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiGetUnitVersion(uint32_t *v1, uint32_t *v2)
{
    LOCK();
    int r = cmd_check(2, "GetUnitVersion", 0);
    if (!r) {
        if (v1) *v1 = g_p.mcu;
        if (v2) *v2 = g_p.fpga;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiLastError(uint32_t *send, uint32_t *recv)
{
    LOCK();
    if (send) *send = 0;
    if (recv) *recv = g_traffic.inRespPkgErr;
    UNLOCK();
    return DATACOLLECT_OK;
}

API int ObnevanApiReadSettings(AntennaProp *p)
{
    LOCK();
    int r = cmd_check(3, "ReadSettings", 1);
    if (!r && p)
        *p = g_p;
    UNLOCK();
    return p ? r : DATACOLLECT_ERROR_PARAMETER;
}

API int ObnevanApiSetTrigTypeKey(void)
{
    LOCK();
    int r = cmd_check(4, "SetTrigTypeKey", 1);
    if (!r)
        g_p.trigType = TRIG_KEY;
    UNLOCK();
    return r;
}

API int ObnevanApiDoTrigKey(void)
{
    LOCK();
    int r = cmd_check(5, "DoTrigKey", 0);
    if (!r && g_measuring && g_p.trigType == TRIG_KEY)
        trigger_trace();
    UNLOCK();
    return r;
}

API int ObnevanApiSetTrigTypeTime(float t)
{
    LOCK();
    int r = cmd_check(6, "SetTrigTypeTime", 1);
    if (!r) {
        if (!(t > 0.0f && t <= 60.0f))
            r = DATACOLLECT_ERROR_PARAMETER;
        else {
            g_p.trigType = TRIG_TIME;
            g_p.timeInterval = t;
        }
    }
    UNLOCK();
    return r;
}

API int ObnevanApiSetTrigtypeWheel(int32_t res, double calibr, float interval, int32_t dir, double *dist)
{
    LOCK();
    int r = cmd_check(7, "SetTrigtypeWheel", 1);
    if (!r) {
        if (res <= 0 || !(calibr > 0) || !(interval > 0) || !dist)
            r = DATACOLLECT_ERROR_PARAMETER;
        else {
            long ticks = lround(interval * calibr);
            if (ticks < 1)
                ticks = 1;
            g_p.trigType = TRIG_WHEEL;
            g_p.wheelCalibr = calibr;
            g_p.trigCondition = (int32_t)ticks;
            g_p.distInterval = ticks / calibr;
            g_p.trig_dir = (uint16_t)dir;
            *dist = g_p.distInterval;
        }
    }
    UNLOCK();
    return r;
}

API int ObnevanApiSetFileSamples(int32_t n)
{
    LOCK();
    int r = cmd_check(8, "SetFileSamples", 1);
    if (!r) {
        if (n < 1 || (uint32_t)n > g_p.usa_nsamples)
            r = DATACOLLECT_ERROR_PARAMETER;
        else
            g_p.filesamples = (uint32_t)n;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiSetZeroLevel(int32_t z)
{
    LOCK();
    int r = cmd_check(9, "SetZeroLevel", 1);
    if (!r) {
        if (z < 0 || (uint32_t)z >= g_p.filesamples)
            r = DATACOLLECT_ERROR_PARAMETER;
        else
            g_p.zerolevel = (uint32_t)z;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiConfigureAntenna(uint32_t nsamples, uint32_t runs, uint32_t clipped, uint32_t files)
{
    LOCK();
    int r = cmd_check(10, "ConfigureAntenna", 1);
    if (!r) {
        if (nsamples < 100 || nsamples >= 4096 || runs < 1 || nsamples % runs != 0 || clipped >= runs ||
            files < 1 || clipped + files > nsamples)
            r = DATACOLLECT_ERROR_PARAMETER;
        else {
            g_p.usa_nsamples = nsamples;
            g_p.runs = runs;
            g_p.clippedsamples = clipped;
            g_p.filesamples = files;
        }
    }
    UNLOCK();
    return r;
}

API int ObnevanApiConfigureAntennaProperties(void)
{
    LOCK();
    int r = cmd_check(11, "ConfigureAntennaProperties", 1);
    UNLOCK();
    return r;
}

API int ObnevanApiSetStack(uint32_t stacks, int32_t autostack)
{
    LOCK();
    int r = cmd_check(12, "SetStack", 1);
    if (!r) {
        if (stacks > 1024)
            r = DATACOLLECT_ERROR_PARAMETER;
        else {
            g_p.nstacks = stacks;
            g_p.autostack = autostack ? 1 : 0;
        }
    }
    UNLOCK();
    return r;
}

API int ObnevanApiSetDelayAdjValue(uint32_t v)
{
    LOCK();
    int r = cmd_check(13, "SetDelayAdjValue", 1);
    if (!r) {
        if (v > 2000)
            r = DATACOLLECT_ERROR_PARAMETER;
        else
            g_p.delayAdjValue = v;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiSetAntennaSeparation(uint32_t v)
{
    LOCK();
    int r = cmd_check(14, "SetAntennaSeparation", 1);
    if (!r)
        g_p.antennaSeparation = v;
    UNLOCK();
    return r;
}

API int ObnevanApiSetAntennaModel(uint32_t model, uint32_t type)
{
    LOCK();
    int r = cmd_check(15, "SetAntennaModel", 1);
    if (!r) {
        g_p.model = model;
        g_p.type = type;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiSetSignalPosition(uint32_t v)
{
    LOCK();
    int r = cmd_check(16, "SetSignalPosition", 1);
    if (!r) {
        if (v > 65535)
            r = DATACOLLECT_ERROR_PARAMETER;
        else
            g_p.signalPosition = 65535 - v;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiSetAntennaId(uint32_t id)
{
    LOCK();
    int r = cmd_check(17, "SetAntennaId", 1);
    if (!r) {
        if (id == 0 || id > 99999999)
            r = DATACOLLECT_ERROR_PARAMETER;
        else
            g_p.antennaid = id;
    }
    UNLOCK();
    return r;
}

/* The unit restarts its Wi-Fi for pairing, which drops the link; it takes a Connect again
   once it is back. */
API int ObnevanApiInitializeWifi(void)
{
    LOCK();
    int r = cmd_check(18, "InitializeWifi", 1);
    if (!r) {
        g_connected = 0;
        g_wifi_back = now_s() + WIFI_RESTART_S;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiEnableAcqFilter(int32_t on)
{
    LOCK();
    int r = cmd_check(19, "EnableAcqFilter", 0);
    if (!r)
        g_acq_filter = on ? 1 : 0;
    UNLOCK();
    return r;
}

API int ObnevanApiSetTestPattern(int32_t on)
{
    LOCK();
    int r = cmd_check(20, "SetTestPattern", 1);
    if (!r)
        g_test_pattern = on ? 1 : 0;
    UNLOCK();
    return r;
}

API void ObnevanApiSetComlibDebug(int32_t on)
{
    LOCK();
    g_debug = on ? 1 : 0;
    UNLOCK();
}

API int ObnevanApiBatteryCmd(float *voltage)
{
    LOCK();
    int r = cmd_check(21, "BatteryCmd", 0);
    if (!r && voltage)
        *voltage = (float)battery_volts();
    UNLOCK();
    return r;
}

/* Smart battery banks: slot 1 holds a pack, slot 2 is empty. */
API int ObnevanApiReadBattery(uint32_t slot, uint32_t type, int32_t *value)
{
    LOCK();
    int r = cmd_check(22, "ReadBattery", 0);
    if (!r) {
        if (!value || slot < 1 || slot > 2 || type > 8)
            r = DATACOLLECT_ERROR_PARAMETER;
        else if (!is_elcore())
            r = DATACOLLECT_WARN_NOT_SUPPORTED;
        else if (slot == 2)
            *value = type == 0 ? 0 : 0xFFFF;
        else {
            double v = battery_volts();
            double frac = (v - 9.5) / (12.25 - 9.5);
            if (frac < 0)
                frac = 0;
            static const int32_t fixed[] = { 0, 850, 0, 0, 3011, 37, 1234, 6600, 12000 };
            switch (type) {
            case 0: *value = (int32_t)(v * 1000.0); break;
            case 2: *value = (int32_t)(6600 * frac); break;
            case 3: *value = (int32_t)(290 * frac); break;
            default: *value = fixed[type]; break;
            }
        }
    }
    UNLOCK();
    return r;
}

API int ObnevanApiEnableGPS(int32_t mode)
{
    LOCK();
    int r = cmd_check(23, "EnableGPS", 0);
    if (!r) {
        if (mode < 0 || mode > 2)
            r = DATACOLLECT_ERROR_PARAMETER;
        else if (mode == 2 && !is_elcore())
            r = DATACOLLECT_WARN_NOT_SUPPORTED;
        else {
            if (mode != g_gps_mode)
                g_gps_since = now_s();
            g_gps_mode = mode;
        }
    }
    UNLOCK();
    return r;
}

/* The receiver gives one GGA a second; it arrives as additional data on the next Poll. */
API int ObnevanApiGetGPSData(void)
{
    LOCK();
    int r = cmd_check(24, "GetGPSData", 0);
    if (!r && g_gps_mode >= 1 && now_s() - g_last_gga >= 1.0)
        push_gga();
    UNLOCK();
    return r;
}

API int ObnevanApiGetPPSLocked(uint32_t *lock)
{
    LOCK();
    int r = cmd_check(25, "GetPPSLocked", 0);
    if (!r) {
        if (!lock)
            r = DATACOLLECT_ERROR_PARAMETER;
        else if (!is_elcore())
            r = DATACOLLECT_WARN_NOT_SUPPORTED;
        else
            *lock = (g_gps_mode >= 1 && now_s() - g_gps_since >= 3.0) ? 1 : 0;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiPing(int32_t wait)
{
    (void)wait;
    LOCK();
    int r = cmd_check(26, "Ping", 0);
    UNLOCK();
    return r;
}

API int ObnevanApiSetSDCard(int32_t on, int32_t *resp)
{
    LOCK();
    int r = cmd_check(27, "SetSDCard", 1);
    if (!r) {
        g_p.sd_card_enable = on ? 1 : 0;
        if (resp)
            *resp = 0;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiStartMeasurement(void)
{
    LOCK();
    int r = cmd_check(28, "StartMeasurement", 0);
    if (!r && !g_activated)
        r = DATACOLLECT_WARN_NOT_ACTIVATED;
    if (!r) {
        g_tq_count = g_aq_count = g_eq_count = 0;
        g_has_preview = 0;
        g_produced = g_stored = 0;
        g_status_sec = 0;
        g_wheel_ticks = 0;
        g_pos_x = 0;
        if (g_p.trigType == TRIG_WHEEL)
            g_run_dx = g_p.distInterval;
        else if (g_p.trigType == TRIG_TIME)
            g_run_dx = g_speed * g_p.timeInterval;
        else
            g_run_dx = 0.1;
        g_sync_state = SYNC_NOTSET;
        g_meas_start = now_s();
        g_measuring = 1;
        advance();
    }
    UNLOCK();
    return r;
}

API int ObnevanApiStopMeasurement(void)
{
    LOCK();
    int r = cmd_check(29, "StopMeasurement", 0);
    if (!r)
        g_measuring = 0;
    UNLOCK();
    return r;
}

API int ObnevanApiActivateAntenna(void)
{
    LOCK();
    int r = cmd_check(30, "ActivateAntenna", 0);
    if (!r)
        g_activated = 1;
    UNLOCK();
    return r;
}

API int ObnevanApiPoll(void)
{
    LOCK();
    int r;
    if (!g_initialised || !g_connected)
        r = DATACOLLECT_ERROR_DATA_EMPTY;
    else {
        advance();
        r = (g_tq_count ? POLL_TRACEDATA : 0) | (g_aq_count ? POLL_ADDITIONALDATA : 0) |
            (g_eq_count ? POLL_ERROR : 0);
    }
    UNLOCK();
    return r;
}

API int ObnevanApiGetTrace(int32_t *idx, int32_t *idx_max)
{
    LOCK();
    int r = cmd_check(31, "GetTrace", 1);
    if (!r) {
        g_preview_nr++;
        g_has_preview = 1;
        if (idx) *idx = (int32_t)g_preview_nr;
        if (idx_max) *idx_max = (int32_t)g_stored;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiReadTraceData(TraceDataRecord *rec, int32_t *samples, int32_t max_samples)
{
    LOCK();
    int r = DATACOLLECT_OK;
    if (!rec || !samples || max_samples <= 0)
        r = DATACOLLECT_ERROR_PARAMETER;
    else if (!g_connected)
        r = DATACOLLECT_ERROR_NOTCONNECTED;
    else {
        advance();
        uint32_t n = g_p.filesamples < (uint32_t)max_samples ? g_p.filesamples : (uint32_t)max_samples;
        if (g_tq_count) {
            uint32_t nr = g_tq[g_tq_head];
            g_tq_head = (g_tq_head + 1) % TRACE_QUEUE;
            g_tq_count--;
            make_trace(nr, (nr - 1) * g_run_dx, samples, n);
            rec->traceNr = nr;
            rec->nSamples = n;
            g_reads++;
            count_data();
        } else if (g_has_preview) {
            g_has_preview = 0;
            make_trace(0x80000000u + g_preview_nr, 0.0, samples, n);
            rec->traceNr = 0;
            rec->nSamples = n;
            count_data();
        } else
            r = DATACOLLECT_ERROR_DATA_EMPTY;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiReadAdditionalDataRec(AddDataRecord *rec, uint32_t *data, int32_t max_words)
{
    LOCK();
    int r = DATACOLLECT_OK;
    if (!rec || !data || max_words <= 0)
        r = DATACOLLECT_ERROR_PARAMETER;
    else if (!g_connected)
        r = DATACOLLECT_ERROR_NOTCONNECTED;
    else if (!g_aq_count)
        r = DATACOLLECT_ERROR_DATA_EMPTY;
    else {
        AddRec *a = &g_aq[g_aq_head];
        uint32_t n = a->n < (uint32_t)max_words ? a->n : (uint32_t)max_words;
        memcpy(data, a->data, n * sizeof(uint32_t));
        rec->elemId = a->elemId;
        rec->nValues = n;
        g_aq_head = (g_aq_head + 1) % ADD_QUEUE;
        g_aq_count--;
        count_data();
    }
    UNLOCK();
    return r;
}

API int ObnevanApiReadErrorMsg(CollectErrorMsg *msg)
{
    LOCK();
    int r = DATACOLLECT_OK;
    if (!msg)
        r = DATACOLLECT_ERROR_PARAMETER;
    else if (!g_eq_count)
        r = DATACOLLECT_ERROR_DATA_EMPTY;
    else {
        *msg = g_eq[g_eq_head];
        g_eq_head = (g_eq_head + 1) % ERR_QUEUE;
        g_eq_count--;
    }
    UNLOCK();
    return r;
}

API void ObnevanApiGetTraficData(TraficData *d)
{
    LOCK();
    if (d)
        *d = g_traffic;
    UNLOCK();
}

/* ---- sync: replay of stored traces ---- */
API int ObnevanApiInitSync(void)
{
    LOCK();
    int r = cmd_check(32, "InitSync", 1);
    if (!r && !g_sync_running)
        g_sync_state = SYNC_READY;
    UNLOCK();
    return r;
}

API int ObnevanApiGetSyncState(void)
{
    LOCK();
    int s = g_sync_state;
    UNLOCK();
    return s;
}

static void set_err(char *err, int len, const char *text)
{
    if (err && len > 0) {
        strncpy(err, text, (size_t)len - 1);
        err[len - 1] = 0;
    }
}

/* Queues the stored traces start..stop for Poll and returns once they have been read. */
API int ObnevanApiSyncTraces(uint32_t start, uint32_t stop, char *err, int32_t err_len)
{
    LOCK();
    set_err(err, err_len, "");
    int r = cmd_check(33, "SyncTraces", 1);
    if (!r && g_sync_running)
        r = DATACOLLECT_ERROR_REPEATEDCALLS;
    if (!r && (start == 0 || stop < start))
        r = DATACOLLECT_ERROR_PARAMETER;
    if (r) {
        set_err(err, err_len, r == DATACOLLECT_ERROR_REPEATEDCALLS ? "sync already running" : "sync refused");
        UNLOCK();
        return r;
    }
    dbg("SyncTraces(%u,%u), %u stored", start, stop, g_stored);
    g_sync_running = 1;
    g_sync_abort = 0;
    g_sync_state = SYNC_SYNC;
    uint32_t last = stop < g_stored ? stop : g_stored;
    int missing = stop > g_stored;
    uint32_t next = start;
    uint32_t reads = g_reads;
    double progress = now_s();
    while (!g_sync_abort && g_connected) {
        while (next <= last && g_tq_count < TRACE_QUEUE) {
            push_trace(next);
            next++;
        }
        if (g_reads != reads) {
            reads = g_reads;
            progress = now_s();
        }
        if (next > last && g_tq_count == 0)
            break;
        if (now_s() - progress > 10.0) {
            r = DATACOLLECT_ERROR_TIMEOUT;
            break;
        }
        UNLOCK();
        sleep_ms(5);
        LOCK();
    }
    if (!r && (g_sync_abort || !g_connected))
        r = g_connected ? DATACOLLECT_ERROR_TIMEOUT : DATACOLLECT_ERROR_NOTCONNECTED;
    if (!r && missing) {
        r = DATACOLLECT_ERROR_MISSING_TRACE;
        char text[96];
        snprintf(text, sizeof text, "traces %u..%u are not on the SD card", g_stored + 1 > start ? g_stored + 1 : start, stop);
        set_err(err, err_len, text);
    } else if (r)
        set_err(err, err_len, "sync interrupted");
    if (g_sync_abort) {
        if (!g_measuring)
            g_tq_count = 0;         /* the unit stops sending the rest */
        g_sync_state = SYNC_NOTSET;
    }
    else
        g_sync_state = r ? SYNC_FINISHED_ERROR : SYNC_FINISHED;
    g_sync_running = 0;
    UNLOCK();
    return r;
}

API int ObnevanApiStopSync(void)
{
    LOCK();
    dbg("StopSync");
    if (g_sync_running)
        g_sync_abort = 1;
    g_sync_state = SYNC_NOTSET;
    UNLOCK();
    return DATACOLLECT_OK;
}

/* ---- firmware upgrade: accepted and "written" at about 100 kB/s ---- */
static void upgrade_advance(void)
{
    if (!g_up_active)
        return;
    double f = (now_s() - g_up_start) / g_up_duration;
    g_up_progress = f >= 1.0 ? 100 : (int)(f * 100.0);
    if (g_up_progress >= 100)
        g_up_active = 0;
}

API int ObnevanApiUpgrade(int32_t target, const uint8_t *data, int32_t size)
{
    LOCK();
    int r = cmd_check(34, "Upgrade", 1);
    if (!r && (!data || size <= 0 || target < 0))
        r = DATACOLLECT_ERROR_PARAMETER;
    if (!r && g_up_active)
        r = DATACOLLECT_ERROR_REPEATEDCALLS;
    if (!r) {
        g_up_active = 1;
        g_up_start = now_s();
        g_up_duration = size / 100000.0 < 3.0 ? 3.0 : size / 100000.0;
        g_up_error = 0;
        g_up_progress = 0;
    }
    UNLOCK();
    return r;
}

API int ObnevanApiUpgradeStatus(int32_t *progress, int32_t *error)
{
    LOCK();
    upgrade_advance();
    if (progress) *progress = g_up_progress;
    if (error) *error = g_up_error;
    UNLOCK();
    return DATACOLLECT_OK;
}

API void ObnevanApiUpgradeAbort(void)
{
    LOCK();
    upgrade_advance();
    if (g_up_active) {
        g_up_active = 0;
        g_up_error = -1;
    }
    UNLOCK();
}
