/*
 * STAND-IN for FTDI's D2XX library (libftd2xx.so), for machines without the FTDI K-Line cable and
 * the pump control unit behind it. It exports only the FT_* functions that FtdiInterface binds,
 * lists one cable, echoes every byte written (K-Line is one wire) and plays a KW1281 control unit:
 * it answers the 5-baud wake-up once its address has been clocked in through the break, sends its
 * identification blocks, and answers ACK, RAM (0x01), ROM (0x03) and EEPROM (0x19) reads, EEPROM
 * writes (0x1A), fault codes (0x07), their clearing (0x05) and the end of the session (0x06).
 *
 * The unit's state comes from the text file ftd2xx_unit.txt beside this library, one item a line
 * (numbers in hex):
 *   address F1                the address the unit answers to
 *   ident <text>              one identification block (ASCII), in order
 *   fault 04D2 23             a stored fault code and its status
 *   clear                     forgets the fault codes listed above it
 *   ram|rom|eeprom 0044 40 C0 memory bytes from an address on
 * Without the file the cable answers nothing but its echo. EEPROM writes and cleared faults are
 * appended to the file, so they last for the next session, like a real unit.
 * Built by the test project with the machine's C compiler; on a real bench FTDI's own library
 * is used instead (see README).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef unsigned int DWORD;
typedef unsigned int FT_STATUS;
typedef void *FT_HANDLE;

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3 };
enum { ACK = 0x09, BLOCK_END = 0x03, KEYWORD_LOW = 0x01, KEYWORD_HIGH = 0x8A, BIT_MS = 200 };

static const char SERIAL[] = "KL5BAUD1";
static const char DESCRIPTION[] = "K-Line cable (stand-in)";
static int cable;                       /* its address is the handle */

static int opened;
static DWORD read_timeout_ms = 1000;
static unsigned char rx[4096];          /* bytes on their way to the tester */
static int rx_len, rx_pos;

/* The control unit. */
static struct {
    int present;
    unsigned char address;
    char ident[16][128];
    int ident_count;
    unsigned short fault_code[64];
    unsigned char fault_status[64];
    int fault_count;
    unsigned char ram[65536], rom[65536], eeprom[65536];
} unit;

/* The line during the 5-baud address: level, when it last changed, the bits seen so far. */
static int line_high = 1;
static double line_changed_ms;
static int address_bits[16];
static int address_bit_count;

/* The KW1281 session. */
enum { IDLE, SYNC, SENDING, RECEIVING };
static int phase = IDLE;
static unsigned char counter;
static unsigned char out_block[260];
static int out_len, out_pos;
static unsigned char in_block[260];
static int in_len;
static unsigned char pending[64][260]; /* reply blocks still to send, one per ACK of the tester */
static int pending_count, pending_pos;

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static void unit_file(char *path, size_t size)
{
    Dl_info info;
    dladdr((void *)unit_file, &info);
    const char *slash = strrchr(info.dli_fname, '/');
    int folder = slash ? (int)(slash - info.dli_fname + 1) : 0;
    snprintf(path, size, "%.*sftd2xx_unit.txt", folder, info.dli_fname);
}

static void load_unit(void)
{
    char path[4096], line[512];
    memset(&unit, 0xFF, sizeof unit);
    unit.present = unit.ident_count = unit.fault_count = 0;
    unit_file(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return;
    unit.present = 1;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        unsigned int a, b;
        if (sscanf(line, "address %x", &a) == 1) {
            unit.address = (unsigned char)a;
        } else if (strncmp(line, "ident ", 6) == 0 && unit.ident_count < 16) {
            snprintf(unit.ident[unit.ident_count++], sizeof unit.ident[0], "%.127s", line + 6);
        } else if (sscanf(line, "fault %x %x", &a, &b) == 2 && unit.fault_count < 64) {
            unit.fault_code[unit.fault_count] = (unsigned short)a;
            unit.fault_status[unit.fault_count++] = (unsigned char)b;
        } else if (strcmp(line, "clear") == 0) {
            unit.fault_count = 0;
        } else {
            char space[8];
            int used;
            if (sscanf(line, "%7s %x%n", space, &a, &used) != 2) continue;
            unsigned char *memory = strcmp(space, "ram") == 0 ? unit.ram
                                  : strcmp(space, "rom") == 0 ? unit.rom
                                  : strcmp(space, "eeprom") == 0 ? unit.eeprom : NULL;
            int n;
            for (char *p = line + used; memory && sscanf(p, "%x%n", &b, &n) == 1; p += n)
                memory[a++ & 0xFFFF] = (unsigned char)b;
        }
    }
    fclose(f);
}

static void append_to_unit_file(const char *text)
{
    char path[4096];
    unit_file(path, sizeof path);
    FILE *f = fopen(path, "a");
    if (f) { fputs(text, f); fclose(f); }
}

static void to_tester(unsigned char b)
{
    if (rx_len < (int)sizeof rx) rx[rx_len++] = b;
}

/* ── Unit: sending and receiving blocks, byte by byte ─────────────────────── */

static void send_block(const unsigned char *title_and_data, int count)
{
    out_len = 0;
    out_block[out_len++] = (unsigned char)(count + 2);
    out_block[out_len++] = ++counter;
    memcpy(out_block + out_len, title_and_data, count);
    out_len += count;
    out_block[out_len++] = BLOCK_END;
    out_pos = 0;
    phase = SENDING;
    to_tester(out_block[0]);
}

static void send_ack(void)
{
    unsigned char ack = ACK;
    send_block(&ack, 1);
}

/* Queues a reply block: title, then data. Its first byte is its length, as in pending[]. */
static void queue_reply(unsigned char title, const unsigned char *data, int count)
{
    unsigned char *block = pending[pending_count++];
    block[0] = (unsigned char)(count + 1);
    block[1] = title;
    memcpy(block + 2, data, count);
}

static void send_next_pending_or_ack(void)
{
    if (pending_pos < pending_count) {
        unsigned char *block = pending[pending_pos++];
        send_block(block + 1, block[0]);
    } else {
        pending_count = pending_pos = 0;
        send_ack();
    }
}

static void queue_fault_codes(void)
{
    unsigned char data[12];
    int n = 0;
    for (int i = 0; i < unit.fault_count; i++) {
        data[n++] = (unsigned char)(unit.fault_code[i] >> 8);
        data[n++] = (unsigned char)unit.fault_code[i];
        data[n++] = unit.fault_status[i];
        if (n == 12 || i == unit.fault_count - 1) { queue_reply(0xFC, data, n); n = 0; }
    }
    if (unit.fault_count == 0) {
        const unsigned char none[] = { 0xFF, 0xFF, 0x88 };
        queue_reply(0xFC, none, 3);
    }
}

static void answer_block(void)
{
    unsigned char title = in_block[2];
    const unsigned char *data = in_block + 3;
    int count = in_len - 4;
    unsigned int address = count >= 3 ? (unsigned int)(data[1] << 8 | data[2]) : 0;

    if (title == 0x06) { phase = IDLE; return; }
    if (title == ACK) { send_next_pending_or_ack(); return; }

    pending_count = pending_pos = 0;
    if ((title == 0x01 || title == 0x03 || title == 0x19) && count >= 3) {
        unsigned char *memory = title == 0x01 ? unit.ram : title == 0x03 ? unit.rom : unit.eeprom;
        unsigned char bytes[256];
        for (int i = 0; i < data[0]; i++) bytes[i] = memory[(address + i) & 0xFFFF];
        queue_reply(title == 0x01 ? 0xFE : title == 0x03 ? 0xFD : 0xEF, bytes, data[0]);
    } else if (title == 0x1A && count >= 3 && count - 3 >= data[0]) {
        char text[1024];
        int n = snprintf(text, sizeof text, "eeprom %04X", address);
        for (int i = 0; i < data[0]; i++) {
            unit.eeprom[(address + i) & 0xFFFF] = data[3 + i];
            n += snprintf(text + n, sizeof text - n, " %02X", data[3 + i]);
        }
        snprintf(text + n, sizeof text - n, "\n");
        append_to_unit_file(text);
    } else if (title == 0x07) {
        queue_fault_codes();
    } else if (title == 0x05) {
        unit.fault_count = 0;
        append_to_unit_file("clear\n");
        queue_fault_codes();
    }
    send_next_pending_or_ack();
}

/* A byte the tester wrote reaches the unit. */
static void unit_receive(unsigned char b)
{
    if (phase == SYNC) {
        if (b != (unsigned char)~KEYWORD_HIGH) { phase = IDLE; return; }
        counter = 0;
        pending_count = pending_pos = 0;
        for (int i = 0; i < unit.ident_count; i++)
            queue_reply(0xF6, (const unsigned char *)unit.ident[i], (int)strlen(unit.ident[i]));
        send_next_pending_or_ack();
    } else if (phase == SENDING) {
        if (b != (unsigned char)~out_block[out_pos]) { phase = IDLE; return; }
        to_tester(out_block[++out_pos]);
        if (out_pos == out_len - 1) { phase = RECEIVING; in_len = 0; }
    } else if (phase == RECEIVING) {
        in_block[in_len++] = b;
        if (in_len <= in_block[0]) { to_tester((unsigned char)~b); return; }
        if (b != BLOCK_END || in_block[1] != (unsigned char)(counter + 1)) { phase = IDLE; return; }
        counter = in_block[1];
        answer_block();
    }
}

/* ── The 5-baud address, clocked in through the break ──────────────────────── */

static void add_bits(int value, double since_ms)
{
    int n = (int)((since_ms + BIT_MS / 2) / BIT_MS);
    while (n-- > 0 && address_bit_count < 16) address_bits[address_bit_count++] = value;
}

static void set_line(int high)
{
    if (high == line_high) return;
    double now = now_ms();
    if (!high && address_bit_count == 0) { phase = IDLE; rx_len = rx_pos = 0; }
    else add_bits(line_high, now - line_changed_ms);
    line_high = high;
    line_changed_ms = now;
}

/* Once start bit, 7 address bits, parity and stop bit have passed, the unit answers its address. */
static void check_wake_up(void)
{
    if (address_bit_count == 0 || !line_high) return;
    double now = now_ms();
    if (now - line_changed_ms < (10 - address_bit_count) * BIT_MS - BIT_MS / 2) return;
    add_bits(1, now - line_changed_ms);
    address_bit_count = 0;
    int address = 0;
    for (int i = 0; i < 8; i++) address |= address_bits[1 + i] << i;
    if (address_bits[0] != 0 || !unit.present || address != unit.address) return;
    rx_len = rx_pos = 0;
    to_tester(0x55);
    to_tester(KEYWORD_LOW);
    to_tester(KEYWORD_HIGH);
    phase = SYNC;
}

/* ── D2XX exports ──────────────────────────────────────────────────────────── */

#define CHECK_HANDLE(h) if ((h) != (FT_HANDLE)&cable || !opened) return FT_INVALID_HANDLE

FT_STATUS FT_CreateDeviceInfoList(DWORD *count)
{
    *count = 1;
    return FT_OK;
}

FT_STATUS FT_GetDeviceInfoDetail(DWORD index, DWORD *flags, unsigned char *type, DWORD *id, DWORD *location,
                                 char *serial, char *description, FT_HANDLE *handle)
{
    if (index != 0) return FT_DEVICE_NOT_FOUND;
    *flags = opened ? 1 : 0;
    *type = 5;                       /* FT232R */
    *id = 0x04036001;                /* FTDI's vendor and product id */
    *location = 0x11;
    strcpy(serial, SERIAL);
    strcpy(description, DESCRIPTION);
    *handle = opened ? (FT_HANDLE)&cable : NULL;
    return FT_OK;
}

FT_STATUS FT_OpenEx(const char *serial, DWORD flags, FT_HANDLE *handle)
{
    if (flags != 1 || strcmp(serial, SERIAL) != 0) return FT_DEVICE_NOT_FOUND;
    if (opened) return FT_DEVICE_NOT_OPENED;
    load_unit();
    opened = 1;
    phase = IDLE;
    rx_len = rx_pos = 0;
    *handle = (FT_HANDLE)&cable;
    return FT_OK;
}

FT_STATUS FT_Close(FT_HANDLE h)
{
    CHECK_HANDLE(h);
    opened = 0;
    return FT_OK;
}

FT_STATUS FT_SetBaudRate(FT_HANDLE h, DWORD baud) { CHECK_HANDLE(h); return FT_OK; }
FT_STATUS FT_SetDataCharacteristics(FT_HANDLE h, unsigned char bits, unsigned char stop, unsigned char parity) { CHECK_HANDLE(h); return FT_OK; }
FT_STATUS FT_SetFlowControl(FT_HANDLE h, unsigned short flow, unsigned char xon, unsigned char xoff) { CHECK_HANDLE(h); return FT_OK; }

FT_STATUS FT_SetTimeouts(FT_HANDLE h, DWORD read_ms, DWORD write_ms)
{
    CHECK_HANDLE(h);
    read_timeout_ms = read_ms;
    return FT_OK;
}

FT_STATUS FT_SetBreakOn(FT_HANDLE h) { CHECK_HANDLE(h); set_line(0); return FT_OK; }
FT_STATUS FT_SetBreakOff(FT_HANDLE h) { CHECK_HANDLE(h); set_line(1); return FT_OK; }

FT_STATUS FT_Purge(FT_HANDLE h, DWORD mask)
{
    CHECK_HANDLE(h);
    if (mask & 1) rx_len = rx_pos = 0;
    return FT_OK;
}

FT_STATUS FT_Write(FT_HANDLE h, const unsigned char *buffer, DWORD count, DWORD *written)
{
    CHECK_HANDLE(h);
    for (DWORD i = 0; i < count; i++) {
        to_tester(buffer[i]);       /* the echo comes back first */
        unit_receive(buffer[i]);
    }
    *written = count;
    return FT_OK;
}

FT_STATUS FT_Read(FT_HANDLE h, unsigned char *buffer, DWORD count, DWORD *read)
{
    CHECK_HANDLE(h);
    check_wake_up();
    if (rx_pos == rx_len) usleep(read_timeout_ms * 1000);
    DWORD n = 0;
    while (n < count && rx_pos < rx_len) buffer[n++] = rx[rx_pos++];
    if (rx_pos == rx_len) rx_len = rx_pos = 0;
    *read = n;
    return FT_OK;
}
