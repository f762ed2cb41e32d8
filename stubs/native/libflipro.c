/* Stand-in for the Pro camera SDK native library (device): only the functions this project calls. */
/*
 * Built into bin/libflipro.x64.so, the file Mono loads for DllImport "libflipro.x64.dll".
 * It reports one USB camera; LANVENO_CAMERA_MODEL picks the model:
 *   4040 (default)  Kepler GSENSE4040, 4096 x 4096, modes HDR, LDR
 *   2020            Kepler GSENSE2020, 2048 x 2048, modes HDR, LDR
 *   400             Kepler GSENSE400,  2048 x 2048, modes LDR, LDR Low Noise, HDR
 *   DC230           Cobalt DC230-42,   1024 x 1024, modes LDR, LDR Low Noise (frame layout: cobaltframe)
 *   other values    no camera connected
 * A frame is computed from the image area, binning, exposure, gains, shutter, frame type, LED and a
 * frame counter: a metadata block (version 3, big-endian, as LanvenoProFrameMetadata parses it), then
 * each binned row packed 12 bits a pixel (2 pixels in 3 bytes); in an HDR mode every row comes twice,
 * low gain then high gain. WrapperPro.UnpackVideoFrame reads this layout.
 * The camera has a shutter (without the override it opens by itself for light frames), an LED, no
 * GPS receiver, and 1 KB of NV storage that holds its calibration block (see nvinit).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define META 384
#define AMBIENT 20.0
#define BIAS 100

typedef uint16_t wch;
typedef struct { wch name[256], serial[256], path[1024]; int32_t conn; uint32_t vid, pid; int32_t speed; } DevInfo;
typedef struct { uint32_t index; wch name[32]; } SenseMode;
typedef struct { uint32_t value, dev; } GainValue;
#pragma pack(push, 1)
typedef struct {
	uint32_t size, version, type, width, height, depths, bintable, blackmax, sunmax, lowgain, highgain, globalgain, rowscan;
	uint16_t postdummy, predummy;
	uint8_t hinvert, vinvert;
	uint32_t nv, prerefrows, postrefrows, metasize;
} Caps;
#pragma pack(pop)

/* gains: gain values (thousandths) by device setting; none: settings 0..ngains-1 follow the ramps
 * GainTables.cs builds the Kepler 4040 gains by. The gain table goes out sorted by value, without
 * settings that repeat a gain (as CGainTablesGSENSE4040.2.cs lists them). per/hdrper: exposure
 * period in ns, as LanvenoProFrameMetadata counts it. Caps: CAMERACAP (Pack 1). */
typedef struct {
	const char *key, *name;
	uint32_t type, pid, width, height, pixel10, per, hdrper, maxbin;
	const char *modes[4];
	const uint32_t *gains;
	uint32_t ngains;
} Model;

static const uint32_t gains400[] = { 660, 1850, 2490, 3680, 1290, 3700, 4950, 7250 };
static const Model models[] = {
	{ "4040", "LANVENO Kepler KL4040", 0x01004040, 14, 4096, 4096, 90, 10320, 10320, 4, { "HDR", "LDR" }, 0, 64 },
	{ "2020", "LANVENO Kepler KL2020", 0x01002020, 14, 2048, 2048, 65, 10260, 10260, 4, { "HDR", "LDR" }, 0, 64 },
	{ "400", "LANVENO Kepler KL400", 0x01000400, 14, 2048, 2048, 110, 10260, 20520, 4, { "LDR", "LDR Low Noise", "HDR" }, gains400, 8 },
	{ "DC230", "LANVENO Cobalt DC230-42", 0x03023042, 14, 1024, 1024, 150, 10000, 10000, 4, { "LDR", "LDR Low Noise" }, 0, 64 },
};

static struct {
	const Model *m;
	int h, mode, shutter, setpoint, run, type, override, led, lit;
	uint32_t gain[2], x, y, w, hgt, bin, frames, sent, count, ng, nmodes, black[2], sun[2], track[2], ledus;
	uint64_t exp;
	int64_t t0, tt;
	double cool, sp;
	GainValue gt[64];
} c;
static int lasthandle;
static uint8_t nv[1024];
static const Model *nvmodel;

static int bad(int h) { return h <= 0 || h != c.h; }

static int64_t now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000000000LL + t.tv_nsec;
}

static void wput(wch *d, const char *s, size_t n)
{
	size_t i = 0;
	for (; s[i] && i + 1 < n; i++) d[i] = s[i];
	d[i] = 0;
}

static int wsame(const wch *a, const wch *b)
{
	while (*a && *a == *b) a++, b++;
	return *a == *b;
}

static const Model *model(void)
{
	const char *e = getenv("LANVENO_CAMERA_MODEL");
	for (size_t i = 0; i < sizeof models / sizeof *models; i++)
		if (!strcmp(e && *e ? e : "4040", models[i].key)) return &models[i];
	return 0;
}

static void info(DevInfo *d, const Model *m)
{
	char s[64];
	memset(d, 0, sizeof *d);
	wput(d->name, m->name, 256);
	snprintf(s, sizeof s, "KL%s-0001", m->key);
	wput(d->serial, s, 256);
	snprintf(s, sizeof s, "usb:stand-in/%s", m->key);
	wput(d->path, s, 1024);
	d->vid = 0x0F18;
	d->pid = m->pid;
	d->speed = 2;
}

/* The cooler moves 0.5 C a second toward the set point, kept between ambient and 40 C below it,
 * or back to ambient while none is set. */
static void temps(void)
{
	int64_t t = now();
	double to = !c.setpoint || c.sp > AMBIENT ? AMBIENT : c.sp < AMBIENT - 40 ? AMBIENT - 40 : c.sp;
	double step = (t - c.tt) / 2e9, d = to - c.cool;
	c.tt = t;
	c.cool = d > step ? c.cool + step : d < -step ? c.cool - step : to;
}

static uint32_t gainvalue(uint32_t dev)
{
	for (uint32_t k = 0; k < c.ng; k++)
		if (c.gt[k].dev == dev) return c.gt[k].value;
	return 1000;
}

static int hdr(void) { return strstr(c.m->modes[c.mode], "HDR") != 0; }

static uint32_t bintable(void)
{
	uint32_t n = 0;
	for (uint32_t b = 1; b <= c.m->maxbin; b *= 2) n += 4;
	return n;
}

static uint32_t rowbytes(void) { return (c.w / c.bin + 1) / 2 * 3; }

static int cobalt(void) { return c.m->type >> 24 == 3; }

/* Cobalt: a line holds a whole sensor row, binned. */
static uint32_t cobaltline(void) { return (c.m->width / 2 + c.bin - 1) / c.bin * 2; }

/* Cobalt: the binned rows its two channels read, m each: from row *r0 down and from row
 * *r0 + 2m - 1 up, around the image area as GetUnscrambledCobaltImageData takes them apart. */
static uint32_t cobaltrows(int32_t *r0)
{
	int32_t v = c.m->height, b = c.bin, y = c.y, e = c.y + c.hgt - 1, half = v / 2, m;
	if (e + 1 < half || y >= half) {
		m = (c.hgt + b - 1) / b;
		*r0 = y / b - (y >= half ? m : 0);
	} else {
		m = b > 1 ? ((v - e < y ? e - (v + 1) / 2 : half - y) + b - 1) / b : half - y > e - half + 1 ? half - y : e - half + 1;
		*r0 = half / b - m;
	}
	return m;
}

static uint32_t framesize(void)
{
	int32_t r0;
	return META + (cobalt() ? 4 * cobaltrows(&r0) * cobaltline() : c.hgt / c.bin * (hdr() + 1) * rowbytes());
}

static void be(uint8_t *p, uint32_t v, int n)
{
	while (n--) p[n] = v, v >>= 8;
}

static void metadata(uint8_t *p)
{
	int t = (int)(c.cool * 10 + (c.cool < 0 ? -0.5 : 0.5)), hd = hdr();
	memset(p, 0, META);
	be(p, 0x4D657461, 4);
	be(p + 4, META, 2);
	be(p + 6, 3, 2);
	strncpy((char *)p + 8, c.m->name, 40);
	snprintf((char *)p + 48, 24, "KL%s-0001", c.m->key);
	be(p + 76, c.setpoint ? (uint32_t)(int)(c.sp * 10) : 0, 2);
	p[78] = (uint8_t)((AMBIENT - c.cool) * 255 / 40);
	p[79] = 12;
	p[80] = 11;
	be(p + 81, c.w, 2);
	be(p + 83, c.hgt, 2);
	be(p + 85, (uint32_t)(c.exp / (hd ? c.m->hdrper : c.m->per)), 4);
	be(p + 89, (uint32_t)t, 2);
	be(p + 91, t < 0 ? 0x8000 | -t : t, 2);
	p[94] = c.gain[0];
	p[95] = c.gain[1];
	p[98] = (hd ? 0x20 : 0) | (strstr(c.m->modes[c.mode], "Low Noise") ? 0x10 : 0);
	be(p + 99, c.bin, 2);
	be(p + 101, c.black[0], 3);
	be(p + 104, c.sun[0], 2);
	be(p + 114, c.track[0], 2);
	be(p + 118, c.track[1], 2);
	be(p + 122, c.y, 2);
	be(p + 124, c.x, 2);
	be(p + 126, c.y + c.hgt - 1, 2);
	be(p + 128, c.x + c.w - 1, 2);
	be(p + 132, c.count, 2); /* frames since open */
	p[139] = hd + 1;
	be(p + 141, (uint32_t)((AMBIENT + 3 + (AMBIENT - c.cool) * 0.2) * 10), 2);
	be(p + 145, c.bin, 2);
	p[147] = 0xFF;
	p[214] = p[215] = c.m->pixel10;
	be(p + 216, c.black[1], 3);
	be(p + 219, c.sun[1], 2);
}

/* Bias 100 plus a dark signal and, with the shutter open on a light frame, a diagonal ramp that
 * moves with the frame counter; in ADU a second at gain 1 for each sensor pixel the binned pixel
 * sums. The LED adds 2000 ADU a second while it shines: its duration in us, or the whole exposure. */
static uint32_t pixel(uint32_t x, uint32_t y, uint64_t gain)
{
	uint64_t us = c.exp / 1000;
	uint64_t flux = (20 + (c.lit ? (x + y + 97 * c.count) & 4095 : 0)) * us + (c.led ? 2000 * (c.ledus && c.ledus < us ? c.ledus : us) : 0);
	uint64_t v = BIAS + flux * c.bin * c.bin * gain / 1000000000;
	return v > 4095 ? 4095 : (uint32_t)v;
}

static uint8_t *put(uint8_t *p, uint32_t v, int n)
{
	be(p, v, n);
	return p + n;
}

/* The calibration block of a calibrated camera, in NvStorage's version 4 layout: electrons per count
 * (50 e- at gain 1) for the top gain and for up to 8 low gains spread over the table, and for each
 * of these low gains with the top gain a merge line (user and factory alike) that fits the frames
 * above: high - BIAS = ratio * (low - BIAS), so the line offset is BIAS * (ratio - 1). */
static void nvinit(void)
{
	uint32_t n = c.ng < 8 ? c.ng : 8, top = c.gt[c.ng - 1].value, k, j;
	uint8_t *p = nv + 32;
	memset(nv, 0xFF, sizeof nv);
	p = put(p, c.gt[c.ng - 1].dev, 2);
	p = put(p, 500000000 / top, 4);
	for (k = 0; k < n; k++) {
		p = put(p, c.gt[k * c.ng / n].dev, 2);
		p = put(p, 500000000 / c.gt[k * c.ng / n].value, 4);
	}
	for (j = 0; j < 2; j++)
		for (k = 0; k < n; k++) {
			const GainValue *g = &c.gt[k * c.ng / n];
			p = put(p, 3800, 2);
			p = put(p, c.black[1], 2);
			p = put(p, c.black[0], 2);
			p = put(p, c.gt[c.ng - 1].dev, 2);
			p = put(p, g->dev, 2);
			p = put(p, (top * 1000 + g->value / 2) / g->value, 4);
			for (int t = 0; t < 3; t++) {
				p = put(p, (uint32_t)(int)(-1000 + 1500 * t), 2);
				p = put(p, (BIAS * (top - g->value) + g->value / 2) / g->value, 2);
			}
		}
	/* header: magic, length, version, ADU per electron (x 1000, top gain) and gain ratio (x 1000,
	 * first line), user and factory, then the counts of the four lists */
	k = (top * 1000 + c.gt[0].value / 2) / c.gt[0].value;
	p = put(put(put(nv, 0x4D657461, 4), (uint32_t)(p - nv), 2), 4, 2);
	p = put(put(put(put(p, top / 50, 4), top / 50, 4), k, 4), k, 4);
	put(put(put(put(p, 1, 2), n, 2), n, 2), n, 2);
	nvmodel = c.m;
}

static uint8_t *row(uint8_t *p, uint32_t y, uint32_t gain)
{
	uint32_t n = c.w / c.bin;
	for (uint32_t i = 0; i < n; i += 2, p += 3) {
		uint32_t a = pixel(c.x + i * c.bin, y, gain), b = i + 1 < n ? pixel(c.x + (i + 1) * c.bin, y, gain) : 0;
		p[0] = a >> 4;
		p[1] = (a & 15) << 4 | b >> 8;
		p[2] = b;
	}
	return p;
}

/* A Cobalt frame: after the metadata (which gives the whole sensor as the line, 16 bits a pixel),
 * line 2k holds binned row r0 + k and line 2k + 1 binned row r0 + 2m - 1 - k, big-endian: the
 * row's left half from the left, then its right half from the right. */
static void cobaltframe(uint8_t *buffer, uint32_t gain)
{
	int32_t r0;
	uint32_t m = cobaltrows(&r0), n = cobaltline(), b = c.bin;
	uint8_t *p = buffer + META;
	be(buffer + 81, c.m->width, 2);
	be(buffer + 83, c.m->height, 2);
	buffer[80] = 15;
	for (uint32_t k = 0; k < 2 * m; k++) {
		uint32_t y = (uint32_t)(k & 1 ? r0 + 2 * (int32_t)m - 1 - (int32_t)(k / 2) : r0 + (int32_t)(k / 2)) * b;
		for (uint32_t i = 0; i < n; i++, p += 2)
			be(p, pixel((i < n / 2 ? i : n / 2 + n - 1 - i) * b, y, gain), 2);
	}
}

int FPROCam_GetAPIVersion(wch *version, uint32_t length)
{
	if (!version || !length) return -1;
	wput(version, "stand-in 1.0", length);
	return 0;
}

int FPROCam_GetCameraList(DevInfo *list, uint32_t *count)
{
	const Model *m = model();
	memset(list, 0, *count * sizeof *list);
	if (!m || !*count) {
		*count = 0;
		return 0;
	}
	info(list, m);
	return *count = 1; /* the callers take the result as the number of cameras */
}

int FPROCam_Open(DevInfo *dev, int32_t *handle)
{
	const Model *m = model();
	DevInfo d;
	*handle = -1;
	if (!m || c.h) return -1;
	info(&d, m);
	if (!wsame(dev->serial, d.serial)) return -1;
	memset(&c, 0, sizeof c);
	c.m = m;
	c.h = *handle = ++lasthandle;
	c.w = m->width;
	c.hgt = m->height;
	c.bin = 1;
	c.cool = AMBIENT;
	c.tt = now();
	c.black[0] = c.black[1] = 1024;
	c.sun[0] = c.sun[1] = 28;
	while (c.nmodes < 4 && m->modes[c.nmodes]) c.nmodes++;
	for (uint32_t i = 0; i < m->ngains; i++) {
		uint32_t v = m->gains ? m->gains[i] : i & 1 ? 200 * ((i + 1) / 2 + 1) : 1000 + 500 * (i / 2), k = 0, j;
		while (k < c.ng && c.gt[k].value != v) k++;
		if (k < c.ng) continue; /* a setting that repeats an earlier gain is left out */
		for (j = c.ng++; j && c.gt[j - 1].value > v; j--) c.gt[j] = c.gt[j - 1];
		c.gt[j] = (GainValue){ v, i };
	}
	if (nvmodel != m)
		nvinit();
	return 0;
}

int FPROCam_Close(int h)
{
	if (bad(h)) return -1;
	c.h = 0;
	return 0;
}

int FPROSensor_GetCapabilities(int h, Caps *cap, uint32_t *length)
{
	Caps k = { 0 };
	if (bad(h)) return -1;
	k.size = sizeof k;
	k.version = 2;
	k.type = c.m->type;
	k.width = c.m->width;
	k.height = c.m->height;
	k.depths = 1 << 11;
	k.bintable = bintable();
	k.blackmax = 16383;
	k.sunmax = 63;
	k.lowgain = k.highgain = c.ng;
	k.rowscan = c.m->per;
	k.nv = 1;
	k.metasize = META;
	if (*length > sizeof k) *length = sizeof k;
	memcpy(cap, &k, *length);
	return 0;
}

int FPROCtrl_GetTemperatures(int h, double *ambient, double *base, double *cooler)
{
	if (bad(h)) return -1;
	temps();
	*ambient = AMBIENT;
	*base = AMBIENT + 3 + (AMBIENT - c.cool) * 0.2;
	*cooler = c.cool;
	return 0;
}

int FPROCtrl_SetTemperatureSetPoint(int h, double setpoint)
{
	if (bad(h)) return -1;
	temps();
	c.sp = setpoint;
	c.setpoint = 1;
	return 0;
}

int FPROSensor_GetModeCount(int h, uint32_t *count, uint32_t *current)
{
	if (bad(h)) return -1;
	*count = c.nmodes;
	*current = c.mode;
	return 0;
}

int FPROSensor_GetMode(int h, uint32_t index, SenseMode *mode)
{
	if (bad(h) || index >= c.nmodes) return -1;
	mode->index = index;
	wput(mode->name, c.m->modes[index], 32);
	return 0;
}

int FPROSensor_SetMode(int h, uint32_t index)
{
	if (bad(h) || index >= c.nmodes) return -1;
	c.mode = index;
	return 0;
}

int FPROSensor_GetGainTable(int h, int table, GainValue *values, uint32_t *count)
{
	if (bad(h) || (uint32_t)table > 1) return -1;
	if (*count > c.ng) *count = c.ng;
	if (*count) memcpy(values, c.gt, *count * sizeof *values);
	return 0;
}

/* The position in the gain table of the current setting; FPROSensor_SetGainIndex takes the setting. */
int FPROSensor_GetGainIndex(int h, int table, uint32_t *index)
{
	if (bad(h) || (uint32_t)table > 1) return -1;
	for (*index = 0; *index + 1 < c.ng && c.gt[*index].dev != c.gain[table]; ++*index)
		;
	return 0;
}

int FPROSensor_SetGainIndex(int h, int table, uint32_t index)
{
	if (bad(h) || (uint32_t)table > 1) return -1;
	for (uint32_t k = 0; k < c.ng; k++)
		if (c.gt[k].dev == index) {
			c.gain[table] = index;
			return 0;
		}
	return -1;
}

/* The models here have no dummy pixels and no training phase to run. */
int FPROFrame_SetDummyPixelEnable(int h, int enable) { return bad(h) ? -1 : 0; }

int FPROSensor_SetTrainingEnable(int h, uint8_t enable) { return bad(h) ? -1 : 0; }

int FPROFrame_SetImageArea(int h, uint32_t x, uint32_t y, uint32_t width, uint32_t height)
{
	if (bad(h) || !width || !height || x + width > c.m->width || y + height > c.m->height) return -1;
	c.x = x;
	c.y = y;
	c.w = width;
	c.hgt = height;
	return 0;
}

int FPROSensor_GetBinningTable(int h, uint16_t *table, int32_t *bytes)
{
	int n = 0;
	if (bad(h)) return -1;
	for (uint32_t b = 1; b <= c.m->maxbin; b *= 2) table[n++] = b, table[n++] = b;
	*bytes = n * 2;
	return 0;
}

int FPROSensor_SetBinning(int h, uint32_t vertical, uint32_t horizontal)
{
	if (bad(h) || vertical != horizontal || !vertical || vertical > c.m->maxbin || (vertical & (vertical - 1))) return -1;
	c.bin = vertical;
	return 0;
}

int FPRONV_ReadNVStorage(int h, uint32_t offset, void *data, uint32_t length)
{
	if (bad(h) || offset > sizeof nv || length > sizeof nv - offset) return -1;
	memcpy(data, nv + offset, length);
	return 0;
}

int FPRONV_WriteNVStorage(int h, uint32_t offset, const void *data, uint32_t length)
{
	if (bad(h) || offset > sizeof nv || length > sizeof nv - offset) return -1;
	memcpy(nv + offset, data, length);
	return 0;
}

int FPROCtrl_SetShutterOpen(int h, uint8_t open)
{
	if (bad(h)) return -1;
	c.shutter = open;
	return 0;
}

int FPROFrame_ComputeFrameSize(int h) { return bad(h) ? -1 : (int)framesize(); }

int FPROCtrl_SetExposure(int h, uint64_t exposure, uint64_t delay, int immediate)
{
	if (bad(h)) return -1;
	c.exp = exposure;
	return 0;
}

int FPROFrame_CaptureStart(int h, uint32_t frames)
{
	if (bad(h)) return -1;
	c.frames = frames;
	c.sent = 0;
	c.run = 1;
	c.t0 = now();
	return 0;
}

int FPROFrame_CaptureStop(int h)
{
	if (bad(h)) return -1;
	c.run = 0;
	return 0;
}

/* Frames follow one another from CaptureStart, one exposure each (frames 0: until stopped). The
 * call waits for the next one, at most timeout ms when that is not 0; it returns the bytes given. */
int FPROFrame_GetVideoFrame(int h, uint8_t *buffer, uint32_t *size, uint32_t timeout)
{
	uint32_t n, gl, gh, hd;
	uint8_t *p = buffer + META;
	int64_t wait;
	if (bad(h) || !c.run || (c.frames && c.sent >= c.frames) || *size < (n = framesize())) return -1;
	hd = hdr();
	wait = (int64_t)c.exp * (c.sent + 1) - (now() - c.t0);
	if (wait > 0) {
		int late = timeout && wait > timeout * 1000000LL;
		struct timespec t;
		if (late) wait = timeout * 1000000LL;
		t.tv_sec = wait / 1000000000;
		t.tv_nsec = wait % 1000000000;
		nanosleep(&t, 0);
		if (late) return -1;
	}
	c.sent++;
	c.count++;
	c.lit = c.override ? c.shutter : c.type == 0 || c.type == 3; /* the override's shutter, or the camera's own for normal and light flash frames */
	temps();
	metadata(buffer);
	gl = gainvalue(c.gain[0]);
	gh = gainvalue(c.gain[1]);
	if (cobalt())
		cobaltframe(buffer, gl);
	for (uint32_t j = 0; !cobalt() && j < c.hgt / c.bin; j++) {
		p = row(p, c.y + j * c.bin, gl);
		if (hd) p = row(p, c.y + j * c.bin, gh);
	}
	*size = n;
	return (int)n;
}

/* Entries by FPROCAPS code. */
int FPROSensor_GetCapabilityList(int h, uint32_t *list, uint32_t *count)
{
	uint32_t k[] = { c.m->type, META, c.m->width, c.m->height, 1 << 11, bintable(), 16383, 63, c.ng, c.ng, c.m->per, 0, 0, 0, 1, 0, 1 };
	if (bad(h)) return -1;
	if (*count > sizeof k / sizeof *k) *count = sizeof k / sizeof *k;
	memcpy(list, k, *count * sizeof *k);
	return 0;
}

int FPROFrame_CaptureAbort(int h) { return FPROFrame_CaptureStop(h); }

/* 0 normal, 1 dark, 2 bias, 3 light flash, 4 dark flash: only normal and light flash frames see light. */
int FPROFrame_SetFrameType(int h, int type)
{
	if (bad(h) || type < 0 || type > 4) return -1;
	c.type = type;
	return 0;
}

int FPROFrame_SetTrackingArea(int h, uint32_t start, uint32_t end)
{
	if (bad(h) || start > end || end >= c.m->height) return -1;
	c.track[0] = start;
	c.track[1] = end;
	return 0;
}

int FPROSensor_GetBlackLevelAdjustEx(int h, int chan, uint32_t *value)
{
	if (bad(h) || (uint32_t)chan > 1) return -1;
	*value = c.black[chan];
	return 0;
}

int FPROSensor_SetBlackLevelAdjustEx(int h, int chan, uint32_t value)
{
	if (bad(h) || (uint32_t)chan > 1 || value > 16383) return -1;
	c.black[chan] = value;
	return 0;
}

int FPROSensor_GetBlackSunAdjustEx(int h, int chan, uint32_t *value)
{
	if (bad(h) || (uint32_t)chan > 1) return -1;
	*value = c.sun[chan];
	return 0;
}

int FPROSensor_SetBlackSunAdjustEx(int h, int chan, uint32_t value)
{
	if (bad(h) || (uint32_t)chan > 1 || value > 63) return -1;
	c.sun[chan] = value;
	return 0;
}

/* Percent: full power holds the sensor 40 C below ambient. */
int FPROCtrl_GetCoolerDutyCycle(int h, uint32_t *duty)
{
	if (bad(h)) return -1;
	temps();
	*duty = (uint32_t)((AMBIENT - c.cool) * 100 / 40 + 0.5);
	return 0;
}

int FPROCtrl_GetGPSState(int h, int32_t *state)
{
	if (bad(h)) return -1;
	*state = 0; /* no receiver attached */
	return 0;
}

int FPROCtrl_SetLED(int h, uint8_t on)
{
	if (bad(h)) return -1;
	c.led = on;
	return 0;
}

int FPROCtrl_SetLEDDuration(int h, uint32_t us)
{
	if (bad(h)) return -1;
	c.ledus = us;
	return 0;
}

int FPROCtrl_GetShutterOpen(int h, uint8_t *open)
{
	if (bad(h)) return -1;
	*open = c.shutter;
	return 0;
}

/* With the override on, the shutter follows FPROCtrl_SetShutterOpen. */
int FPROCtrl_SetShutterOverride(int h, uint8_t on)
{
	if (bad(h)) return -1;
	c.override = on;
	return 0;
}
