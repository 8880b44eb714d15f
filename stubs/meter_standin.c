/*
 * Stand-in for the native meter driver library that NativeInterface.DLL names, and for the meter
 * behind it. It is not the real driver and speaks no protocol on a real serial port: it exports the
 * entry points that src/ calls and simulates one meter per context index (design: STANDIN.md in the
 * shared folder), so that the library's own code runs end to end in tests and in the example.
 * Every call returns a uint32 status, 0 for success.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint8_t u8;
typedef uint16_t u16;
typedef int32_t i32;
typedef uint32_t u32;
typedef long long i64;

#define API __attribute__((visibility("default"))) u32

#define E_LINK 0x80050000u    /* no answer from the meter */
#define E_CHANNEL 0x80010000u /* channel misuse */
#define E_PARAM 0x80020000u   /* a value the meter does not take */
#define E_CANCEL 0x80060000u  /* firmware update cancelled */
#define E_MERCURY_REFUSED 0x8A070000u
#define E_SPODES_REFUSED 0x80000000u

/* Layouts as .NET marshals the structs of src/ on Linux. */
typedef struct { i32 sec, usec; } timeval_t;
typedef struct { i32 type; double value; i32 quality; u8 tariff; } value_t;
typedef struct { i32 type; double value; } param_t;
typedef struct {
    char serial[30], type[50], metrology[20], communication[20];
    timeval_t created;
    char point[65];
    param_t params[10];
    u8 count;
} passport_t;
typedef struct { value_t values[69]; u8 count; } instants_t;
typedef struct { timeval_t time; value_t values[240]; u8 count; } record_t;
typedef struct {
    i32 journal; u8 type; timeval_t time; u8 data[100]; u8 size;
    float value, deviation, duration; u32 meter_time, channel, client, bad_energy; timeval_t old_time;
} event_t;
typedef struct { u8 bytes[562]; } schedule_t;
typedef struct {
    timeval_t time; value_t value; i32 unit; u8 status; u8 obis[6]; char name[100], design[10];
} max_power_t;
typedef struct { double thresholds[3]; u8 rest[104]; } limiter_t;
typedef struct { timeval_t start, end; i32 journal; } events_params_t;
typedef struct { u16 start, end; i32 journal; } events_entry_t;
typedef u32 (*transfer_fn)(intptr_t context, intptr_t data, u32 size, u32 timeout, u32 *moved);
typedef u32 (*progress_fn)(intptr_t context, i32 step, u8 percent, i32 *cancel);

_Static_assert(sizeof(value_t) == 24, "EnergySharedValueParams");
_Static_assert(sizeof(passport_t) == 368, "EnergySharedPassport");
_Static_assert(sizeof(instants_t) == 1664, "EnergySharedInstantValues");
_Static_assert(sizeof(record_t) == 5776, "EnergySharedProfileRecord");
_Static_assert(sizeof(event_t) == 156, "EnergySharedEventParams");
_Static_assert(sizeof(max_power_t) == 160, "MaxPower");
_Static_assert(sizeof(limiter_t) == 128, "SpodesLimiterParams");

enum { MERCURY, SPODES };
enum { J_POWER_SUPPLY = 3, J_CONFIGURATION = 4, J_ACCESS = 7, J_CORRECTION_TIME = 12, JOURNALS = 15 };
enum { LOAD, LOAD1, LOAD2, DAY, MONTH, PROFILES };
enum { CLOSED, SERIAL, CALLBACK };
#define JOURNAL_CAPACITY 100
#define POWER_KW 1.5

/* Value type codes of EnergySharedValueType. */
enum {
    V_ACTIVE_IMPORT = 1, V_ACTIVE_EXPORT = 2, V_REACTIVE_IMPORT = 25, V_REACTIVE_EXPORT = 26,
    V_PERIOD_ACTIVE_IMPORT = 73, V_POWER = 79, V_POWER_L1 = 85, V_POWER_L2 = 91, V_POWER_L3 = 97,
    V_CURRENT_L1 = 163, V_VOLTAGE_L1 = 167, V_POWER_FACTOR = 171, V_FREQUENCY = 178, V_TEMPERATURE = 179
};

typedef struct {
    int ready, protocol;
    char serial[9];
    char mercury_passwords[2][7];
    char spodes_passwords[4][33];
    i64 clock_offset;
    u32 load_on;
    u8 breaker_mode, control_state, billing_day, dst_auto, direct_set_time, indication_mode, coefficients;
    i32 activate_time;
    double energy_kwh;
    i64 energy_time;
    u32 period[PROFILES], capacity[PROFILES];
    i64 profile_start[PROFILES];
    schedule_t mercury_schedule, active_calendar, passive_calendar;
    timeval_t active_start, passive_start;
    limiter_t limiters[11];
    u16 duration_voltage, duration_field, time_unbalance, temperature_limit, power_limit_period;
    u8 duration_current, duration_temperature, duration_energy, duration_cover, mode_rise, mode_fall;
    double unbalance_limit, power_limit;
    u32 energy_limit_wh[5];
    event_t journals[JOURNALS][JOURNAL_CAPACITY];
    int filled[JOURNALS];
    i32 uart_speed[5];
    u16 current_ratio, voltage_ratio;
    u8 production_info[12];
} meter_t;

typedef struct {
    int kind;
    transfer_fn read, write;
    int session, session_protocol;
    u16 session_address;
    char session_password[64];
} channel_t;

static meter_t meters[256];
static channel_t channels[256];

static i64 host_now(void) { return (i64)time(NULL); }

static i64 meter_now(meter_t *m) { return host_now() + m->clock_offset; }

static meter_t *meter_of(u32 index)
{
    meter_t *m = &meters[index];
    if (m->ready) return m;
    memset(m, 0, sizeof *m);
    m->ready = 1;
    const char *protocol = getenv("METER_PROTOCOL");
    m->protocol = protocol && strcmp(protocol, "spodes") == 0 ? SPODES : MERCURY;
    snprintf(m->serial, sizeof m->serial, "%08u", 21000000u + index * 7919u + 310u);
    strcpy(m->mercury_passwords[0], "111111");
    strcpy(m->mercury_passwords[1], "222222");
    for (int i = 0; i < 4; i++) strcpy(m->spodes_passwords[i], "2222222222222222");
    m->load_on = 1;
    m->breaker_mode = 1;
    m->control_state = 1;
    m->billing_day = 1;
    m->dst_auto = 1;
    m->energy_kwh = 1000.0 + index;
    m->energy_time = host_now();
    const u32 periods[PROFILES] = {1800, 1800, 1800, 86400, 2419200};
    const u32 capacities[PROFILES] = {4096, 4096, 4096, 128, 36};
    for (int k = 0; k < PROFILES; k++) {
        m->period[k] = periods[k];
        m->capacity[k] = capacities[k];
        i64 start = meter_now(m) - 40 * (i64)(k == MONTH ? periods[k] : 86400); /* 40 days; 40 months for MONTH */
        m->profile_start[k] = start - start % periods[k];
    }
    for (int u = 0; u < 5; u++) m->uart_speed[u] = 5;
    m->current_ratio = m->voltage_ratio = 1;
    for (int i = 0; i < 12; i++) m->production_info[i] = (u8)(index + i);
    m->duration_voltage = m->duration_field = 10;
    m->duration_current = m->duration_temperature = m->duration_energy = m->duration_cover = 5;
    m->temperature_limit = 70;
    m->power_limit = 10.0;
    m->power_limit_period = 60;
    m->unbalance_limit = 30.0;
    m->time_unbalance = 10;
    return m;
}

/* The meter's address by the rule of Utils for the protocol it speaks now. */
static u16 address_of(meter_t *m, int protocol)
{
    int address = atoi(m->serial) % 1000;
    if (protocol == MERCURY) {
        if (address > 239) address %= 100;
        if (address == 0) address = 1;
    } else {
        if (address > 124) address %= 100;
        while (address < 17) address += 10;
    }
    return (u16)address;
}

static int password_held(meter_t *m, int protocol, const char *password)
{
    if (protocol == MERCURY)
        return strcmp(password, m->mercury_passwords[0]) == 0 || strcmp(password, m->mercury_passwords[1]) == 0;
    for (int i = 0; i < 4; i++)
        if (strcmp(password, m->spodes_passwords[i]) == 0) return 1;
    return 0;
}

/* On a callback channel the request goes out through write and the answer comes in through read. */
static u32 exchange(u32 index)
{
    channel_t *c = &channels[index];
    if (c->kind != CALLBACK) return 0;
    u8 request[8] = {(u8)c->session_address, 0x01, 0, 0, 0, 0, 0, 0};
    u8 answer[16];
    u32 moved = 0;
    if (c->write(index, (intptr_t)request, sizeof request, 1000, &moved) != 0 || moved == 0) return E_LINK;
    moved = 0;
    if (c->read(index, (intptr_t)answer, sizeof answer, 1000, &moved) != 0 || moved == 0) return E_LINK;
    return 0;
}

static u32 enter(u32 index, int protocol, meter_t **out)
{
    if (index > 255) return E_LINK;
    channel_t *c = &channels[index];
    if (c->kind == CLOSED || !c->session || c->session_protocol != protocol) return E_LINK;
    meter_t *m = meter_of(index);
    if (m->protocol != protocol) return E_LINK;
    if (c->session_address != 0 && c->session_address != address_of(m, protocol)) return E_LINK;
    if (!password_held(m, protocol, c->session_password)) return E_LINK;
    u32 status = exchange(index);
    if (status) return status;
    *out = m;
    return 0;
}

#define METER(protocol) meter_t *m; { u32 status_ = enter(index, protocol, &m); if (status_) return status_; }
#define MERCURY_METER METER(MERCURY)
#define SPODES_METER METER(SPODES)

static void log_event(meter_t *m, int journal, i64 old_time)
{
    if (m->filled[journal] == JOURNAL_CAPACITY) {
        memmove(&m->journals[journal][0], &m->journals[journal][1], sizeof(event_t) * (JOURNAL_CAPACITY - 1));
        m->filled[journal]--;
    }
    event_t *e = &m->journals[journal][m->filled[journal]++];
    memset(e, 0, sizeof *e);
    e->journal = journal;
    e->type = journal == J_CORRECTION_TIME ? 2 : journal == J_POWER_SUPPLY ? (u8)m->load_on : 0;
    e->time.sec = (i32)meter_now(m);
    e->meter_time = (u32)e->time.sec;
    e->old_time.sec = (i32)old_time;
}

static void set_clock(meter_t *m, i64 new_time)
{
    i64 old_time = meter_now(m);
    m->clock_offset = new_time - host_now();
    log_event(m, J_CORRECTION_TIME, old_time);
}

static void copy_text(void *buffer, u32 size, const char *text)
{
    if (!buffer || size == 0) return;
    memset(buffer, 0, size);
    size_t length = strlen(text);
    memcpy(buffer, text, length < size ? length : size);
}

static double energy_now(meter_t *m)
{
    return m->energy_kwh + (m->load_on ? (double)(host_now() - m->energy_time) * POWER_KW / 3600.0 : 0.0);
}

/* The relay is on exactly while the control state is On (1). */
static void set_control_state(meter_t *m, u8 state)
{
    m->energy_kwh = energy_now(m);
    m->energy_time = host_now();
    m->control_state = state;
    m->load_on = state == 1;
}

static u32 set_load(meter_t *m, u32 load_on, u32 refusal)
{
    if (m->breaker_mode == 0) return refusal;
    set_control_state(m, load_on ? 1 : 0);
    log_event(m, J_POWER_SUPPLY, 0);
    return 0;
}

static int is_summer(meter_t *m)
{
    time_t now = (time_t)meter_now(m);
    struct tm t;
    localtime_r(&now, &t);
    int month = t.tm_mon + 1;
    if (month < 3 || month > 10) return 0;
    if (month > 3 && month < 10) return 1;
    /* March and October have 31 days: the last Sunday is 31 less the weekday of the 31st. */
    int last_sunday = 31 - (t.tm_wday + 31 - t.tm_mday) % 7;
    int after = t.tm_mday > last_sunday || (t.tm_mday == last_sunday && t.tm_hour >= (month == 3 ? 2 : 3));
    return month == 3 ? after : !after;
}

static u8 put_value(value_t *values, u8 count, u8 capacity, i32 type, double value)
{
    if (count >= capacity) return count;
    memset(&values[count], 0, sizeof values[count]);
    values[count].type = type;
    values[count].value = value;
    return (u8)(count + 1);
}

static u8 instants(meter_t *m, value_t *values, u8 capacity)
{
    double power = m->load_on ? POWER_KW : 0.0, phase = power / 3.0;
    u8 n = 0;
    for (int p = 0; p < 3; p++) {
        n = put_value(values, n, capacity, V_VOLTAGE_L1 + p, 230.0 + p * 0.5);
        n = put_value(values, n, capacity, V_CURRENT_L1 + p, phase * 1000.0 / 230.0);
    }
    n = put_value(values, n, capacity, V_POWER, power);
    n = put_value(values, n, capacity, V_POWER_L1, phase);
    n = put_value(values, n, capacity, V_POWER_L2, phase);
    n = put_value(values, n, capacity, V_POWER_L3, phase);
    n = put_value(values, n, capacity, V_POWER_FACTOR, 0.95);
    n = put_value(values, n, capacity, V_FREQUENCY, 50.0);
    n = put_value(values, n, capacity, V_TEMPERATURE, 25.0);
    return n;
}

static void passport(meter_t *m, passport_t *p, const char *communication)
{
    memset(p, 0, sizeof *p);
    strcpy(p->serial, m->serial);
    strcpy(p->type, "SIM-3PH stand-in");
    strcpy(p->metrology, "1.0");
    strcpy(p->communication, communication);
    p->created.sec = 1577836800;
    const double values[5] = {m->current_ratio, m->voltage_ratio, 230.0, 5.0, 50.0};
    for (int i = 0; i < 5; i++) {
        p->params[i].type = i + 1;
        p->params[i].value = values[i];
    }
    p->count = 5;
}

static u32 busy_entries(meter_t *m, int k)
{
    i64 passed = (meter_now(m) - m->profile_start[k]) / m->period[k];
    if (passed < 0) passed = 0;
    return passed > m->capacity[k] ? m->capacity[k] : (u32)passed;
}

static void make_record(meter_t *m, int k, i64 t, record_t *r)
{
    memset(r, 0, sizeof *r);
    r->time.sec = (i32)t;
    double kwh = POWER_KW * m->period[k] / 3600.0 * (0.5 + (double)((t / m->period[k]) % 50) / 100.0);
    const double shares[4] = {1.0, 0.0, 0.3, 0.0};
    for (int i = 0; i < 4; i++) {
        r->values[i].type = V_PERIOD_ACTIVE_IMPORT + i;
        r->values[i].value = kwh * shares[i];
    }
    r->count = 4;
}

static u32 read_by_time(u32 index, int protocol, int k, i32 start, i32 end, u32 capacity, record_t *records,
                        u32 *count, i32 *overflow)
{
    METER(protocol);
    i64 period = m->period[k], t = (i64)start + ((period - (i64)start % period) % period);
    *count = 0;
    *overflow = 0;
    for (; t <= end; t += period) {
        if (*count == capacity) { *overflow = 1; break; }
        make_record(m, k, t, &records[(*count)++]);
    }
    return 0;
}

static u32 read_by_entry(u32 index, int k, u16 start, u16 end, u32 capacity, record_t *records, u32 *count,
                         i32 *overflow)
{
    SPODES_METER;
    u32 busy = busy_entries(m, k);
    *count = 0;
    *overflow = 0;
    for (u32 e = start; e <= end && e < busy; e++) {
        if (*count == capacity) { *overflow = 1; break; }
        make_record(m, k, m->profile_start[k] + (i64)e * m->period[k], &records[(*count)++]);
    }
    return 0;
}

static void restart_profile(meter_t *m, int k)
{
    i64 now = meter_now(m);
    m->profile_start[k] = now - now % m->period[k];
    log_event(m, J_CONFIGURATION, 0);
}

static u32 read_events(u32 index, int protocol, i32 journal, i64 from, i64 to, int by_entry, event_t *events,
                       u32 capacity, u32 *count, i32 *overflow)
{
    METER(protocol);
    *count = 0;
    *overflow = 0;
    if (journal < 0 || journal >= JOURNALS) return E_PARAM;
    for (int i = 0; i < m->filled[journal]; i++) {
        event_t *e = &m->journals[journal][i];
        i64 key = by_entry ? i : e->time.sec;
        if (key < from || key > to) continue;
        if (*count == capacity) { *overflow = 1; break; }
        events[(*count)++] = *e;
    }
    return 0;
}

/* ---- Channels ---- */

API Init(void) { return 0; }

API CreateSerialChannelContext(u32 index, const char *port)
{
    if (index > 255 || channels[index].kind != CLOSED || !port || !*port) return E_CHANNEL;
    memset(&channels[index], 0, sizeof channels[index]);
    channels[index].kind = SERIAL;
    return 0;
}

API CreateCallbackChannelContext(u32 index, transfer_fn read, transfer_fn write)
{
    if (index > 255 || channels[index].kind != CLOSED || !read || !write) return E_CHANNEL;
    memset(&channels[index], 0, sizeof channels[index]);
    channels[index].kind = CALLBACK;
    channels[index].read = read;
    channels[index].write = write;
    return 0;
}

API CloseSerialChannelContext(u32 index)
{
    if (index > 255 || channels[index].kind == CLOSED) return E_CHANNEL;
    memset(&channels[index], 0, sizeof channels[index]);
    return 0;
}

API SerialSetDTR(u32 index, u8 state) { return index > 255 || channels[index].kind == CLOSED ? E_CHANNEL : 0; }

API SerialSetRTS(u32 index, u8 state) { return index > 255 || channels[index].kind == CLOSED ? E_CHANNEL : 0; }

API DetectMeter(u32 index, i32 *found, u8 *address, u8 *serial)
{
    if (index > 255 || channels[index].kind == CLOSED) return E_LINK;
    meter_t *m = meter_of(index);
    if (m->protocol != SPODES) return E_LINK;
    u32 status = exchange(index);
    if (status) return status;
    *found = 1;
    *address = (u8)address_of(m, SPODES);
    memcpy(serial, m->serial, 8);
    return 0;
}

static u32 open_session(u32 index, int protocol, u16 address, const char *password)
{
    if (index > 255 || channels[index].kind == CLOSED) return E_LINK;
    channel_t *c = &channels[index];
    c->session = 1;
    c->session_protocol = protocol;
    c->session_address = address;
    snprintf(c->session_password, sizeof c->session_password, "%s", password ? password : "");
    return 0;
}

/* ---- Mercury ---- */

API MercuryCreate(u32 index, u8 address, u8 code_page, i32 read_timeout, i32 write_timeout, i32 meter_timeout,
                  u32 baud_rate, const char *password)
{
    return open_session(index, MERCURY, address, password);
}

API MercuryReadLinkNumber(u32 index, u8 *link_number) { MERCURY_METER; *link_number = (u8)address_of(m, MERCURY); return 0; }

API MercuryReadSerial(u32 index, u8 *serial, i32 size, timeval_t *made)
{
    MERCURY_METER;
    copy_text(serial, (u32)size, m->serial);
    if (made) made->sec = 1577836800, made->usec = 0;
    return 0;
}

API MercuryReadVersion(u32 index, u8 *i1, u8 *i2, u8 *i3, u8 *v1, u8 *v2)
{
    MERCURY_METER;
    *i1 = 9, *i2 = 1, *i3 = 2, *v1 = 2, *v2 = 0;
    return 0;
}

API MercuryReadDeviceCode(u32 index, char *code, u32 size) { MERCURY_METER; copy_text(code, size, "SIM-3PH-M01"); return 0; }

API MercuryReadRealSoftwareVersions(u32 index, u8 *versions)
{
    MERCURY_METER;
    for (int i = 0; i < 16; i++) versions[i] = (u8)(i < 12 ? 0 : i - 11);
    return 0;
}

API MercuryReadVariant(u32 index, u8 *variant) { MERCURY_METER; *variant = 2; return 0; }

API MercuryReadPhaseNumber(u32 index, i32 *single_phase) { MERCURY_METER; *single_phase = 0; return 0; }

API MercuryReadTime(u32 index, i32 *seconds) { MERCURY_METER; *seconds = (i32)meter_now(m); return 0; }

API MercuryWriteTime(u32 index, timeval_t *current, timeval_t *write) { MERCURY_METER; set_clock(m, write->sec); return 0; }

API MercuryGetSummerTime(u32 index, u8 *flag) { MERCURY_METER; *flag = (u8)is_summer(m); return 0; }

API MercuryReadDSTAutoFlag(u32 index, u8 *flag) { MERCURY_METER; *flag = m->dst_auto; return 0; }

API MercuryReadLoadState(u32 index, u32 *load_on, u32 *limit_power_on)
{
    MERCURY_METER;
    *load_on = m->load_on;
    *limit_power_on = 0;
    return 0;
}

API MercuryWriteLoadState(u32 index, u32 load_on) { MERCURY_METER; return set_load(m, load_on, E_MERCURY_REFUSED); }

API MercuryReadModeBreaker(u32 index, u8 *mode) { MERCURY_METER; *mode = m->breaker_mode; return 0; }

API MercuryWriteModeBreaker(u32 index, u8 mode) { MERCURY_METER; m->breaker_mode = mode; log_event(m, J_CONFIGURATION, 0); return 0; }

API MercurySetTransparentMode(u32 index, u8 source, u8 destination, u8 inactive_timeout, u16 duration)
{
    MERCURY_METER;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API MercuryChangeProtocol(u32 index, i32 uart, i32 protocol)
{
    MERCURY_METER;
    if (protocol != 1) return E_PARAM;
    log_event(m, J_CONFIGURATION, 0);
    m->protocol = SPODES;
    return 0;
}

API MercuryChangePassword(u32 index, i32 level_two, const char *password)
{
    MERCURY_METER;
    if (!password || strlen(password) > 6) return E_PARAM;
    strcpy(m->mercury_passwords[level_two ? 1 : 0], password);
    log_event(m, J_ACCESS, 0);
    return 0;
}

API MercuryReadEnergy(u32 index, i32 array, i32 reactive, u8 month, u8 *tariff, value_t *values, u32 capacity,
                      u32 *count)
{
    MERCURY_METER;
    double active = energy_now(m);
    const i32 types[4] = {V_ACTIVE_IMPORT, V_ACTIVE_EXPORT, V_REACTIVE_IMPORT, V_REACTIVE_EXPORT};
    const double amounts[4] = {active, 0.0, active * 0.3, 0.0};
    u8 n = 0;
    for (int i = 0; i < 4; i++) n = put_value(values, n, capacity > 255 ? 255 : (u8)capacity, types[i], amounts[i]);
    *count = n;
    *tariff = 0;
    return 0;
}

API MercuryReadInstants(u32 index, value_t *values, u32 capacity, u32 *count)
{
    MERCURY_METER;
    *count = instants(m, values, capacity > 68 ? 68 : (u8)capacity);
    return 0;
}

API MercuryReadPassport(u32 index, passport_t *p) { MERCURY_METER; passport(m, p, "9.1.2"); return 0; }

API MercuryReadBillingDay(u32 index, u8 *day) { MERCURY_METER; *day = m->billing_day; return 0; }

API MercuryWriteBillingDay(u32 index, u8 day) { MERCURY_METER; m->billing_day = day; log_event(m, J_CONFIGURATION, 0); return 0; }

static u32 mercury_init_profile(u32 index, int k, u32 minutes, i32 clear)
{
    MERCURY_METER;
    if (minutes == 0) return E_PARAM;
    m->period[k] = minutes * 60;
    if (clear) restart_profile(m, k);
    else log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API MercuryInitLoadProfile(u32 index, u32 minutes, i32 clear) { return mercury_init_profile(index, LOAD, minutes, clear); }

API MercuryInitAdditionalProfile(u32 index, u32 minutes, i32 clear) { return mercury_init_profile(index, LOAD1, minutes, clear); }

static u32 mercury_period(u32 index, int k, u32 *seconds) { MERCURY_METER; *seconds = m->period[k]; return 0; }

API MercuryReadEnergyLoadPeriod(u32 index, u32 *seconds) { return mercury_period(index, LOAD, seconds); }

API MercuryReadEnergyAdditionalProfilePeriod(u32 index, u32 *seconds) { return mercury_period(index, LOAD1, seconds); }

static u32 mercury_last_entry(u32 index, int k, u32 *memory, timeval_t *init_date, u32 *last_address,
                              timeval_t *last_date, u32 *minutes)
{
    MERCURY_METER;
    u32 busy = busy_entries(m, k);
    *memory = m->capacity[k] * 16;
    *last_address = busy * 16;
    init_date->sec = (i32)m->profile_start[k], init_date->usec = 0;
    last_date->sec = (i32)(m->profile_start[k] + (i64)busy * m->period[k]), last_date->usec = 0;
    *minutes = m->period[k] / 60;
    return 0;
}

API MercuryReadEnergyLoadLastEntry(u32 index, u32 *memory, timeval_t *init_date, u32 *last_address,
                                   timeval_t *last_date, u32 *minutes)
{
    return mercury_last_entry(index, LOAD, memory, init_date, last_address, last_date, minutes);
}

API MercuryReadEnergyAdditionalProfileLastEntry(u32 index, u32 *memory, timeval_t *init_date, u32 *last_address,
                                                timeval_t *last_date, u32 *minutes)
{
    return mercury_last_entry(index, LOAD1, memory, init_date, last_address, last_date, minutes);
}

#define MERCURY_PROFILE(name, k) \
    API name(u32 index, i32 start, i32 end, record_t *records, u32 capacity, u32 *count, i32 *overflow) \
    { return read_by_time(index, MERCURY, k, start, end, capacity, records, count, overflow); }
MERCURY_PROFILE(MercuryReadEnergyLoad, LOAD)
MERCURY_PROFILE(MercuryReadEnergyAdditionalProfile, LOAD1)
MERCURY_PROFILE(MercuryReadEnergyDay, DAY)
MERCURY_PROFILE(MercuryReadEnergyMonth, MONTH)

API MercuryReadEvents(u32 index, events_params_t params, event_t *events, u32 capacity, u32 *count, i32 *overflow)
{
    return read_events(index, MERCURY, params.journal, params.start.sec, params.end.sec, 0, events, capacity, count,
                       overflow);
}

API MercuryReadTariffSchedule(u32 index, schedule_t *schedule) { MERCURY_METER; *schedule = m->mercury_schedule; return 0; }

API MercuryWriteTariffSchedule(u32 index, timeval_t *start, schedule_t *schedule)
{
    MERCURY_METER;
    m->mercury_schedule = *schedule;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API MercuryReadDurationLimiters(u32 index, u16 *voltage, u16 *field, u8 *current, u8 *temperature, u8 *energy,
                                u8 *cover)
{
    MERCURY_METER;
    *voltage = m->duration_voltage, *field = m->duration_field, *current = m->duration_current;
    *temperature = m->duration_temperature, *energy = m->duration_energy, *cover = m->duration_cover;
    return 0;
}

API MercuryWriteDurationLimiters(u32 index, u16 voltage, u16 field, u8 current, u8 temperature, u8 cover)
{
    MERCURY_METER;
    m->duration_voltage = voltage, m->duration_field = field, m->duration_current = current;
    m->duration_temperature = temperature, m->duration_cover = cover;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API MercuryReadLimiterParam2(u32 index, u8 *rise, u8 *fall) { MERCURY_METER; *rise = m->mode_rise, *fall = m->mode_fall; return 0; }

API MercuryWriteLimiterParam1(u32 index, u8 rise, u8 fall)
{
    MERCURY_METER;
    m->mode_rise = rise, m->mode_fall = fall;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

/* A read and a write of one stored Mercury limiter value. */
#define MERCURY_VALUE(read, write, type, field) \
    API read(u32 index, type *value) { MERCURY_METER; *value = m->field; return 0; } \
    API write(u32 index, type value) { MERCURY_METER; m->field = value; log_event(m, J_CONFIGURATION, 0); return 0; }
MERCURY_VALUE(MercuryReadLimiterTimeUnbalanceCurrent, MercuryWriteLimiterTimeUnbalanceCurrent, u16, time_unbalance)
MERCURY_VALUE(MercuryReadValueUnbalanceCurrent, MercuryWriteValueUnbalanceCurrent, double, unbalance_limit)
MERCURY_VALUE(MercuryReadValueTemperature, MercuryWriteValueTemperature, u16, temperature_limit)
MERCURY_VALUE(MercuryReadPowerLimit, MercuryWritePowerLimit, double, power_limit)
MERCURY_VALUE(MercuryReadPowerLimitPeriod, MercuryWritePowerLimitPeriod, u16, power_limit_period)

API MercuryReadValueLimitEnergy(u32 index, u32 tariff, u32 *wh)
{
    MERCURY_METER;
    if (tariff < 1 || tariff > 4) return E_PARAM;
    *wh = m->energy_limit_wh[tariff];
    return 0;
}

API MercuryWriteValueLimitEnergy(u32 index, u8 tariff, double kwh)
{
    MERCURY_METER;
    if (tariff < 1 || tariff > 4 || kwh < 0) return E_PARAM;
    m->energy_limit_wh[tariff] = (u32)(kwh * 1000.0 + 0.5);
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

/* ---- SPODES ---- */

API SpodesCreate(u32 index, u16 address, i32 read_timeout, i32 frame_timeout, u32 baud_rate, const char *password)
{
    return open_session(index, SPODES, address, password);
}

API SpodesDestroy(u32 index)
{
    if (index > 255 || channels[index].kind == CLOSED) return E_CHANNEL;
    if (channels[index].session_protocol == SPODES) channels[index].session = 0;
    return 0;
}

API SpodesChangeProtocol(u32 index, u32 *success)
{
    SPODES_METER;
    log_event(m, J_CONFIGURATION, 0);
    m->protocol = MERCURY;
    *success = 1;
    return 0;
}

API SpodesReadSerialNumber(u32 index, char *serial, i32 size) { SPODES_METER; copy_text(serial, (u32)size, m->serial); return 0; }

API SpodesReadVersion(u32 index, char *id, i32 id_size, char *version, i32 version_size)
{
    SPODES_METER;
    copy_text(id, (u32)id_size, "SIM3PH");
    copy_text(version, (u32)version_size, "01.02.03");
    return 0;
}

API SpodesReadMeterType(u32 index, char *code, u32 size) { SPODES_METER; copy_text(code, size, "SIM-3PH-S01"); return 0; }

API SpodesReadMeterCode(u32 index, char *code, u32 size) { SPODES_METER; copy_text(code, size, "SIM3PH-230-5-60"); return 0; }

API SpodesReadRealCommunicationSoftwareVersion(u32 index, char *info, u32 size)
{
    SPODES_METER;
    copy_text(info, size, "01.02.03.04");
    return 0;
}

API SpodesReadTime(u32 index, i32 *seconds) { SPODES_METER; *seconds = (i32)meter_now(m); return 0; }

API SpodesWriteTime(u32 index, i32 seconds) { SPODES_METER; set_clock(m, seconds); return 0; }

API SpodesWriteShiftTime(u32 index, u16 seconds) { SPODES_METER; set_clock(m, meter_now(m) + seconds); return 0; }

API SpodesReadStatusSeasons(u32 index, u8 *season) { SPODES_METER; *season = is_summer(m) ? 128 : 0; return 0; }

API SpodesReadPermissionDstTime(u32 index, u8 *flag) { SPODES_METER; *flag = m->dst_auto; return 0; }

API SpodesReadActivateTime(u32 index, i32 *seconds) { SPODES_METER; *seconds = m->activate_time; return 0; }

API SpodesWriteActivateTime(u32 index, i32 seconds) { SPODES_METER; m->activate_time = seconds; log_event(m, J_CONFIGURATION, 0); return 0; }

/* A read and a write of one stored SPODES byte setting. */
#define SPODES_BYTE(read, write, field) \
    API read(u32 index, u8 *value) { SPODES_METER; *value = m->field; return 0; } \
    API write(u32 index, u8 value) { SPODES_METER; m->field = value; log_event(m, J_CONFIGURATION, 0); return 0; }
SPODES_BYTE(SpodesReadDirectSetTime, SpodesWriteDirectSetTime, direct_set_time)
SPODES_BYTE(SpodesReadBillingDay, SpodesWriteBillingDay, billing_day)
SPODES_BYTE(SpodesReadConfigIndicationMode, SpodesWriteConfigIndicationMode, indication_mode)
SPODES_BYTE(SpodesReadPermissionSpodesCoefficients, SpodesWritePermissionSpodesCoefficients, coefficients)

API SpodesReadLoadState(u32 index, u32 *load_on) { SPODES_METER; *load_on = m->load_on; return 0; }

API SpodesWriteLoadState(u32 index, u32 load_on) { SPODES_METER; return set_load(m, load_on, E_SPODES_REFUSED); }

API SpodesReadBreakerParams(u32 index, u8 *state, u8 *mode) { SPODES_METER; *state = m->control_state, *mode = m->breaker_mode; return 0; }

API SpodesWriteBreakerParams(u32 index, u8 state, u8 mode)
{
    SPODES_METER;
    set_control_state(m, state);
    m->breaker_mode = mode;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API SpodesSetTransparentMode(u32 index, u8 source, u8 destination, u8 inactive_timeout, u16 duration)
{
    SPODES_METER;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API SpodesReadPassport(u32 index, passport_t *p) { SPODES_METER; passport(m, p, "01.02.03"); return 0; }

API SpodesReadInstantValues2(u32 index, instants_t *values, i32 is_artery)
{
    SPODES_METER;
    values->count = instants(m, values->values, 69);
    return 0;
}

API SpodesReadEnergy(u32 index, i32 tariff, double *active_import, double *active_export, double *reactive_import,
                     double *reactive_export)
{
    SPODES_METER;
    double total = energy_now(m), share = tariff == 1 ? 1.0 : tariff >= 2 && tariff <= 5 ? 0.25 : 0.0;
    *active_import = total * share, *active_export = 0.0, *reactive_import = total * share * 0.3, *reactive_export = 0.0;
    return 0;
}

#define SPODES_PROFILE(name, entries, count_entries, init, k) \
    API name(u32 index, i32 start, i32 end, u32 capacity, record_t *records, u32 *count, i32 *overflow) \
    { return read_by_time(index, SPODES, k, start, end, capacity, records, count, overflow); } \
    API entries(u32 index, u16 start, u16 end, u32 capacity, record_t *records, u32 *count, i32 *overflow) \
    { return read_by_entry(index, k, start, end, capacity, records, count, overflow); } \
    API count_entries(u32 index, u32 *all, u32 *busy) \
    { SPODES_METER; *all = m->capacity[k], *busy = busy_entries(m, k); return 0; } \
    API init(u32 index) { SPODES_METER; restart_profile(m, k); return 0; }
SPODES_PROFILE(SpodesReadEnergyLoad, SpodesReadEnergyLoadEntries, SpodesReadEnergyLoadCountEntries,
               SpodesInitializeLoadProfile, LOAD)
SPODES_PROFILE(SpodesReadEnergyLoad1, SpodesReadEnergyLoad1Entries, SpodesReadEnergyLoad1CountEntries,
               SpodesInitializeLoad1Profile, LOAD1)
SPODES_PROFILE(SpodesReadEnergyLoad2, SpodesReadEnergyLoad2Entries, SpodesReadEnergyLoad2CountEntries,
               SpodesInitializeLoad2Profile, LOAD2)
SPODES_PROFILE(SpodesReadEnergyDay, SpodesReadEnergyDayEntries, SpodesReadEnergyDayCountEntries,
               SpodesInitializeDayProfile, DAY)
SPODES_PROFILE(SpodesReadEnergyMonth, SpodesReadEnergyMonthEntries, SpodesReadEnergyMonthCountEntries,
               SpodesInitializeMonthProfile, MONTH)

static u32 spodes_period(u32 index, int k, u32 *seconds) { SPODES_METER; *seconds = m->period[k]; return 0; }

static u32 spodes_write_period(u32 index, int k, u32 seconds)
{
    SPODES_METER;
    if (seconds == 0) return E_PARAM;
    m->period[k] = seconds;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API SpodesReadEnergyLoadPeriod(u32 index, u32 *seconds) { return spodes_period(index, LOAD, seconds); }

API SpodesReadEnergyLoad1Period(u32 index, u32 *seconds) { return spodes_period(index, LOAD1, seconds); }

API SpodesReadEnergyLoad2Period(u32 index, u32 *seconds) { return spodes_period(index, LOAD2, seconds); }

API SpodesReadEnergyDayPeriod(u32 index, u32 *seconds) { return spodes_period(index, DAY, seconds); }

API SpodesWriteEnergyLoadPeriod(u32 index, u32 seconds) { return spodes_write_period(index, LOAD, seconds); }

API SpodesWriteEnergyLoad1Period(u32 index, u32 seconds) { return spodes_write_period(index, LOAD1, seconds); }

API SpodesWriteEnergyLoad2Period(u32 index, u32 seconds) { return spodes_write_period(index, LOAD2, seconds); }

API SpodesReadEvents(u32 index, events_params_t params, event_t *events, u32 capacity, u32 *count, i32 *overflow)
{
    return read_events(index, SPODES, params.journal, params.start.sec, params.end.sec, 0, events, capacity, count,
                       overflow);
}

API SpodesReadEventsEntries(u32 index, events_entry_t entry, event_t *events, u32 capacity, u32 *count,
                            i32 *overflow)
{
    return read_events(index, SPODES, entry.journal, entry.start, entry.end, 1, events, capacity, count, overflow);
}

API SpodesReadEventsCountEntries(u32 index, i32 journal, u32 *all, u32 *busy)
{
    SPODES_METER;
    if (journal < 0 || journal >= JOURNALS) return E_PARAM;
    *all = JOURNAL_CAPACITY, *busy = (u32)m->filled[journal];
    return 0;
}

API SpodesWriteTariffSchedule(u32 index, timeval_t *start, schedule_t *schedule)
{
    SPODES_METER;
    m->passive_calendar = *schedule;
    m->passive_start = *start;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

#define SPODES_CALENDAR(name, calendar, start_field) \
    API name(u32 index, timeval_t *start, schedule_t *schedule) \
    { SPODES_METER; *start = m->start_field; *schedule = m->calendar; return 0; }
SPODES_CALENDAR(SpodesReadActiveSeasonTariffSchedule, active_calendar, active_start)
SPODES_CALENDAR(SpodesReadActiveDayTariffSchedule, active_calendar, active_start)
SPODES_CALENDAR(SpodesReadActiveWeekTariffSchedule, active_calendar, active_start)
SPODES_CALENDAR(SpodesReadActiveSpecialDayTariffSchedule, active_calendar, active_start)
SPODES_CALENDAR(SpodesReadPassiveSeasonTariffSchedule, passive_calendar, passive_start)
SPODES_CALENDAR(SpodesReadPassiveDayTariffSchedule, passive_calendar, passive_start)
SPODES_CALENDAR(SpodesReadPassiveWeekTariffSchedule, passive_calendar, passive_start)

API SpodesActivatePassiveCalendar(u32 index)
{
    SPODES_METER;
    m->active_calendar = m->passive_calendar;
    m->active_start = m->passive_start;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API SpodesReadMaxPower(u32 index, max_power_t *records, u8 capacity, u8 *count)
{
    SPODES_METER;
    double phase = m->load_on ? POWER_KW / 3.0 : 0.0;
    *count = 0;
    for (int p = 0; p < 3 && *count < capacity; p++) {
        max_power_t *r = &records[(*count)++];
        memset(r, 0, sizeof *r);
        r->time.sec = (i32)meter_now(m);
        r->value.type = V_POWER_L1 + 6 * p;
        r->value.value = phase;
        r->unit = 27;
        const u8 obis[6] = {1, 0, (u8)(21 + 20 * p), 6, 0, 255};
        memcpy(r->obis, obis, 6);
        snprintf(r->name, sizeof r->name, "Maximum active power L%d", p + 1);
        strcpy(r->design, "kW");
    }
    return 0;
}

/* Limiter slots: 0-3 the first four LimiterType members, 4-7 energy tariffs One to Four, 8-10 the rest. */
static u32 read_limiter(u32 index, int slot, limiter_t *params, i32 *is_read)
{
    SPODES_METER;
    if (slot < 0) return E_PARAM;
    *params = m->limiters[slot];
    *is_read = 1;
    return 0;
}

static u32 write_limiter(u32 index, int slot, limiter_t *params)
{
    SPODES_METER;
    if (slot < 0) return E_PARAM;
    m->limiters[slot] = *params;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

#define SPODES_LIMITER(name, slot) \
    API SpodesReadLimiter##name(u32 index, limiter_t *params, i32 *is_read) { return read_limiter(index, slot, params, is_read); } \
    API SpodesWriteLimiter##name(u32 index, limiter_t *params) { return write_limiter(index, slot, params); } \
    API SpodesWriteLimiter##name##2(u32 index, limiter_t *params) { return write_limiter(index, slot, params); }
SPODES_LIMITER(ElectromagneticFields, 0)
SPODES_LIMITER(UnbalanceCurrent, 1)
SPODES_LIMITER(MaxTemperature, 2)
SPODES_LIMITER(OpenCover, 3)
SPODES_LIMITER(ActivePower, 8)
SPODES_LIMITER(MaxCurrent, 9)
SPODES_LIMITER(MaxVoltage, 10)

/* TariffRate One to Four (2-5) take slots 4-7. */
static int energy_slot(i32 tariff) { return tariff >= 2 && tariff <= 5 ? 2 + tariff : -1; }

API SpodesReadLimiterActiveEnergy(u32 index, i32 tariff, limiter_t *params, i32 *is_read)
{
    return read_limiter(index, energy_slot(tariff), params, is_read);
}

API SpodesWriteLimiterActiveEnergy(u32 index, i32 tariff, limiter_t *params) { return write_limiter(index, energy_slot(tariff), params); }

API SpodesWriteLimiterActiveEnergy2(u32 index, i32 tariff, limiter_t *params) { return write_limiter(index, energy_slot(tariff), params); }

API SpodesWriteCurrentRatio(u32 index, u16 ratio) { SPODES_METER; m->current_ratio = ratio; log_event(m, J_CONFIGURATION, 0); return 0; }

API SpodesWriteVoltageRatio(u32 index, u16 ratio) { SPODES_METER; m->voltage_ratio = ratio; log_event(m, J_CONFIGURATION, 0); return 0; }

API SpodesReadMercuryProductionInfo(u32 index, u8 *info, u32 size)
{
    SPODES_METER;
    memcpy(info, m->production_info, size < 12 ? size : 12);
    return 0;
}

API SpodesWriteMercuryProductionInfo(u32 index, u8 *info, u32 size)
{
    SPODES_METER;
    if (size != 12) return E_PARAM;
    memcpy(m->production_info, info, 12);
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API SpodesUpdateSoft(u32 index, u8 *image, u32 size, progress_fn progress)
{
    SPODES_METER;
    if (!image || size == 0 || !progress) return E_PARAM;
    enum { GET_ENABLED = 1, GET_BLOCK_SIZE, INITIATE, TRANSFER_DATA, TRANSFER_NOT_TRANSFERRED, VERIFY, CHECK_IMAGE, ACTIVATE };
    const u32 block_size = 64, blocks = (size + block_size - 1) / block_size;
    i32 cancel = 0;
    for (int step = GET_ENABLED; step <= ACTIVATE; step++) {
        u32 rounds = step == TRANSFER_DATA ? blocks : 1;
        for (u32 b = 0; b < rounds; b++) {
            u8 percent = (u8)(step == TRANSFER_DATA ? (b + 1) * 100 / blocks : 100);
            progress(index, step, percent, &cancel);
            if (cancel) return E_CANCEL;
        }
    }
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API SpodesChangePassword(u32 index, i32 client, const u8 *password, u32 size)
{
    SPODES_METER;
    if (client < 0 || client > 3 || size == 0 || size > 32) return E_PARAM;
    memcpy(m->spodes_passwords[client], password, size);
    m->spodes_passwords[client][size] = 0;
    log_event(m, J_ACCESS, 0);
    return 0;
}

API SpodesReadCommSpeed(u32 index, i32 *baud_rate, i32 uart, i32 *is_read)
{
    SPODES_METER;
    if (uart < 0 || uart > 4) return E_PARAM;
    *baud_rate = m->uart_speed[uart];
    *is_read = 1;
    return 0;
}

API SpodesWriteCommSpeed(u32 index, i32 baud_rate, i32 uart, i32 *is_write)
{
    SPODES_METER;
    if (uart < 0 || uart > 4 || baud_rate < 0 || baud_rate > 9) return E_PARAM;
    m->uart_speed[uart] = baud_rate;
    *is_write = 1;
    log_event(m, J_CONFIGURATION, 0);
    return 0;
}

API SpodesReadDeviceAddress(u32 index, u16 *address, i32 uart, i32 *is_read)
{
    SPODES_METER;
    *address = address_of(m, SPODES);
    *is_read = 1;
    return 0;
}
