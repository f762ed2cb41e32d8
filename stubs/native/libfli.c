/* Stand-in for the older LANVENO device library (focuser, filter wheel and legacy camera devices): only the functions this project calls. */
/*
 * Built into bin/libfli.x64.so, the file Mono loads for DllImport "libfli.x64.dll"; strings are
 * ANSI. It reports three USB devices; the list and Open take only those whose device type (domain
 * bits 0x0F00) and interface (low byte) match the domain asked for:
 *   flifoc0  "LANVENO USB Focuser"             domain 0x302 (Usb | Focuser)
 *   flicam0  "LANVENO Legacy Camera KAF-1600"  domain 0x102 (Usb | Camera)
 *   flifw0   "LANVENO USB Filter Wheel"        domain 0x202 (Usb | FilterWheel)
 * Calls return 0 or a negated errno value, as Wrapper.HandleError reads them; a handle that is not
 * open, or is of another device, fails with -EBADF. The devices keep their state while the
 * library is loaded. Ambient temperature: 21.5 C, falling 0.5 C an hour.
 * Focuser: an extent of LANVENO_FOCUSER_EXTENT steps (default 7000), read at each Open, which
 * stops the motor. It moves 5000 steps a second toward the target of the last step or home
 * command, so a move lasts a few status polls. At power-up it stands at half the extent and its
 * status carries 0x08 (homing state unknown) until it has been homed once. Its internal sensor
 * (channel 0) reads 1.5 C above ambient, the external one (channel 1) ambient.
 * Filter wheel: five named filters (0 Luminance, 1 Red, 2 Green, 3 Blue, 4 H-alpha) on the physical
 * wheel (active wheel 0x100; there is no wheel on a camera's port). It turns one way only, a
 * quarter second from one filter to the next, so a change lasts a few status polls; its position
 * is the filter in the light path, passing ones included. At power-up it stands at filter 2, not
 * homed; homing turns it on to filter 0, and from then on its status carries 0x08 (homed).
 * Camera: 1544 x 1028 pixels of 9 um, visible from (8, 4); an image area is its upper left sensor
 * pixel and that corner plus the binned size, as LegacyCamera sends it. Each binned pixel is bias
 * 1000 ADU, plus for each sensor pixel it sums a dark current (by CCD temperature) and, for a
 * normal frame or with the shutter held open, light rising from left to right and top to bottom,
 * times the exposure, at 1.5 e-/ADU, plus read noise of the camera mode; flood and RBI flush
 * frames fill every pixel. The CCD moves 0.5 C a second toward the set point, at most 45 C below
 * ambient; the heat sink (channel 1) warms with the cooler power.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define USB 2
#define TYPES 0x0F00
#define NH 16       /* open handles at most */
#define SPEED 5000. /* focuser steps a second */
#define NF 5        /* filters on the wheel */
#define SLOT .25    /* seconds from one filter to the next */
#define W 1544      /* camera array; columns below X0 and rows below Y0 are masked */
#define H 1028
#define X0 8
#define Y0 4
#define BIAS 1000
#define GAIN 1.5    /* electrons per ADU */
#define FULL 89000. /* full well, electrons */

enum { FOC, CAM, WHL, NDEV };
static const struct { const char *file, *model, *serial; int domain; } devs[NDEV] = {
	{ "flifoc0", "LANVENO USB Focuser", "LVF-0107", USB | 0x300 },
	{ "flicam0", "LANVENO Legacy Camera KAF-1600", "LVC-0042", USB | 0x100 },
	{ "flifw0", "LANVENO USB Filter Wheel", "LVW-0031", USB | 0x200 },
};
static const char *filters[NF] = { "Luminance", "Red", "Green", "Blue", "H-alpha" };
static const char *modes[] = { "1 MHz low noise", "8 MHz fast" };
static const double noise[] = { 9, 16 }; /* read noise by mode, electrons */

static int handle[NH];           /* device + 1 behind each handle (handle = index + 1) */
static int lock[NDEV], on[NDEV]; /* handle that holds the lock; powered up */
static int list[NDEV], nlist, next;

static struct { int ext, pos, p0, target, homing, homed; double t0; } f;
static struct { int pos, p0, n, homing, homed; double t0; } w; /* wheel: n filters to pass from p0 */

typedef struct { int x, y, w, h, hb, vb, exp, type; } Set;
static struct {
	Set s;                 /* settings */
	struct { Set s; int lit, mode, count; double dark, start; } k; /* the frame taken */
	int state, row;        /* 0 idle, 1 exposing, 2 rows to read; next row */
	int shutter, mode, setpoint;
	double sp, ccd, tt;
} c;

static double secs(void)
{
	static double t0;
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	if (!t0) t0 = t.tv_sec + t.tv_nsec / 1e9;
	return t.tv_sec + t.tv_nsec / 1e9 - t0;
}

static double ambient(void) { return 21.5 - secs() / 7200; }

static int dev(int h) { return h > 0 && h <= NH ? handle[h - 1] - 1 : -1; }

static int match(int i, int domain) { return (domain & TYPES) == (devs[i].domain & TYPES) && (domain & 0xFF) == USB; }

static int extent(void)
{
	const char *e = getenv("LANVENO_FOCUSER_EXTENT");
	return e && *e ? atoi(e) : 7000;
}

/* Brings the focuser position up to now; homing ends on reaching 0. */
static void step(void)
{
	double d = (secs() - f.t0) * SPEED;
	int n = abs(f.target - f.p0);
	f.pos = d >= n ? f.target : f.p0 + (f.target > f.p0 ? (int)d : -(int)d);
	if (f.homing && !f.pos) f.homing = 0, f.homed = 1;
}

static void go(int target)
{
	step();
	f.p0 = f.pos;
	f.t0 = secs();
	f.target = target < 0 ? 0 : target > f.ext ? f.ext : target;
	f.homing = 0;
}

/* Brings the wheel position up to now; returns whether it still turns. Homing ends on arrival. */
static int turning(void)
{
	int d = (int)((secs() - w.t0) / SLOT);
	w.pos = (w.p0 + (d < w.n ? d : w.n)) % NF;
	if (d < w.n) return 1;
	if (w.homing) w.homing = 0, w.homed = 1;
	return 0;
}

static void turn(int filter)
{
	turning();
	w.p0 = w.pos;
	w.n = (filter - w.pos + NF) % NF;
	w.t0 = secs();
	w.homing = 0;
}

static double coolto(void)
{
	double a = ambient();
	return !c.setpoint || c.sp > a ? a : c.sp < a - 45 ? a - 45 : c.sp;
}

static void cool(void)
{
	double t = secs(), to = coolto(), s = (t - c.tt) / 2, d = to - c.ccd;
	c.tt = t;
	c.ccd = d > s ? c.ccd + s : d < -s ? c.ccd - s : to;
}

static double power(void)
{
	double d;
	cool();
	d = ambient() - c.ccd;
	return c.ccd > coolto() + .05 ? 100 : d > 0 ? d / 45 * 100 : 0;
}

/* Ends the exposure once its time has passed. */
static void poll(void)
{
	if (c.state == 1 && (secs() - c.k.start) * 1000 >= c.k.s.exp) c.state = 2, c.row = 0;
}

static double rnd(uint32_t a)
{
	a ^= a >> 16, a *= 0x7feb352d, a ^= a >> 15, a *= 0x846ca68b, a ^= a >> 16;
	return a / 4294967296.;
}

/* Binned pixel (i, j) of the frame taken, in ADU. */
static uint16_t pixel(int i, int j)
{
	Set *s = &c.k.s;
	double e = 0, t = s->exp / 1000.;
	for (int y = s->y + j * s->vb; y < s->y + (j + 1) * s->vb; y++)
		for (int x = s->x + i * s->hb; x < s->x + (i + 1) * s->hb; x++) {
			int lit = c.k.lit && x >= X0 && y >= Y0 && x < W && y < H;
			double v = s->type >= 2 ? FULL : ((lit ? 300 + 900. * (x - X0) / (W - X0) + 600. * (y - Y0) / (H - Y0) : 0) + c.k.dark) * t;
			e += v < FULL ? v : FULL;
		}
	e = BIAS + e / GAIN + noise[c.k.mode] * 3.46 / GAIN * (rnd(i * 7919u + j * 104729u + c.k.count * 1299709u) - .5);
	return e > 65535 ? 65535 : (uint16_t)e;
}

int LANVENOGetLibVersion(char *ver, int len)
{
	snprintf(ver, len, "LANVENO device library stand-in 1.0");
	return 0;
}

int LANVENOCreateList(int domain)
{
	nlist = next = 0;
	for (int i = 0; i < NDEV; i++)
		if (match(i, domain)) list[nlist++] = i;
	return 0;
}

int LANVENODeleteList(void)
{
	nlist = next = 0;
	return 0;
}

int LANVENOListNext(int *domain, char *file, int fnlen, char *name, int namelen)
{
	*domain = 0;
	if (next >= nlist) return -ENODEV;
	*domain = devs[list[next]].domain;
	snprintf(file, fnlen, "%s", devs[list[next]].file);
	snprintf(name, namelen, "%s", devs[list[next++]].model);
	return 0;
}

int LANVENOListFirst(int *domain, char *file, int fnlen, char *name, int namelen)
{
	next = 0;
	return LANVENOListNext(domain, file, fnlen, name, namelen);
}

int LANVENOOpen(int *h, const char *name, int domain)
{
	int i = 0, k = 0;
	*h = -1;
	while (i < NDEV && (strcmp(name, devs[i].file) || !match(i, domain))) i++;
	if (i == NDEV) return -ENODEV;
	while (k < NH && handle[k]) k++;
	if (k == NH) return -EMFILE;
	handle[k] = i + 1;
	*h = k + 1;
	if (i == FOC) {
		step();
		if (!on[i]) f.pos = extent() / 2;
		f.ext = extent();
		f.pos = f.pos < 0 ? 0 : f.pos > f.ext ? f.ext : f.pos;
		f.p0 = f.target = f.pos;
		f.homing = 0;
	} else if (i == WHL) {
		if (!on[i]) w.pos = w.p0 = 2;
	} else if (!on[i]) {
		c.s = (Set){ X0, Y0, W - X0, H - Y0, 1, 1, 0, 0 };
		c.ccd = ambient();
		c.tt = secs();
	}
	on[i] = 1;
	return 0;
}

int LANVENOClose(int h)
{
	int d = dev(h);
	if (d < 0) return -EBADF;
	if (lock[d] == h) lock[d] = 0;
	handle[h - 1] = 0;
	return 0;
}

int LANVENOLockDevice(int h)
{
	int d = dev(h);
	if (d < 0) return -EBADF;
	if (lock[d] && lock[d] != h) return -EBUSY;
	lock[d] = h;
	return 0;
}

int LANVENOUnlockDevice(int h)
{
	int d = dev(h);
	if (d < 0) return -EBADF;
	if (lock[d] != h) return -EPERM;
	lock[d] = 0;
	return 0;
}

int LANVENOGetSerialString(int h, char *serial, int len)
{
	if (dev(h) < 0) return -EBADF;
	snprintf(serial, len, "%s", devs[dev(h)].serial);
	return 0;
}

int LANVENOReadTemperature(int h, int channel, double *t)
{
	int d = dev(h);
	if (d < 0 || d == WHL) return -EBADF;
	if (channel != 0 && channel != 1) return -EINVAL;
	if (d == FOC) *t = ambient() + (channel ? 0 : 1.5);
	else *t = channel ? ambient() + power() / 20 : (cool(), c.ccd);
	return 0;
}

/* Focuser: MovingIn 0x01, MovingOut 0x02, Homing 0x04, homing state unknown 0x08, at home 0x80.
 * Filter wheel: MovingCw 0x02, Homing 0x04, HomeSucceeded 0x08, at home (filter 0, homed) 0x80.
 * Camera: Exposing 0x02, then ReadingCcd 0x03 with DataReady 0x80000000 until the last row is read. */
int LANVENOGetDeviceStatus(int h, int *status)
{
	int d = dev(h);
	*status = 0;
	if (d < 0) return -EBADF;
	if (d == FOC) {
		step();
		*status = (f.pos < f.target ? 2 : f.pos > f.target ? 1 : 0) | (f.homing ? 4 : 0) | (!f.homed ? 8 : !f.pos ? 0x80 : 0);
	} else if (d == WHL) {
		int moving = turning();
		*status = (moving ? 2 : 0) | (w.homing ? 4 : 0) | (w.homed ? 8 : 0) | (w.homed && !moving && !w.pos ? 0x80 : 0);
	} else {
		poll();
		*status = c.state == 1 ? 2 : c.state == 2 ? (int)(0x80000000u | 3) : 0;
	}
	return 0;
}

/* Focuser */

int LANVENOGetFocuserExtent(int h, int *ext)
{
	*ext = 0;
	if (dev(h) != FOC) return -EBADF;
	*ext = f.ext;
	return 0;
}

int LANVENOStepMotorAsync(int h, int steps)
{
	if (dev(h) != FOC) return -EBADF;
	step();
	go(f.pos + steps); /* 0 steps stops the motor */
	return 0;
}

int LANVENOHomeDevice(int h)
{
	if (dev(h) == WHL) {
		turn(0);
		w.homing = 1;
		return 0;
	}
	if (dev(h) != FOC) return -EBADF;
	go(0);
	f.homing = 1;
	return 0;
}

int LANVENOGetStepperPosition(int h, int *pos)
{
	*pos = 0;
	if (dev(h) != FOC) return -EBADF;
	step();
	*pos = f.pos;
	return 0;
}

int LANVENOGetStepsRemaining(int h, int *steps)
{
	*steps = 0;
	if (dev(h) != FOC) return -EBADF;
	step();
	*steps = abs(f.target - f.pos);
	return 0;
}

/* Filter wheel */

int LANVENOSetActiveWheel(int h, int wheel)
{
	if (dev(h) != WHL) return -EBADF;
	return wheel == 0x100 ? 0 : -ENODEV;
}

int LANVENOGetFilterCount(int h, int *n)
{
	*n = 0;
	if (dev(h) != WHL) return -EBADF;
	*n = NF;
	return 0;
}

int LANVENOGetFilterName(int h, int filter, char *name, int len)
{
	if (dev(h) != WHL) return -EBADF;
	if (filter < 0 || filter >= NF) return -EINVAL;
	snprintf(name, len, "%s", filters[filter]);
	return 0;
}

/* Starts the wheel turning to the filter and returns at once. */
int LANVENOSetFilterPos(int h, int filter)
{
	if (dev(h) != WHL) return -EBADF;
	if (filter < 0 || filter >= NF) return -EINVAL;
	turn(filter);
	return 0;
}

int LANVENOGetFilterPos(int h, int *filter)
{
	*filter = 0;
	if (dev(h) != WHL) return -EBADF;
	turning();
	*filter = w.pos;
	return 0;
}

/* Camera */

int LANVENOGetPixelSize(int h, double *x, double *y)
{
	*x = *y = 0;
	if (dev(h) != CAM) return -EBADF;
	*x = *y = 9e-6; /* metres */
	return 0;
}

int LANVENOGetVisibleArea(int h, int *ulx, int *uly, int *lrx, int *lry)
{
	*ulx = *uly = *lrx = *lry = 0;
	if (dev(h) != CAM) return -EBADF;
	*ulx = X0, *uly = Y0, *lrx = W, *lry = H;
	return 0;
}

int LANVENOSetImageArea(int h, int ulx, int uly, int lrx, int lry)
{
	if (dev(h) != CAM) return -EBADF;
	if (ulx < 0 || uly < 0 || lrx <= ulx || lry <= uly || lrx > W || lry > H) return -EINVAL;
	c.s.x = ulx, c.s.y = uly, c.s.w = lrx - ulx, c.s.h = lry - uly;
	return 0;
}

int LANVENOSetHBin(int h, int bin)
{
	if (dev(h) != CAM) return -EBADF;
	if (bin < 1 || bin > 16) return -EINVAL;
	c.s.hb = bin;
	return 0;
}

int LANVENOSetVBin(int h, int bin)
{
	if (dev(h) != CAM) return -EBADF;
	if (bin < 1 || bin > 16) return -EINVAL;
	c.s.vb = bin;
	return 0;
}

int LANVENOSetExposureTime(int h, int ms)
{
	if (dev(h) != CAM) return -EBADF;
	if (ms < 0) return -EINVAL;
	c.s.exp = ms;
	return 0;
}

/* Normal 0, Dark 1, Flood 2, RbiFlush 3. */
int LANVENOSetFrameType(int h, int type)
{
	if (dev(h) != CAM) return -EBADF;
	if (type < 0 || type > 3) return -EINVAL;
	c.s.type = type;
	return 0;
}

/* Close 0, Open 1: holds the shutter open or closed outside a normal frame's exposure. */
int LANVENOControlShutter(int h, int shutter)
{
	if (dev(h) != CAM) return -EBADF;
	if (shutter != 0 && shutter != 1) return -EINVAL;
	c.shutter = shutter;
	return 0;
}

/* The sensor has no TDI readout: only rate 0 (off) is taken. */
int LANVENOSetTDI(int64_t h, int64_t rate, int64_t flags)
{
	if (dev((int)h) != CAM) return -EBADF;
	return rate ? -EINVAL : 0;
}

int LANVENOExposeFrame(int h)
{
	if (dev(h) != CAM) return -EBADF;
	poll();
	if (c.state == 1) return -EBUSY;
	cool();
	c.k.s = c.s;
	c.k.lit = c.s.type == 0 || c.shutter;
	c.k.mode = c.mode;
	c.k.count++;
	c.k.dark = .02 + (c.ccd > -40 ? (c.ccd + 40) * (c.ccd + 40) / 3600 : 0);
	c.k.start = secs();
	c.state = 1;
	poll();
	return 0;
}

int LANVENOGetExposureStatus(int h, int *left)
{
	*left = 0;
	if (dev(h) != CAM) return -EBADF;
	poll();
	if (c.state == 1) *left = c.k.s.exp - (int)((secs() - c.k.start) * 1000);
	return 0;
}

int LANVENOCancelExposure(int h)
{
	if (dev(h) != CAM) return -EBADF;
	c.state = 0;
	return 0;
}

/* Writes the next row of the frame taken, 16 bits a pixel, at most width pixels of it. */
int LANVENOGrabRow(int h, uint16_t *buff, int width)
{
	if (dev(h) != CAM) return -EBADF;
	poll();
	if (c.state != 2) return c.state ? -EBUSY : -ENODATA;
	for (int i = 0; i < c.k.s.w && i < width; i++) buff[i] = pixel(i, c.row);
	if (++c.row == c.k.s.h) c.state = 0;
	return 0;
}

int LANVENOSetTemperature(int h, double t)
{
	if (dev(h) != CAM) return -EBADF;
	cool();
	c.sp = t;
	c.setpoint = 1;
	return 0;
}

int LANVENOGetCoolerPower(int h, double *p)
{
	*p = 0;
	if (dev(h) != CAM) return -EBADF;
	*p = power();
	return 0;
}

int LANVENOGetCameraModeString(int h, int index, char *mode, int size)
{
	if (dev(h) != CAM) return -EBADF;
	if (index < 0 || index > 1) return -EINVAL;
	snprintf(mode, size, "%s", modes[index]);
	return 0;
}

int LANVENOSetCameraMode(int h, int index)
{
	if (dev(h) != CAM) return -EBADF;
	if (index < 0 || index > 1) return -EINVAL;
	c.mode = index;
	return 0;
}
