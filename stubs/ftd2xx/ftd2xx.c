/*
 * Stand-in for FTDI's D2XX driver (ftd2xx.dll / libftd2xx) and for the sensors behind it.
 * Built with gcc as libftd2xx.dll.so, the name .NET probes for DllImport("ftd2xx.dll") on Linux.
 * It exports the FT_* calls that Peldenor.IO.D2xx, Peldenor.Products.Usb and the wizard (USBH_Wizard) import, with D2XX semantics,
 * and serves each device's COM port on a pseudo-terminal linked as COM<n> in the current directory.
 *
 * Device file, named by the environment variable FTD2XX_DEVICES (plain text, one item a line;
 * blank lines and lines starting with # are skipped; leading spaces are ignored):
 *
 *   device USBPX2                 starts a device; the rest of the line is its USB description
 *   serial PX000001               serial number (at most 15 characters)
 *   location 0x2101               location id (decimal or 0x hex); must differ between devices
 *   com 21                        COM number: FT_GetComPortNumber gives it and the device is also
 *                                 served on ./COM21 (absent: no COM port, the number is -1)
 *   baud 115200                   the device's baud rate; bytes written at another rate are
 *                                 dropped (absent or 0: any rate)
 *   type 5                        FT_DEVICE type (default 5, FT232R); id 0x04036001 likewise
 *   txmax 64                      the device takes at most 64 bytes of a write, as when the write
 *                                 timeout ends first: FT_Write reports only those written
 *                                 (absent or 0: all)
 *   ENQ -> PX409\r\n2.0\r\n>      reply rule: command -> reply bytes
 *   PC => \xAA\x3B\0\0\x48\x41    stream rule: command => packet, sent every 10 ms until the
 *                                 next command
 *   RATE * -> Calibrating...\r\n  set prefix: sent before the set answer of "RATE <value>"
 *   IFILTER = 4                   a remembered setting with its starting value
 *   -> >                          a rule with no command answers an empty (or blank) command
 *
 * Replies and packets take C escapes (\r \n \t \0 \\ \xHH); surrounding spaces are trimmed, so a
 * leading or trailing space is written \x20. Every line after "device" belongs to that device.
 *
 * What a device does with the bytes it receives: a command ends at CR or LF (CR LF counts once)
 * and is trimmed of spaces. A command ends any running stream, then:
 *   - a rule with that exact command sends its reply (and starts its stream, for =>);
 *   - else "NAME value" (a space inside) is a set: the NAME * rule's reply, if any, is sent, the
 *     value is remembered and "NAME = value\r\n>" is answered;
 *   - else a query NAME with a remembered value answers "NAME = value\r\n>";
 *   - else nothing is answered.
 * Replies go back the way the command came: to the D2XX receive queue or to the COM port.
 *
 * Receive events: FT_SetEventNotification keeps the wait handle it is given; when bytes reach the
 * device's receive queue the stand-in calls the function that stubs/ftd2xx/hook registers through
 * FT_StubSetNotify, with the raw handle, and that function sets it. For the reply to a command
 * written through D2XX this happens once the handle's latency time has passed, as the chip's
 * latency timer holds a short reply back.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef uint16_t WORD;
typedef uint8_t UCHAR;
typedef DWORD FT_STATUS;
enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR,
       FT_INSUFFICIENT_RESOURCES, FT_INVALID_PARAMETER };
#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_OPEN_BY_DESCRIPTION 2
#define FT_OPEN_BY_LOCATION 4
#define FT_FLAGS_OPENED 1
#define MAXDEV 64
#define MAXRULE 64
#define MAXSET 32
#define RXMAX 65536

typedef struct { char cmd[64]; int kind; /* 0 reply, 1 stream, 2 set prefix */ UCHAR *bytes; int len; } rule_t;
typedef struct { char name[32]; char value[64]; } set_t;

/* FT_EEPROM_HEADER, the start of every FT_EEPROM_* structure */
typedef struct { DWORD deviceType; WORD VendorId, ProductId; UCHAR SerNumEnable; WORD MaxPower;
                 UCHAR SelfPowered, RemoteWakeup, PullDownEnable; } ee_header_t;

/* FT_PROGRAM_DATA up to the end of its FT232R part; what follows is left alone */
typedef struct {
  DWORD Signature1, Signature2, Version; WORD VendorId, ProductId;
  char *Manufacturer, *ManufacturerId, *Description, *SerialNumber;
  WORD MaxPower, PnP, SelfPowered, RemoteWakeup;
  UCHAR Rev4, IsoIn, IsoOut, PullDownEnable, SerNumEnable, USBVersionEnable; WORD USBVersion;
  UCHAR Rev5, IsoInA, IsoInB, IsoOutA, IsoOutB, PullDownEnable5, SerNumEnable5, USBVersionEnable5;
  WORD USBVersion5;
  UCHAR AIsHighCurrent, BIsHighCurrent, IFAIsFifo, IFAIsFifoTar, IFAIsFastSer, AIsVCP, IFBIsFifo,
        IFBIsFifoTar, IFBIsFastSer, BIsVCP;
  UCHAR UseExtOsc, HighDriveIOs, EndpointSize, PullDownEnableR, SerNumEnableR, InvertTXD,
        InvertRXD, InvertRTS, InvertCTS, InvertDTR, InvertDSR, InvertDCD, InvertRI, Cbus0, Cbus1,
        Cbus2, Cbus3, Cbus4, RIsD2XX;
} program_data_t;

typedef struct handle handle_t;
typedef struct {
  char desc[64], serial[16];
  DWORD loc, com, baud, type, id, txmax;
  rule_t rules[MAXRULE]; int nrules;
  set_t sets[MAXSET]; int nsets;
  handle_t *open;                    /* the D2XX handle while open */
  UCHAR rx[RXMAX]; int rxlen;        /* D2XX receive queue */
  char line[256]; int linelen, lastcr, lineside;
  rule_t *stream; int streamside;    /* side: 0 D2XX, 1 COM port */
  long long due;                     /* ms when a reply's receive event is set (0: none) */
  int master, slave, linked;         /* pseudo-terminal */
  char link[16];
  UCHAR ee[1024]; DWORD eelen;       /* FT_EEPROM_* structure as programmed */
  UCHAR pd[sizeof(program_data_t)]; int pdset;
  char manuf[32], manufid[16], eedesc[64], eeserial[16];
} dev_t_;

struct handle { dev_t_ *dev; int used; DWORD baud, rto, wto; UCHAR latency; void *event; };

static dev_t_ devs[MAXDEV];
static int ndev;
static handle_t handles[256];
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t rxcond = PTHREAD_COND_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static void (*notify)(void *);

void FT_StubSetNotify(void (*fn)(void *)) { notify = fn; }

static char *trim(char *s)
{
  while (isspace((UCHAR)*s)) s++;
  char *e = s + strlen(s);
  while (e > s && isspace((UCHAR)e[-1])) *--e = 0;
  return s;
}

static int unescape(const char *s, UCHAR *out)
{
  int n = 0;
  while (*s) {
    if (*s != '\\') { out[n++] = *s++; continue; }
    s++;
    switch (*s) {
    case 'r': out[n++] = '\r'; s++; break;
    case 'n': out[n++] = '\n'; s++; break;
    case 't': out[n++] = '\t'; s++; break;
    case '0': out[n++] = 0; s++; break;
    case 'x': { int v = 0, k = 0; s++;
        while (k < 2 && isxdigit((UCHAR)*s)) { v = v * 16 + (isdigit((UCHAR)*s) ? *s - '0' : (tolower(*s) - 'a' + 10)); s++; k++; }
        out[n++] = (UCHAR)v; break; }
    case 0: break;
    default: out[n++] = *s++;
    }
  }
  return n;
}

static void load(void)
{
  const char *path = getenv("FTD2XX_DEVICES");
  FILE *f = path ? fopen(path, "r") : NULL;
  char buf[1024];
  dev_t_ *d = NULL;
  if (!f) return;
  while (fgets(buf, sizeof buf, f)) {
    char *s = trim(buf), *arrow;
    if (!*s || *s == '#') continue;
    if (!strncmp(s, "device ", 7) && ndev < MAXDEV) {
      d = &devs[ndev++];
      snprintf(d->desc, sizeof d->desc, "%s", trim(s + 7));
      d->type = 5; d->id = 0x04036001; d->com = 0xFFFFFFFF; d->master = d->slave = -1;
      strcpy(d->manuf, "FTDI"); strcpy(d->manufid, "FT");
      continue;
    }
    if (!d) continue;
    if ((arrow = strstr(s, "->")) || (arrow = strstr(s, "=>"))) {
      if (d->nrules == MAXRULE) continue;
      rule_t *r = &d->rules[d->nrules++];
      r->kind = arrow[0] == '=' ? 1 : 0;
      *arrow = 0;
      char *cmd = trim(s), *rep = trim(arrow + 2);
      size_t l = strlen(cmd);
      if (l >= 2 && !strcmp(cmd + l - 2, " *")) { cmd[l - 2] = 0; r->kind = 2; }
      snprintf(r->cmd, sizeof r->cmd, "%s", trim(cmd));
      r->bytes = malloc(strlen(rep) + 1);
      r->len = unescape(rep, r->bytes);
      continue;
    }
    char *sp = s + strcspn(s, " \t"), *val = trim(sp);
    if (*sp) *sp = 0;
    if (*val == '=' && d->nsets < MAXSET) {
      set_t *st = &d->sets[d->nsets++];
      snprintf(st->name, sizeof st->name, "%s", s);
      snprintf(st->value, sizeof st->value, "%s", trim(val + 1));
    }
    else if (!strcmp(s, "serial")) snprintf(d->serial, sizeof d->serial, "%s", val);
    else if (!strcmp(s, "location")) d->loc = strtoul(val, NULL, 0);
    else if (!strcmp(s, "com")) d->com = strtoul(val, NULL, 0);
    else if (!strcmp(s, "baud")) d->baud = strtoul(val, NULL, 0);
    else if (!strcmp(s, "type")) d->type = strtoul(val, NULL, 0);
    else if (!strcmp(s, "id")) d->id = strtoul(val, NULL, 0);
    else if (!strcmp(s, "txmax")) d->txmax = strtoul(val, NULL, 0);
  }
  fclose(f);
  for (int i = 0; i < ndev; i++) {
    snprintf(devs[i].eedesc, sizeof devs[i].eedesc, "%s", devs[i].desc);
    snprintf(devs[i].eeserial, sizeof devs[i].eeserial, "%s", devs[i].serial);
  }
}

/* Sends device output back the way the command came. Called with mu held; returns the wait
   handle to set once mu is released, or NULL. */
static void *emit(dev_t_ *d, int side, const UCHAR *b, int n)
{
  if (side) {
    if (d->master >= 0 && write(d->master, b, n) < 0) { /* full or nobody reading: dropped */ }
    return NULL;
  }
  if (!d->open) return NULL;
  if (n > RXMAX - d->rxlen) n = RXMAX - d->rxlen;
  memcpy(d->rx + d->rxlen, b, n);
  d->rxlen += n;
  pthread_cond_broadcast(&rxcond);
  return n > 0 ? d->open->event : NULL;
}

static set_t *setting(dev_t_ *d, const char *name, int add)
{
  for (int i = 0; i < d->nsets; i++)
    if (!strcmp(d->sets[i].name, name)) return &d->sets[i];
  if (!add || d->nsets == MAXSET) return NULL;
  snprintf(d->sets[d->nsets].name, sizeof d->sets[0].name, "%s", name);
  return &d->sets[d->nsets++];
}

static void *command(dev_t_ *d, int side, char *cmd)
{
  char name[32], out[160];
  void *ev = NULL;
  cmd = trim(cmd);
  d->stream = NULL;
  for (int i = 0; i < d->nrules; i++) {
    rule_t *r = &d->rules[i];
    if (r->kind != 2 && !strcmp(r->cmd, cmd)) {
      if (r->kind == 1) { d->stream = r; d->streamside = side; return NULL; }
      return emit(d, side, r->bytes, r->len);
    }
  }
  char *sp = strchr(cmd, ' ');
  snprintf(name, sizeof name, "%.*s", sp ? (int)(sp - cmd) : (int)strlen(cmd), cmd);
  set_t *st = setting(d, name, sp != NULL);
  if (!*name || !st) return NULL;
  if (sp) {
    for (int i = 0; i < d->nrules; i++)
      if (d->rules[i].kind == 2 && !strcmp(d->rules[i].cmd, name))
        ev = emit(d, side, d->rules[i].bytes, d->rules[i].len);
    snprintf(st->value, sizeof st->value, "%s", trim(sp));
  }
  int n = snprintf(out, sizeof out, "%s = %s\r\n>", st->name, st->value);
  void *ev2 = emit(d, side, (UCHAR *)out, n);
  return ev2 ? ev2 : ev;
}

/* Feeds bytes received by the device; returns a wait handle to set (see emit). */
static void *receive(dev_t_ *d, int side, const UCHAR *b, int n)
{
  void *ev = NULL, *e;
  for (int i = 0; i < n; i++) {
    UCHAR c = b[i];
    if (c == '\r' || c == '\n') {
      if (!(c == '\n' && d->lastcr)) {
        d->line[d->linelen] = 0;
        d->linelen = 0;
        if ((e = command(d, side, d->line))) ev = e;
      }
      d->lastcr = c == '\r';
      continue;
    }
    d->lastcr = 0;
    if (d->linelen < (int)sizeof d->line - 1) d->line[d->linelen++] = c;
  }
  return ev;
}

static void fire(void *ev) { if (ev && notify) notify(ev); }

static speed_t speeds[][2] = { {B9600, 9600}, {B19200, 19200}, {B38400, 38400}, {B57600, 57600},
                               {B115200, 115200}, {B230400, 230400} };

static void *service(void *arg)
{
  (void)arg;
  UCHAR buf[512];
  struct timespec now, last = { 0, 0 };
  for (;;) {
    struct pollfd p[MAXDEV];
    int np = 0;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < ndev; i++)
      if (devs[i].master >= 0) { p[np].fd = devs[i].master; p[np].events = POLLIN; np++; }
    pthread_mutex_unlock(&mu);
    poll(p, np, 10);
    clock_gettime(CLOCK_MONOTONIC, &now);
    int tick = (now.tv_sec - last.tv_sec) * 1000 + (now.tv_nsec - last.tv_nsec) / 1000000 >= 10;
    if (tick) last = now;
    pthread_mutex_lock(&mu);
    void *evs[MAXDEV] = { 0 };
    for (int i = 0; i < ndev; i++) {
      dev_t_ *d = &devs[i];
      if (d->master >= 0) {
        int n = read(d->master, buf, sizeof buf);
        ioctl(d->slave, TIOCNXCL);  /* SerialPort sets exclusive mode; let it open again later */
        if (n > 0) {
          struct termios t;
          DWORD baud = 0;
          if (tcgetattr(d->master, &t) == 0)
            for (size_t k = 0; k < sizeof speeds / sizeof speeds[0]; k++)
              if (cfgetospeed(&t) == speeds[k][0]) baud = speeds[k][1];
          if (!d->baud || baud == d->baud) receive(d, 1, buf, n);
        }
      }
      if (d->stream && tick) evs[i] = emit(d, d->streamside, d->stream->bytes, d->stream->len);
      if (d->due && now.tv_sec * 1000LL + now.tv_nsec / 1000000 >= d->due) {
        d->due = 0;
        if (!evs[i] && d->open) evs[i] = d->open->event;
      }
    }
    pthread_mutex_unlock(&mu);
    for (int i = 0; i < ndev; i++) fire(evs[i]);
  }
  return NULL;
}

static void init(void)
{
  pthread_t t;
  load();
  pthread_create(&t, NULL, service, NULL);
  pthread_detach(t);
}

static handle_t *get(void *h)
{
  pthread_once(&once, init);
  handle_t *hd = h;
  if (hd < handles || hd >= handles + 256 || !hd->used) return NULL;
  return hd;
}

#define HANDLE(h) handle_t *hd = get(h); if (!hd) return FT_INVALID_HANDLE; dev_t_ *d = hd->dev; (void)d

static void relink(dev_t_ *d)
{
  if (d->master < 0) return;
  if (d->open && d->linked) { unlink(d->link); d->linked = 0; }
  if (!d->open && !d->linked) {
    unlink(d->link);
    d->linked = symlink(ptsname(d->master), d->link) == 0;
  }
}

FT_STATUS FT_CreateDeviceInfoList(DWORD *n)
{
  pthread_once(&once, init);
  *n = ndev;
  return FT_OK;
}

FT_STATUS FT_GetDeviceInfoDetail(DWORD i, DWORD *flags, DWORD *type, DWORD *id, DWORD *loc,
                                 char *serial, char *desc, void **h)
{
  pthread_once(&once, init);
  if (i >= (DWORD)ndev) return FT_DEVICE_NOT_FOUND;
  pthread_mutex_lock(&mu);
  dev_t_ *d = &devs[i];
  *flags = d->open ? FT_FLAGS_OPENED : 0;
  *type = d->type; *id = d->id; *loc = d->loc;
  if (serial) strcpy(serial, d->serial);
  if (desc) strcpy(desc, d->desc);
  *h = NULL;  /* a handle given here would be closed by whoever wraps it */
  pthread_mutex_unlock(&mu);
  return FT_OK;
}

typedef struct { DWORD flags, type, id, loc; char serial[16], desc[64]; void *h; } node_t;

FT_STATUS FT_GetDeviceInfoList(node_t *nodes, DWORD *n)
{
  pthread_once(&once, init);
  for (int i = 0; i < ndev; i++)
    FT_GetDeviceInfoDetail(i, &nodes[i].flags, &nodes[i].type, &nodes[i].id, &nodes[i].loc,
                           nodes[i].serial, nodes[i].desc, &nodes[i].h);
  *n = ndev;
  return FT_OK;
}

FT_STATUS FT_OpenEx(void *arg, DWORD flags, void **h)
{
  pthread_once(&once, init);
  dev_t_ *d = NULL;
  *h = NULL;
  for (int i = 0; i < ndev && !d; i++) {
    if (flags == FT_OPEN_BY_LOCATION ? devs[i].loc == (DWORD)(uintptr_t)arg
        : arg && !strcmp(arg, flags == FT_OPEN_BY_SERIAL_NUMBER ? devs[i].serial : devs[i].desc))
      d = &devs[i];
  }
  if (!d) return FT_DEVICE_NOT_FOUND;
  pthread_mutex_lock(&mu);
  FT_STATUS st = FT_DEVICE_NOT_OPENED;
  for (int i = 0; i < 256 && !d->open; i++)
    if (!handles[i].used) {
      handles[i] = (handle_t){ .dev = d, .used = 1, .baud = 9600, .latency = 16 };
      d->open = &handles[i];
      d->rxlen = 0;
      relink(d);
      *h = d->open;
      st = FT_OK;
    }
  pthread_mutex_unlock(&mu);
  return st;
}

FT_STATUS FT_Close(void *h)
{
  HANDLE(h);
  pthread_mutex_lock(&mu);
  hd->used = 0;
  d->open = NULL;
  relink(d);
  pthread_cond_broadcast(&rxcond);
  pthread_mutex_unlock(&mu);
  return FT_OK;
}

int FT_W32_CloseHandle(void *h) { return FT_Close(h) == FT_OK; }

FT_STATUS FT_GetComPortNumber(void *h, int32_t *com)
{
  HANDLE(h);
  *com = (int32_t)d->com;
  if (d->com == 0xFFFFFFFF) return FT_OK;
  pthread_mutex_lock(&mu);
  if (d->master < 0) {
    int m = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
    struct termios t;
    if (m >= 0 && grantpt(m) == 0 && unlockpt(m) == 0) {
      d->slave = open(ptsname(m), O_RDWR | O_NOCTTY);  /* kept open so the master never hangs up */
      tcgetattr(d->slave, &t);
      cfmakeraw(&t);
      tcsetattr(d->slave, TCSANOW, &t);
      snprintf(d->link, sizeof d->link, "COM%u", d->com);
      d->master = m;
      relink(d);
    }
  }
  pthread_mutex_unlock(&mu);
  return FT_OK;
}

FT_STATUS FT_GetLibraryVersion(DWORD *v) { *v = 0x00030216; return FT_OK; }

FT_STATUS FT_GetDriverVersion(void *h, DWORD *v) { HANDLE(h); *v = 0x00020812; return FT_OK; }

FT_STATUS FT_ResetDevice(void *h) { HANDLE(h); return FT_OK; }

FT_STATUS FT_ResetPort(void *h) { HANDLE(h); return FT_OK; }

FT_STATUS FT_CyclePort(void *h)
{
  HANDLE(h);
  pthread_mutex_lock(&mu);
  d->stream = NULL;
  d->rxlen = 0;
  pthread_mutex_unlock(&mu);
  return FT_OK;
}

FT_STATUS FT_SetBaudRate(void *h, DWORD baud) { HANDLE(h); hd->baud = baud; return FT_OK; }

FT_STATUS FT_SetTimeouts(void *h, DWORD rto, DWORD wto) { HANDLE(h); hd->rto = rto; hd->wto = wto; return FT_OK; }

FT_STATUS FT_SetDataCharacteristics(void *h, UCHAR bits, UCHAR stop, UCHAR parity)
{
  HANDLE(h);
  return bits == 7 || bits == 8 ? FT_OK : FT_INVALID_PARAMETER;
}

FT_STATUS FT_SetFlowControl(void *h, WORD flow, UCHAR xon, UCHAR xoff) { HANDLE(h); return FT_OK; }

FT_STATUS FT_GetLatencyTimer(void *h, UCHAR *t) { HANDLE(h); *t = hd->latency; return FT_OK; }

FT_STATUS FT_SetLatencyTimer(void *h, UCHAR t) { HANDLE(h); hd->latency = t; return FT_OK; }

FT_STATUS FT_SetUSBParameters(void *h, DWORD in, DWORD out) { HANDLE(h); return FT_OK; }

FT_STATUS FT_GetQueueStatus(void *h, DWORD *n)
{
  HANDLE(h);
  pthread_mutex_lock(&mu);
  *n = d->rxlen;
  pthread_mutex_unlock(&mu);
  return FT_OK;
}

FT_STATUS FT_GetQueueStatusEx(void *h, DWORD *n) { return FT_GetQueueStatus(h, n); }

FT_STATUS FT_Read(void *h, UCHAR *buf, DWORD n, DWORD *got)
{
  HANDLE(h);
  struct timespec end;
  clock_gettime(CLOCK_REALTIME, &end);
  end.tv_sec += hd->rto / 1000;
  end.tv_nsec += (hd->rto % 1000) * 1000000L;
  if (end.tv_nsec >= 1000000000L) { end.tv_sec++; end.tv_nsec -= 1000000000L; }
  pthread_mutex_lock(&mu);
  while (hd->used && d->rxlen < (int)n) {
    if (hd->rto == 0 || hd->rto == 0xFFFFFFFF) pthread_cond_wait(&rxcond, &mu);
    else if (pthread_cond_timedwait(&rxcond, &mu, &end) == ETIMEDOUT) break;
  }
  int k = d->rxlen < (int)n ? d->rxlen : (int)n;
  memcpy(buf, d->rx, k);
  memmove(d->rx, d->rx + k, d->rxlen - k);
  d->rxlen -= k;
  *got = k;
  pthread_mutex_unlock(&mu);
  return FT_OK;
}

FT_STATUS FT_Write(void *h, const UCHAR *buf, DWORD n, DWORD *written)
{
  HANDLE(h);
  void *ev = NULL;
  if (d->txmax && n > d->txmax) n = d->txmax;
  pthread_mutex_lock(&mu);
  if (!d->baud || hd->baud == d->baud) ev = receive(d, 0, buf, n);
  /* Like the chip's latency timer, a reply's receive event comes after the latency time, so a
     caller that writes a command and then starts waiting for the event still gets it. */
  if (ev) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    d->due = now.tv_sec * 1000LL + now.tv_nsec / 1000000 + hd->latency;
    ev = NULL;
  }
  pthread_mutex_unlock(&mu);
  fire(ev);
  *written = n;
  return FT_OK;
}

FT_STATUS FT_SetEventNotification(void *h, DWORD mask, void *event)
{
  HANDLE(h);
  hd->event = event;
  return FT_OK;
}

static void eestrings(dev_t_ *d, char *m, char *mid, char *desc, char *serial, int program)
{
  char *mine[] = { d->manuf, d->manufid, d->eedesc, d->eeserial }, *theirs[] = { m, mid, desc, serial };
  size_t size[] = { sizeof d->manuf, sizeof d->manufid, sizeof d->eedesc, sizeof d->eeserial };
  for (int i = 0; i < 4; i++)
    if (theirs[i]) {
      if (program) snprintf(mine[i], size[i], "%s", theirs[i]);
      else strcpy(theirs[i], mine[i]);
    }
}

FT_STATUS FT_EEPROM_Read(void *h, void *data, DWORD size, char *m, char *mid, char *desc, char *serial)
{
  HANDLE(h);
  if (size < sizeof(ee_header_t) || size > sizeof d->ee) return FT_INVALID_PARAMETER;
  if (d->eelen == size) memcpy(data, d->ee, size);
  else {
    ee_header_t *e = data;
    e->VendorId = d->id >> 16; e->ProductId = d->id & 0xFFFF; e->MaxPower = 90; e->SerNumEnable = 1;
  }
  eestrings(d, m, mid, desc, serial, 0);
  return FT_OK;
}

FT_STATUS FT_EEPROM_Program(void *h, void *data, DWORD size, char *m, char *mid, char *desc, char *serial)
{
  HANDLE(h);
  if (size < sizeof(ee_header_t) || size > sizeof d->ee) return FT_INVALID_PARAMETER;
  memcpy(d->ee, data, size);
  d->eelen = size;
  eestrings(d, m, mid, desc, serial, 1);
  return FT_OK;
}

#define PDTAIL offsetof(program_data_t, MaxPower)
#define PDEND (offsetof(program_data_t, RIsD2XX) + 1)
FT_STATUS FT_EE_Read(void *h, program_data_t *p)
{
  HANDLE(h);
  if (d->pdset) {
    p->VendorId = ((program_data_t *)d->pd)->VendorId;
    p->ProductId = ((program_data_t *)d->pd)->ProductId;
    memcpy((UCHAR *)p + PDTAIL, d->pd + PDTAIL, PDEND - PDTAIL);
  }
  else { p->VendorId = d->id >> 16; p->ProductId = d->id & 0xFFFF; p->MaxPower = 90; p->SerNumEnable = 1; }
  eestrings(d, p->Manufacturer, p->ManufacturerId, p->Description, p->SerialNumber, 0);
  return FT_OK;
}

FT_STATUS FT_EE_Program(void *h, program_data_t *p)
{
  HANDLE(h);
  memcpy(d->pd, p, PDEND);
  d->pdset = 1;
  eestrings(d, p->Manufacturer, p->ManufacturerId, p->Description, p->SerialNumber, 1);
  return FT_OK;
}
