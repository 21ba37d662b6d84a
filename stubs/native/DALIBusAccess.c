/* Stand-in for the Lunatone DALI bus library DALIBusAccess.dll with its DALI-USB interface and
 * the DALI line behind it (loaded by Lunatone.LunatoneDALIDLL through LoadLibrary and
 * GetProcAddress, see kernel32.c; built as libDALIBusAccess.so). The line holds a few DT8
 * control gear, each with a random 24-bit long address, a short address (MASK = none), 16 group
 * bits, an arc level and a colour (Tc in mirek, x, y, RGB). At first use there are 3 gear
 * without short addresses.
 * SendBusData(handle, command, data, flags, address, ...): commands 0x00..0xFF are sent to the
 * gear the flags name (1 broadcast, 2 group = address 0..15, 4 short address 0..63); 0x100..0x11F
 * are the special commands (DTR, DTR1, DTR2, INITIALISE, RANDOMISE, SEARCHADDR H/M/L, COMPARE,
 * WITHDRAW, PROGRAM/VERIFY/QUERY SHORT ADDRESS, ENABLE DEVICE TYPE, TERMINATE); 0x3E7 is direct
 * arc power control with the level in data. Results as the DLL's: -1 OK, -2 NO (no answer),
 * -3 TRASH (different answers), -4 ERROR, else the answer byte (255 = YES).
 * For tests: DALISimReset(count, addressed) puts count new gear on the line (short addresses
 * 0..count-1 when addressed), DALISimGear(i, state) reads gear i: random address, short address,
 * groups, arc level, Tc, x, y, RGB (0xRRGGBB). */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

enum { DALI_OK = -1, DALI_NO = -2, DALI_TRASH = -3, DALI_ERROR = -4, YES = 255, MASK = 0xFF };
enum { DD_PORTNOTAVAIL = -1, DD_AUTODEVICE = 1, DD_DALIUSB = 11 };
enum { USB_PORT_BASE = 1024, USB_PORT_DEV_BASE = 1280, SERIAL = 470011, HANDLE = 1 };
enum { ADDR_BROADCAST = 1, ADDR_GROUP = 2, ADDR_ADDR = 4 };
enum { COLOUR_NONE, COLOUR_XY, COLOUR_TC, COLOUR_RGB };
#define MAX_GEAR 64

struct gear {
    uint32_t random;
    int shortAddress, groups, level, fade, initialised, withdrawn;
    int tc, x, y, rgb, tmpTc, tmpX, tmpY, tmpRgb, tmpType;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct gear line[MAX_GEAR];
static int gearCount = -1, portOpen, dtr, dtr1, dtr2, enabledType = -1;
static uint32_t search = 0xFFFFFF;

static uint32_t random24(void)
{
    return (uint32_t)rand() & 0xFFFFFF;
}

static void reset(int count, int addressed)
{
    int i;
    if (gearCount < 0)
        srand((unsigned)time(NULL) ^ (unsigned)getpid());
    gearCount = count < 0 ? 0 : count > MAX_GEAR ? MAX_GEAR : count;
    for (i = 0; i < gearCount; i++) {
        struct gear g = { 0 };
        g.random = random24();
        g.shortAddress = addressed ? i : MASK;
        g.level = 254;
        line[i] = g;
    }
    search = 0xFFFFFF;
    enabledType = -1;
}

static void setupOnce(void)
{
    if (gearCount < 0)
        reset(3, 0);
}

/* one answer more on the bus: no answer yet -> value, same value -> value, else a collision */
static int answer(int bus, int value)
{
    return bus == DALI_NO || bus == value ? value : DALI_TRASH;
}

static int addressed(struct gear *g, uint32_t flags, uint16_t address)
{
    if (flags & ADDR_BROADCAST)
        return 1;
    if (flags & ADDR_GROUP)
        return address < 16 && (g->groups & (1 << address));
    if (flags & ADDR_ADDR)
        return g->shortAddress != MASK && g->shortAddress == address;
    return 0;
}

/* command to one gear; returns its answer byte or -1 when it does not answer */
static int gearCommand(struct gear *g, uint32_t cmd, int data, int dt8)
{
    if (cmd == 0x3E7) {                     /* direct arc power control */
        if (data != MASK)
            g->level = data;
        return -1;
    }
    if (cmd >= 0xE0 && !dt8)                /* application extended commands need DT 8 enabled */
        return -1;
    switch (cmd) {
    case 0x00: g->level = 0; break;
    case 0x05: g->level = 254; break;
    case 0x06: g->level = 1; break;
    case 0x2E: g->fade = dtr & 0x0F; break;
    case 0x80: g->shortAddress = dtr == MASK ? MASK : (dtr >> 1) & 0x3F; break;
    case 0x91: return YES;
    case 0xA0: return g->level;
    case 0xC0: return g->groups & 0xFF;
    case 0xC1: return (g->groups >> 8) & 0xFF;
    case 0xE0: g->tmpX = dtr1 << 8 | dtr; g->tmpType = COLOUR_XY; break;
    case 0xE1: g->tmpY = dtr1 << 8 | dtr; g->tmpType = COLOUR_XY; break;
    case 0xE7: g->tmpTc = dtr1 << 8 | dtr; g->tmpType = COLOUR_TC; break;
    case 0xEB: g->tmpRgb = dtr << 16 | dtr1 << 8 | dtr2; g->tmpType = COLOUR_RGB; break;
    case 0xE2:                              /* activate the temporary colour */
        if (g->tmpType == COLOUR_XY) { g->x = g->tmpX; g->y = g->tmpY; }
        if (g->tmpType == COLOUR_TC) g->tc = g->tmpTc;
        if (g->tmpType == COLOUR_RGB) g->rgb = g->tmpRgb;
        g->tmpType = COLOUR_NONE;
        break;
    default:
        if (cmd >= 0x60 && cmd <= 0x6F) g->groups |= 1 << (cmd & 0x0F);
        if (cmd >= 0x70 && cmd <= 0x7F) g->groups &= ~(1 << (cmd & 0x0F));
        break;
    }
    return -1;
}

static int special(uint32_t cmd, int data)
{
    int i, bus = DALI_NO;
    for (i = 0; i < gearCount; i++) {
        struct gear *g = &line[i];
        int selected = g->initialised && g->random == search;
        switch (cmd) {
        case 0x100: g->initialised = g->withdrawn = 0; break;                 /* TERMINATE */
        case 0x102:                                                          /* INITIALISE */
            if (data == 0 || (data == MASK && g->shortAddress == MASK)
                || (data != MASK && (data & 1) && g->shortAddress == data >> 1)) {
                g->initialised = 1;
                g->withdrawn = 0;
            }
            break;
        case 0x103: if (g->initialised) g->random = random24(); break;       /* RANDOMISE */
        case 0x104:                                                          /* COMPARE */
            if (g->initialised && !g->withdrawn && g->random <= search) bus = answer(bus, YES);
            break;
        case 0x105: if (selected) g->withdrawn = 1; break;                   /* WITHDRAW */
        case 0x10B:                                                          /* PROGRAM SHORT ADDRESS */
            if (selected) g->shortAddress = data == MASK ? MASK : (data >> 1) & 0x3F;
            break;
        case 0x10C:                                                          /* VERIFY SHORT ADDRESS */
            if (g->initialised && g->shortAddress == ((data >> 1) & 0x3F)) bus = answer(bus, YES);
            break;
        case 0x10D:                                                          /* QUERY SHORT ADDRESS */
            if (selected) bus = answer(bus, g->shortAddress == MASK ? MASK : g->shortAddress << 1 | 1);
            break;
        }
    }
    switch (cmd) {
    case 0x101: dtr = data; break;
    case 0x111: dtr1 = data; break;
    case 0x112: dtr2 = data; break;
    case 0x108: search = (search & 0x00FFFF) | (uint32_t)data << 16; break;
    case 0x109: search = (search & 0xFF00FF) | (uint32_t)data << 8; break;
    case 0x10A: search = (search & 0xFFFF00) | (uint32_t)data; break;
    case 0x110: enabledType = data; return DALI_OK;
    }
    return cmd == 0x104 || cmd == 0x10C || cmd == 0x10D ? bus : DALI_OK;
}

int32_t GetDLLVersion(int32_t index)
{
    (void)index;
    return 0x0200;
}

int32_t OpenPort(uint32_t *port, int32_t *device, int32_t hWnd)
{
    (void)hWnd;
    if ((*device != DD_AUTODEVICE && *device != DD_DALIUSB)
        || (*port != USB_PORT_BASE && *port != USB_PORT_DEV_BASE + SERIAL))
        return DD_PORTNOTAVAIL;
    pthread_mutex_lock(&lock);
    setupOnce();
    portOpen = 1;
    pthread_mutex_unlock(&lock);
    *port = USB_PORT_DEV_BASE + SERIAL;
    *device = DD_DALIUSB;
    return HANDLE;
}

int32_t ClosePort(int32_t handle)
{
    int32_t res = DD_PORTNOTAVAIL;
    pthread_mutex_lock(&lock);
    if (handle == HANDLE && portOpen) {
        portOpen = 0;
        res = 0;
    }
    pthread_mutex_unlock(&lock);
    return res;
}

int32_t SendBusData(int32_t handle, uint32_t cmd, uint32_t data, uint32_t flags, uint16_t address,
                    uint32_t additional, uint32_t busAddress)
{
    int i, bus = DALI_NO, dt8, res;
    (void)additional;
    (void)busAddress;
    pthread_mutex_lock(&lock);
    setupOnce();
    dt8 = enabledType == 8;
    if (cmd != 0x110)
        enabledType = -1;
    if (handle != HANDLE || !portOpen) {
        res = DALI_ERROR;
    } else if (cmd >= 0x100 && cmd <= 0x11F) {
        res = special(cmd, (int)(data & 0xFF));
    } else {
        for (i = 0; i < gearCount; i++) {
            int a;
            if (!addressed(&line[i], flags, address))
                continue;
            a = gearCommand(&line[i], cmd, (int)(data & 0xFF), dt8);
            if (a >= 0)
                bus = answer(bus, a);
        }
        res = (cmd >= 0x90 && cmd <= 0xC4) ? bus : DALI_OK;
    }
    pthread_mutex_unlock(&lock);
    return res;
}

void DALISimReset(int32_t count, int32_t addressedGear)
{
    pthread_mutex_lock(&lock);
    reset(count, addressedGear);
    pthread_mutex_unlock(&lock);
}

int32_t DALISimGear(int32_t i, int32_t *state)
{
    int32_t res = -1;
    pthread_mutex_lock(&lock);
    setupOnce();
    if (i >= 0 && i < gearCount) {
        struct gear *g = &line[i];
        int32_t s[8] = { (int32_t)g->random, g->shortAddress, g->groups, g->level, g->tc, g->x, g->y, g->rgb };
        int k;
        for (k = 0; k < 8; k++)
            state[k] = s[k];
        res = 0;
    }
    pthread_mutex_unlock(&lock);
    return res;
}
