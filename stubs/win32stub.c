/*
 * win32stub.c: a stand-in for Windows (user32, kernel32, hid, setupapi) and for the USB card
 * reader, so that the programs can run under Mono on Linux here. It is not used on Windows, where
 * the same code talks to the real system.
 *
 * stubs/run builds it into stubs/lib/libwin32stub.so, with libuser32.so, libkernel32.so, libhid.so
 * and libsetupapi.so as symlinks to it: Mono loads one library and every entry shares one state.
 * It holds only the entries the DllImports in src/Win32.cs and src/Hid.cs use.
 *
 * State folder: $WIN32STUB (default /tmp/win32stub), shared by every process started with it:
 *   card       a UID in hex: a card on the reader (0C and 50 answer it; in work mode 1 the reader
 *              types it once, in the format of its 14 parameters)
 *   keys       text typed as a person types (~120 ms a key, US layout); deleted once taken
 *   unplugged  while it exists, the reader is not connected
 *   typed.txt  what the foreground window receives (characters; Enter as a new line)
 *   params, mode, wl   the reader's 14 parameters, work mode and white-label settings (hex text)
 * Only a process with a WH_KEYBOARD_LL hook types `card` and `keys`.
 *
 * Mono on 64-bit Linux: C# bool = 4-byte int, IntPtr = intptr_t, CharSet.Unicode strings are
 * UTF-16, and SetLastError=true reads errno, which is set here to the Win32 error code.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

/* Handles live at 0x7E000000 and up, far from real file descriptors and pointers. */
#define H_FILE   0x7E000000  /* + slot (1..255): an open HID interface */
#define H_SET    0x7E010000  /* + 2*n + plugged: a device list, a snapshot of "plugged" */
#define H_PREP   0x7E020000  /* + 1 + device: preparsed data */
#define H_HOOK   0x7E030000  /* + n: the keyboard hook */
#define H_MODULE 0x7E040000
#define H_OTHER  0x7E050001  /* a window of "another application" */

/* Win32 error codes */
enum { ERR_INVALID_FUNCTION = 1, ERR_FILE_NOT_FOUND = 2, ERR_ACCESS_DENIED = 5, ERR_INVALID_HANDLE = 6,
       ERR_INVALID_PARAMETER = 87, ERR_INSUFFICIENT_BUF = 122, ERR_NO_MORE_ITEMS = 259,
       ERR_DEVICE_NOT_CONN = 1167, ERR_INVALID_HOOK = 1426, ERR_INVALID_USER_BUF = 1784 };

/* ------------------------------------------------------------------ state folder */

static char dirpath[480];
static pthread_once_t dir_once = PTHREAD_ONCE_INIT;

static void dir_init(void)
{
    const char *e = getenv("WIN32STUB");
    snprintf(dirpath, sizeof dirpath, "%s", e && *e ? e : "/tmp/win32stub");
    for (char *p = dirpath + 1; ; p++) {          /* mkdir -p */
        if (*p == '/' || !*p) {
            char c = *p; *p = 0; mkdir(dirpath, 0777); *p = c;
            if (!c) break;
        }
    }
}

static const char *sp(char *out, const char *name)
{
    pthread_once(&dir_once, dir_init);
    snprintf(out, 512, "%s/%s", dirpath, name);
    return out;
}

static int exists(const char *name) { char p[512]; return access(sp(p, name), F_OK) == 0; }
static int plugged(void) { return !exists("unplugged"); }

/* Reads a file as hex bytes (spaces, ':' and '-' allowed between them). Returns the count, or -1
   when missing, too long or not hex. */
static int read_hex(const char *name, uint8_t *b, int max)
{
    char p[512], t[256]; int n = 0, half = -1;
    FILE *f = fopen(sp(p, name), "r");
    if (!f) return -1;
    size_t len = fread(t, 1, sizeof t - 1, f); fclose(f); t[len] = 0;
    for (char *c = t; *c; c++) {
        if (isspace((unsigned char)*c) || *c == ':' || *c == '-') { if (half >= 0) return -1; continue; }
        if (!isxdigit((unsigned char)*c)) return -1;
        int v = isdigit((unsigned char)*c) ? *c - '0' : (*c | 32) - 'a' + 10;
        if (half < 0) half = v;
        else { if (n >= max) return -1; b[n++] = (uint8_t)(half * 16 + v); half = -1; }
    }
    return half >= 0 ? -1 : n;
}

/* Writes bytes as hex text, through a temporary file so no reader sees half of it. */
static void write_hex(const char *name, const uint8_t *b, int n)
{
    char p[512], tmp[540];
    sp(p, name); snprintf(tmp, sizeof tmp, "%s.%d.tmp", p, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    for (int i = 0; i < n; i++) fprintf(f, i ? " %02X" : "%02X", b[i]);
    fputc('\n', f); fclose(f);
    rename(tmp, p);
}

static const uint8_t FACTORY[14] = { 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 1 };
static const uint8_t WL_DEFAULT[8] = { 0x01, 0, 0, 0, 1, 1, 0x01, 0 };

static void load_params(uint8_t *p) { if (read_hex("params", p, 14) != 14) memcpy(p, FACTORY, 14); }
static void load_wl(uint8_t *w) { if (read_hex("wl", w, 8) != 8) memcpy(w, WL_DEFAULT, 8); }
static int load_mode(void) { uint8_t m; return read_hex("mode", &m, 1) == 1 ? m : 1; }
static int card_uid(uint8_t *u) { return read_hex("card", u, 10); }

/* ------------------------------------------------------------------ devices */

static const uint8_t HID_GUID[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                      0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };

static const struct dev {
    uint16_t vid, pid, usage, page, in, out, feat;
    int reader;
    const char *path;
} devs[3] = {
    { 0xFFFF, 0x0035, 0x06, 0x01, 9, 2, 0, 1,     /* the reader's keyboard interface */
      "\\\\?\\hid#vid_ffff&pid_0035&mi_00#8&1f2e3d4c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}\\kbd" },
    { 0xFFFF, 0x0035, 0x01, 0xFF00, 0, 0, 64, 1,  /* its configuration interface */
      "\\\\?\\hid#vid_ffff&pid_0035&mi_01#8&2a3b4c5d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}" },
    { 0x1234, 0x5678, 0x02, 0x01, 5, 0, 0, 0,     /* an unrelated HID device (a mouse) */
      "\\\\?\\hid#vid_1234&pid_5678#7&3c4d5e6f&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}" },
};

static pthread_mutex_t hid_mu = PTHREAD_MUTEX_INITIALIZER;
static int htab[256];              /* open handles: device + 1, 0 when free */
static uint8_t reply[3][64];       /* the pending reply of each device, as the device holds it */
static int nsets;

static int dev_of(intptr_t h)
{
    intptr_t i = h - H_FILE;
    if (i < 1 || i > 255) return -1;
    pthread_mutex_lock(&hid_mu);
    int d = htab[i] - 1;
    pthread_mutex_unlock(&hid_mu);
    return d;
}

/* A handle of a device that can answer now, else -1 with errno set. */
static int live(intptr_t h)
{
    int d = dev_of(h);
    if (d < 0) { errno = ERR_INVALID_HANDLE; return -1; }
    if (devs[d].reader && !plugged()) { errno = ERR_DEVICE_NOT_CONN; return -1; }
    return d;
}

/* The devices listed in a set: 0..2 when the reader was plugged in, else only 2. */
static int set_list(intptr_t set, int *l)
{
    if ((set & ~(intptr_t)0xFFFF) != H_SET) return -1;
    int n = 0;
    if (set & 1) { l[n++] = 0; l[n++] = 1; }
    l[n++] = 2;
    return n;
}

/* ------------------------------------------------------------------ frames */

/* ZKTeco: 02 ADDR LEN CMD DATA BCC 03 -> 02 ADDR LEN STATUS DATA BCC 03. Returns the reply's
   length, 0 when the request does not check out. */
static int zk(const uint8_t *f, int n, uint8_t *out)
{
    int len = f[2];
    if (len < 1 || len + 5 > n) return 0;
    uint8_t bcc = 0;
    for (int i = 1; i < len + 3; i++) bcc ^= f[i];
    if (bcc != f[len + 3] || f[len + 4] != 0x03) return 0;
    const uint8_t *data = f + 4;
    int nd = len - 1, dn = 0, st = 0, un;
    uint8_t d[32], u[10];
    switch (f[3]) {
    case 0x09: if (nd < 1 || data[0] > 1) st = 1; else write_hex("mode", data, 1); break;
    case 0x0A: d[dn++] = (uint8_t)load_mode(); break;
    case 0x0C:                                        /* card type (ISO 14443 A), then the UID */
        if ((un = card_uid(u)) <= 0) st = 1;
        else { d[dn++] = 0x01; memcpy(d + dn, u, un); dn += un; }
        break;
    case 0x50: if ((un = card_uid(u)) <= 0) st = 1; else { memcpy(d, u, un); dn = un; } break;
    case 0x0D: case 0x0E: case 0x11: break;           /* antenna on / off, beep */
    case 0x12: if (nd != 14) st = 1; else write_hex("params", data, 14); break;
    case 0x13: load_params(d); dn = 14; break;
    case 0x14: d[dn++] = 0x01; break;                 /* supported: ISO 14443 A */
    default: st = 1;
    }
    out[0] = 0x02; out[1] = f[1]; out[2] = (uint8_t)(dn + 1); out[3] = (uint8_t)st;
    memcpy(out + 4, d, dn);
    bcc = 0;
    for (int i = 1; i < dn + 4; i++) bcc ^= out[i];
    out[dn + 4] = bcc; out[dn + 5] = 0x03;
    return dn + 6;
}

/* White-label: AA BB LEN ID CMD DATA BCC -> AA BB LEN ID STATUS CMD DATA BCC. */
static int wl(const uint8_t *f, int n, uint8_t *out)
{
    int len = f[2];
    if (len < 2 || len + 4 > n) return 0;
    uint8_t bcc = 0;
    for (int i = 2; i < len + 3; i++) bcc ^= f[i];
    if (bcc != f[len + 3]) return 0;
    uint8_t cmd = f[4], d[8];
    int nd = len - 2, dn = 0, st = 0;
    if (cmd == 0x82) { if (nd < 8) st = 1; else write_hex("wl", f + 5, 8); }
    else if (cmd == 0x83) { load_wl(d); dn = 8; }
    else st = 1;
    out[0] = 0xAA; out[1] = 0xBB; out[2] = (uint8_t)(dn + 3); out[3] = f[3];
    out[4] = (uint8_t)st; out[5] = cmd;
    memcpy(out + 6, d, dn);
    bcc = 0;
    for (int i = 2; i < dn + 6; i++) bcc ^= out[i];
    out[dn + 6] = bcc;
    return dn + 7;
}

/* ------------------------------------------------------------------ hid, setupapi, kernel32 */

void HidD_GetHidGuid(uint8_t *g) { memcpy(g, HID_GUID, 16); }

intptr_t SetupDiGetClassDevs(const uint8_t *g, const WCHAR *en, intptr_t parent, int flags)
{
    (void)g; (void)en; (void)parent; (void)flags;
    return H_SET + 2 * (__atomic_add_fetch(&nsets, 1, __ATOMIC_RELAXED) & 0x7FFF) + plugged();
}

typedef struct { int cbSize; uint8_t guid[16]; int flags; intptr_t reserved; } DEVICE_INTERFACE_DATA;

BOOL SetupDiEnumDeviceInterfaces(intptr_t set, intptr_t info, const uint8_t *g, int index, DEVICE_INTERFACE_DATA *did)
{
    (void)info; (void)g;
    int l[3], n = set_list(set, l);
    if (n < 0) { errno = ERR_INVALID_HANDLE; return 0; }
    if (!did || did->cbSize != (int)sizeof *did) { errno = ERR_INVALID_USER_BUF; return 0; }
    if (index < 0 || index >= n) { errno = ERR_NO_MORE_ITEMS; return 0; }
    memcpy(did->guid, HID_GUID, 16);
    did->flags = 1;                                   /* SPINT_ACTIVE */
    did->reserved = l[index] + 1;
    errno = 0; return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_W: DWORD cbSize, then the UTF-16 path at offset 4. */
BOOL SetupDiGetDeviceInterfaceDetail(intptr_t set, DEVICE_INTERFACE_DATA *did, uint8_t *detail, int size, int *need, intptr_t info)
{
    (void)info;
    int l[3], d = did ? (int)did->reserved - 1 : -1;
    if (set_list(set, l) < 0) { errno = ERR_INVALID_HANDLE; return 0; }
    if (d < 0 || d > 2) { errno = ERR_INVALID_PARAMETER; return 0; }
    const char *path = devs[d].path;
    int len = (int)strlen(path), req = 4 + 2 * (len + 1);
    if (need) *need = req;
    if (!detail) { errno = ERR_INSUFFICIENT_BUF; return 0; }
    uint32_t cb; memcpy(&cb, detail, 4);
    if (cb != (sizeof(void *) == 8 ? 8 : 6)) { errno = ERR_INVALID_USER_BUF; return 0; }
    if (size < req) { errno = ERR_INSUFFICIENT_BUF; return 0; }
    for (int i = 0; i <= len; i++) { WCHAR c = (uint8_t)path[i]; memcpy(detail + 4 + 2 * i, &c, 2); }
    errno = 0; return 1;
}

BOOL SetupDiDestroyDeviceInfoList(intptr_t set) { int l[3]; return set_list(set, l) > 0; }

intptr_t CreateFile(const WCHAR *name, uint32_t access, uint32_t share, intptr_t sec, uint32_t disp, uint32_t flags, intptr_t tmpl)
{
    (void)share; (void)sec; (void)disp; (void)flags; (void)tmpl;
    char a[256]; int i = 0;
    for (; name && name[i] && i < 255; i++) a[i] = name[i] < 128 ? (char)name[i] : '?';
    a[i] = 0;
    int d = -1;
    for (int k = 0; k < 3; k++) if (!strcasecmp(a, devs[k].path)) d = k;
    if (d < 0 || (devs[d].reader && !plugged())) { errno = ERR_FILE_NOT_FOUND; return -1; }
    /* Windows keeps keyboards to itself: only a handle without access opens. */
    if (d == 0 && (access & 0xC0000000u)) { errno = ERR_ACCESS_DENIED; return -1; }
    pthread_mutex_lock(&hid_mu);
    int s = 1;
    while (s < 256 && htab[s]) s++;
    if (s < 256) htab[s] = d + 1;
    pthread_mutex_unlock(&hid_mu);
    if (s == 256) { errno = 4; return -1; }           /* ERROR_TOO_MANY_OPEN_FILES */
    errno = 0; return H_FILE + s;
}

BOOL CloseHandle(intptr_t h)
{
    if (dev_of(h) < 0) { errno = ERR_INVALID_HANDLE; return 0; }
    pthread_mutex_lock(&hid_mu);
    htab[h - H_FILE] = 0;
    pthread_mutex_unlock(&hid_mu);
    errno = 0; return 1;
}

typedef struct { int size; uint16_t vid, pid, version; } HIDD_ATTRIBUTES;

BOOL HidD_GetAttributes(intptr_t h, HIDD_ATTRIBUTES *a)
{
    int d = live(h);
    if (d < 0 || !a) return 0;
    a->vid = devs[d].vid; a->pid = devs[d].pid; a->version = 0x0100;
    return 1;
}

BOOL HidD_GetPreparsedData(intptr_t h, intptr_t *pp)
{
    int d = live(h);
    if (d < 0 || !pp) return 0;
    *pp = H_PREP + 1 + d;
    return 1;
}

BOOL HidD_FreePreparsedData(intptr_t pp) { return pp >= H_PREP + 1 && pp <= H_PREP + 3; }

int HidP_GetCaps(intptr_t pp, uint16_t *caps)
{
    if (pp < H_PREP + 1 || pp > H_PREP + 3) return (int)0xC0110001;  /* HIDP_STATUS_INVALID_PREPARSED_DATA */
    const struct dev *v = &devs[pp - H_PREP - 1];
    memset(caps, 0, 32 * sizeof *caps);
    caps[0] = v->usage; caps[1] = v->page; caps[2] = v->in; caps[3] = v->out; caps[4] = v->feat;
    caps[22] = 1;                                     /* NumberLinkCollectionNodes */
    return 0x00110000;                                /* HIDP_STATUS_SUCCESS */
}

/* buf = report ID 00, then the frame, zero padded to the feature report length. */
BOOL HidD_SetFeature(intptr_t h, const uint8_t *buf, int len)
{
    int d = live(h);
    if (d < 0) return 0;
    int fl = devs[d].feat;
    if (!fl) { errno = ERR_INVALID_FUNCTION; return 0; }
    if (!buf || len < fl || buf[0] != 0) { errno = ERR_INVALID_PARAMETER; return 0; }
    uint8_t out[64] = { 0 };
    const uint8_t *f = buf + 1;
    if (f[0] == 0x02) zk(f, fl - 1, out);
    else if (f[0] == 0xAA && f[1] == 0xBB) wl(f, fl - 1, out);
    pthread_mutex_lock(&hid_mu);
    memcpy(reply[d], out, sizeof out);                /* a request without a reply clears it */
    pthread_mutex_unlock(&hid_mu);
    errno = 0; return 1;
}

/* Fills buf with 00 and the pending reply, zero padded (all zeros when there is none). */
BOOL HidD_GetFeature(intptr_t h, uint8_t *buf, int len)
{
    int d = live(h);
    if (d < 0) return 0;
    int fl = devs[d].feat;
    if (!fl) { errno = ERR_INVALID_FUNCTION; return 0; }
    if (!buf || len < fl) { errno = ERR_INVALID_PARAMETER; return 0; }
    memset(buf, 0, len);
    pthread_mutex_lock(&hid_mu);
    memcpy(buf + 1, reply[d], fl - 1);
    pthread_mutex_unlock(&hid_mu);
    errno = 0; return 1;
}

/* ------------------------------------------------------------------ keyboard, US layout */

/* Set-1 scan code, virtual key, character without and with Shift (0: none). */
static const struct key { uint8_t scan, vk; char lo, hi; } keys[] = {
    {0x01,0x1B,0,0}, {0x02,'1','1','!'}, {0x03,'2','2','@'}, {0x04,'3','3','#'}, {0x05,'4','4','$'},
    {0x06,'5','5','%'}, {0x07,'6','6','^'}, {0x08,'7','7','&'}, {0x09,'8','8','*'}, {0x0A,'9','9','('},
    {0x0B,'0','0',')'}, {0x0C,0xBD,'-','_'}, {0x0D,0xBB,'=','+'}, {0x0E,0x08,0,0}, {0x0F,0x09,'\t','\t'},
    {0x10,'Q','q','Q'}, {0x11,'W','w','W'}, {0x12,'E','e','E'}, {0x13,'R','r','R'}, {0x14,'T','t','T'},
    {0x15,'Y','y','Y'}, {0x16,'U','u','U'}, {0x17,'I','i','I'}, {0x18,'O','o','O'}, {0x19,'P','p','P'},
    {0x1A,0xDB,'[','{'}, {0x1B,0xDD,']','}'}, {0x1C,0x0D,'\n','\n'}, {0x1D,0xA2,0,0},
    {0x1E,'A','a','A'}, {0x1F,'S','s','S'}, {0x20,'D','d','D'}, {0x21,'F','f','F'}, {0x22,'G','g','G'},
    {0x23,'H','h','H'}, {0x24,'J','j','J'}, {0x25,'K','k','K'}, {0x26,'L','l','L'}, {0x27,0xBA,';',':'},
    {0x28,0xDE,'\'','"'}, {0x29,0xC0,'`','~'}, {0x2A,0xA0,0,0}, {0x2B,0xDC,'\\','|'},
    {0x2C,'Z','z','Z'}, {0x2D,'X','x','X'}, {0x2E,'C','c','C'}, {0x2F,'V','v','V'}, {0x30,'B','b','B'},
    {0x31,'N','n','N'}, {0x32,'M','m','M'}, {0x33,0xBC,',','<'}, {0x34,0xBE,'.','>'}, {0x35,0xBF,'/','?'},
    {0x36,0xA1,0,0}, {0x38,0xA4,0,0}, {0x39,0x20,' ',' '}, {0x3A,0x14,0,0},
};
#define NKEYS (int)(sizeof keys / sizeof keys[0])

/* The generic Shift, Ctrl and Alt keys are the left ones. */
static unsigned sided(unsigned vk) { return vk == 0x10 ? 0xA0 : vk == 0x11 ? 0xA2 : vk == 0x12 ? 0xA4 : vk; }
static const struct key *by_vk(unsigned vk)
{
    vk = sided(vk);
    for (int i = 0; i < NKEYS; i++) if (keys[i].vk == vk) return &keys[i];
    return NULL;
}
static const struct key *by_scan(unsigned sc)
{
    for (int i = 0; i < NKEYS; i++) if (keys[i].scan == sc) return &keys[i];
    return NULL;
}

/* MAPVK_VK_TO_VSC 0: VK -> scan code; MAPVK_VSC_TO_VK 1: scan code -> VK (Shift, Ctrl, Alt
   without side, as Windows does). */
uint32_t MapVirtualKey(uint32_t code, uint32_t type)
{
    const struct key *k = type == 0 ? by_vk(code) : type == 1 ? by_scan(code) : NULL;
    if (!k) return 0;
    if (type == 0) return k->scan;
    return k->vk >= 0xA0 && k->vk <= 0xA5 ? 0x10 + (k->vk - 0xA0) / 2 : k->vk;
}

typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wparam, intptr_t lparam);

static pthread_mutex_t key_mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;  /* a hook may call SendInput */
static volatile HOOKPROC hook;
static intptr_t hook_handle;
static volatile uint8_t held[256];  /* keys that reached the foreground and are down */
static WCHAR surrogate;
static intptr_t foreground = H_OTHER;

static uint32_t ticks(void)
{
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

static void append(const char *s, size_t n)
{
    char p[512];
    int fd = open(sp(p, "typed.txt"), O_WRONLY | O_CREAT | O_APPEND, 0666);
    if (fd < 0) return;
    if (write(fd, s, n) < 0) { /* nothing to do */ }
    close(fd);
}

/* A UTF-16 unit as UTF-8, joining surrogate pairs. */
static void append_utf16(WCHAR c)
{
    char b[4]; uint32_t u = c; int n = 0;
    if (c >= 0xD800 && c < 0xDC00) { surrogate = c; return; }
    if (c >= 0xDC00 && c < 0xE000) { if (!surrogate) return; u = 0x10000 + ((surrogate - 0xD800) << 10) + (c - 0xDC00); }
    surrogate = 0;
    if (u == '\r') u = '\n';
    int extra = u < 0x80 ? 0 : u < 0x800 ? 1 : u < 0x10000 ? 2 : 3;
    b[n++] = (char)(extra ? (0xFF << (7 - extra) & 0xFF) | u >> 6 * extra : u);
    while (extra--) b[n++] = (char)(0x80 | (u >> 6 * extra & 63));
    append(b, n);
}

/* One key event: first the hook, then (unless swallowed) the foreground window. */
static void key_event(unsigned vk, unsigned scan, unsigned flags, uintptr_t extra)
{
    pthread_mutex_lock(&key_mu);
    int up = (flags & 0x80) != 0;
    HOOKPROC p = hook;
    if (p) {
        KBDLLHOOKSTRUCT k = { vk, scan, flags, ticks(), extra };
        if (p(0, up ? 0x101 : 0x100, (intptr_t)&k) != 0) { pthread_mutex_unlock(&key_mu); return; }
    }
    if (vk == 0xE7) { if (!up) append_utf16((WCHAR)scan); }   /* VK_PACKET: a Unicode char */
    else {
        const struct key *k = vk ? by_vk(vk) : by_scan(scan);
        if (k) vk = k->vk;
        if (vk && vk < 256) held[vk] = !up;
        int shift = held[0xA0] || held[0xA1], ctl = held[0xA2] || held[0xA3] || held[0xA4] || held[0xA5];
        char c = k ? (shift ? k->hi : k->lo) : 0;
        if (!up && c && !ctl) append(&c, 1);
    }
    pthread_mutex_unlock(&key_mu);
}

short GetAsyncKeyState(int vk)
{
    if (vk < 0 || vk > 255) return 0;
    int down = vk == 0x10 ? held[0xA0] || held[0xA1] : vk == 0x11 ? held[0xA2] || held[0xA3]
             : vk == 0x12 ? held[0xA4] || held[0xA5] : held[vk];
    return down ? (short)0x8000 : 0;
}

typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { int dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

uint32_t SendInput(uint32_t n, const INPUT *in, int size)
{
    if (!in || size != (int)sizeof(INPUT)) { errno = ERR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&key_mu);                      /* one call's events go in together */
    for (uint32_t i = 0; i < n; i++) {
        if (in[i].type != 1) continue;
        const KEYBDINPUT *k = &in[i].u.ki;
        unsigned vk = sided(k->vk), sc = k->scan;
        unsigned f = 0x10 | (k->flags & 2 ? 0x80 : 0) | (k->flags & 1);     /* INJECTED, UP, EXTENDED */
        if (k->flags & 4) vk = 0xE7;                                        /* KEYEVENTF_UNICODE */
        else if (k->flags & 8) { const struct key *s = by_scan(sc); vk = s ? s->vk : 0; }  /* SCANCODE */
        key_event(vk, sc, f, k->extra);
    }
    pthread_mutex_unlock(&key_mu);
    errno = 0; return n;
}

intptr_t GetForegroundWindow(void) { return foreground; }
BOOL SetForegroundWindow(intptr_t w) { if (!w) return 0; foreground = w; return 1; }

/* ------------------------------------------------------------------ the typing thread */

/* A character typed on the US layout: Shift when needed, then the key. gap_us between events. */
static void type_char(char c, int gap_us)
{
    const struct key *k = NULL;
    int shift = 0;
    if (c == '\r') return;
    for (int i = 0; i < NKEYS && !k; i++) {
        if (keys[i].lo == c) k = &keys[i];
        else if (keys[i].hi == c) { k = &keys[i]; shift = 1; }
    }
    if (!k) return;
    if (shift) { key_event(0xA0, 0x2A, 0, 0); usleep(gap_us); }
    key_event(k->vk, k->scan, 0, 0); usleep(gap_us);
    key_event(k->vk, k->scan, 0x80, 0); usleep(gap_us);
    if (shift) { key_event(0xA0, 0x2A, 0x80, 0); usleep(gap_us); }
}

static void hex(char *s, const uint8_t *b, int n) { for (int i = 0; i < n; i++) sprintf(s + 2 * i, "%02X", b[i]); }
static void dec(char *s, const uint8_t *b, int n, int digits)
{
    unsigned long long v = 0;
    for (int i = 0; i < n; i++) v = v << 8 | b[i];
    sprintf(s, "%0*llu", digits, v);
}
static void reverse(uint8_t *b, int n) { for (int i = 0; i < n / 2; i++) { uint8_t t = b[i]; b[i] = b[n - 1 - i]; b[n - 1 - i] = t; } }

/* What the reader types for a UID under its 14 parameters (see the ZKTeco page's examples). */
static void card_text(const uint8_t *uid, int n, const uint8_t *p, char *out)
{
    int fmt = 6, rv = p[12] != 1;
    for (int i = 7; i >= 0; i--) if (p[i]) fmt = i;
    uint8_t u[10], f4[4] = { 0 }, b8[8] = { 0 };
    int m = n;
    memcpy(u, uid, n);
    if ((fmt == 6 || fmt == 7) && m > 4 && u[0] == 0x88) memmove(u, u + 1, --m);  /* skip the cascade byte */
    int s = p[13] == 1 || m < 4 ? 0 : m - 4;                                      /* first or last four */
    for (int i = 0; i < 4 && s + i < m; i++) f4[(m < 4 ? 4 - m : 0) + i] = u[s + i];
    if (rv) reverse(f4, 4);
    char t[40];
    switch (fmt) {
    case 0: case 6: dec(t, f4, 4, 10); break;
    case 1: case 7: hex(t, f4, 4); break;
    case 2: dec(t, f4 + 1, 3, 8); break;
    case 3: strcpy(t, "00"); dec(t + 2, f4 + 1, 3, 8); break;
    case 4:                       /* 2H4D + 2H4D: not described; here each byte pair as hex + decimal */
        sprintf(t, "%02X%04u%02X%04u", f4[0], f4[1], f4[2], f4[3]);
        break;
    default:                      /* 5: eight bytes in hex; a 7-byte UID gets 88 in front */
        if (n == 7) { b8[0] = 0x88; memcpy(b8 + 1, uid, 7); }
        else for (int i = 0; i < 8 && i < n; i++) b8[(n < 8 ? 8 - n : 0) + i] = uid[i];
        if (rv) reverse(b8, 8);
        hex(t, b8, 8);
    }
    int len = (int)strlen(t);
    sprintf(out, "%s%.*s%s%s%s%s", p[8] ? ";" : "", len / 2, t, p[9] ? ";" : "", t + len / 2,
            p[10] ? "?" : "", p[11] ? "\n" : "");
}

/* Text is typed by a short-lived thread of its own: under Mono a thread that has called the hook
   is a managed thread, and Mono waits for those at exit; this one is gone once the text is typed,
   so the watching thread never holds the program open. */
struct typing { const char *text; int gap_us; };
static void *typing_thread(void *arg)
{
    struct typing *t = arg;
    for (const char *c = t->text; *c && hook; c++) type_char(*c, t->gap_us);
    return NULL;
}
static void type_text(const char *text, int gap_us)
{
    struct typing t = { text, gap_us };
    pthread_t th;
    if (pthread_create(&th, NULL, typing_thread, &t) == 0) pthread_join(th, NULL);
}

static void *watch(void *arg)
{
    (void)arg;
    struct stat last = { 0 };
    char kp[512], cp[512], claim[560];
    sp(kp, "keys"); sp(cp, "card");
    snprintf(claim, sizeof claim, "%s.%d", kp, (int)getpid());
    for (;;) {
        usleep(50000);
        if (!hook) continue;
        struct stat st;
        struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
        long long now = ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
        /* keys: taken once it has content and has not changed for 30 ms */
        if (stat(kp, &st) == 0 && st.st_size > 0 && now - (st.st_mtim.tv_sec * 1000LL + st.st_mtim.tv_nsec / 1000000) >= 30
            && rename(kp, claim) == 0) {
            char text[4096];
            FILE *f = fopen(claim, "r");
            size_t len = f ? fread(text, 1, sizeof text - 1, f) : 0;
            if (f) fclose(f);
            unlink(claim);
            text[len] = 0;
            type_text(text, 60000);
        }
        /* card: typed once per card put on the reader (a new or rewritten file) */
        if (stat(cp, &st) != 0) { memset(&last, 0, sizeof last); continue; }
        if (st.st_ino == last.st_ino && st.st_mtim.tv_sec == last.st_mtim.tv_sec && st.st_mtim.tv_nsec == last.st_mtim.tv_nsec
            && st.st_size == last.st_size) continue;
        if (now - (st.st_mtim.tv_sec * 1000LL + st.st_mtim.tv_nsec / 1000000) < 30 || !plugged()) continue;
        uint8_t uid[10], par[14];
        int n = card_uid(uid);
        if (n <= 0) continue;
        last = st;
        if (load_mode() != 1) continue;
        load_params(par);
        char text[64];
        card_text(uid, n, par, text);
        type_text(text, 4000);
    }
    return NULL;
}

static void start_watch(void) { pthread_t t; if (pthread_create(&t, NULL, watch, NULL) == 0) pthread_detach(t); }

intptr_t SetWindowsHookEx(int id, HOOKPROC proc, intptr_t mod, uint32_t thread)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    (void)mod; (void)thread;
    if (id != 13 || !proc) { errno = ERR_INVALID_HOOK; return 0; }
    pthread_mutex_lock(&key_mu);
    hook = proc;
    static int nhooks;
    intptr_t h = hook_handle = H_HOOK + (++nhooks & 0xFFFF);
    pthread_mutex_unlock(&key_mu);
    pthread_once(&once, start_watch);
    errno = 0; return h;
}

intptr_t CallNextHookEx(intptr_t h, int code, intptr_t wparam, intptr_t lparam)
{
    (void)h; (void)code; (void)wparam; (void)lparam;
    return 0;                                         /* no other hook in the chain */
}

BOOL UnhookWindowsHookEx(intptr_t h)
{
    pthread_mutex_lock(&key_mu);
    int ok = h && h == hook_handle && hook;
    if (ok) hook = NULL;
    pthread_mutex_unlock(&key_mu);
    return ok;
}

intptr_t GetModuleHandle(const WCHAR *name) { (void)name; return H_MODULE; }
