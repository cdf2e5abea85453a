/*
 * Stand-in for Windows' device installer and the devices behind it: the calls that
 * DeviceInfo makes to setupapi.dll, cfgmgr32.dll, Newdev.dll and kernel32.dll
 * (DefineDosDevice). It is not Windows. stubs/build.sh builds it under those four names.
 *
 * The devices are the lines of the text file that SETUPAPI_STUB_FILE names, read afresh on
 * each call and written back when a call changes them. Fields are separated by tabs:
 *   device  instance id  class  present (1 or 0)  parent's instance id  description  hardware id  friendly name
 *   dos     DOS device name (COMn)  target
 * A device handle (devInst) is the device's line number.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { uint32_t cbSize; GUID classGuid; uint32_t devInst; uintptr_t reserved; } SP_DEVINFO_DATA;

#define DIGCF_PRESENT 2
#define DIGCF_ALLCLASSES 4
#define SPDRP_DEVICEDESC 0
#define SPDRP_HARDWAREID 1
#define SPDRP_FRIENDLYNAME 12
#define SPDRP_INSTALL_STATE 34
#define DDD_REMOVE_DEFINITION 2
#define CR_SUCCESS 0
#define CR_INVALID_DEVNODE 5
#define CR_NO_SUCH_DEVNODE 13
#define CR_BUFFER_SMALL 26

typedef struct { const char *name; GUID guid; const char *desc; } Class;

static const Class classes[] = {
	{ "MultiFunction", { 0x4d36e971, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } }, "マルチファンクション アダプター" },
	{ "USB", { 0x36fc9e60, 0xc465, 0x11cf, { 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00 } }, "USB (Universal Serial Bus) コントローラー" },
	{ "Ports", { 0x4d36e978, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } }, "ポート (COM と LPT)" },
};

enum { KIND, ID, CLASS, PRESENT, PARENT, DESC, HWID, FRIENDLY, NFIELD };
#define DOS_NAME 1
#define DOS_TARGET 2
#define LEN 512
#define MAXLINE 256
#define MAXSET 64

typedef struct { char f[NFIELD][LEN]; int n; } Line;

static Line lines[MAXLINE];
static int nlines;
static struct { int used, n; uint32_t inst[MAXLINE]; } sets[MAXSET];

static int load(void)
{
	const char *path = getenv("SETUPAPI_STUB_FILE");
	FILE *fp = path ? fopen(path, "r") : NULL;
	char buf[NFIELD * LEN], *p, *tok;

	nlines = 0;
	if (!fp)
		return 0;
	while (nlines < MAXLINE && fgets(buf, sizeof buf, fp))
	{
		Line *l = &lines[nlines];
		buf[strcspn(buf, "\r\n")] = 0;
		if (!*buf)
			continue;
		memset(l, 0, sizeof *l);
		for (p = buf; l->n < NFIELD && (tok = strsep(&p, "\t")); l->n++)
			snprintf(l->f[l->n], LEN, "%s", tok);
		if (!strcmp(l->f[KIND], "device"))
			l->n = NFIELD;
		nlines++;
	}
	fclose(fp);
	return 1;
}

static void save(void)
{
	FILE *fp = fopen(getenv("SETUPAPI_STUB_FILE"), "w");

	if (!fp)
		return;
	for (int i = 0; i < nlines; i++)
		for (int j = 0; j < lines[i].n; j++)
			fprintf(fp, "%s%c", lines[i].f[j], j + 1 < lines[i].n ? '\t' : '\n');
	fclose(fp);
}

static void remove_line(int i)
{
	memmove(&lines[i], &lines[i + 1], (nlines - i - 1) * sizeof(Line));
	nlines--;
	save();
}

static const Class *class_by_name(const char *name)
{
	for (size_t i = 0; i < sizeof classes / sizeof *classes; i++)
		if (!strcasecmp(classes[i].name, name))
			return &classes[i];
	return NULL;
}

static const Class *class_by_guid(const GUID *guid)
{
	for (size_t i = 0; i < sizeof classes / sizeof *classes; i++)
		if (!memcmp(&classes[i].guid, guid, sizeof *guid))
			return &classes[i];
	return NULL;
}

static Line *device(uint32_t devInst)
{
	Line *l = load() && devInst >= 1 && devInst <= (uint32_t)nlines ? &lines[devInst - 1] : NULL;
	return l && !strcmp(l->f[KIND], "device") ? l : NULL;
}

static Line *member(intptr_t set, const SP_DEVINFO_DATA *data)
{
	return set >= 1 && set <= MAXSET && sets[set - 1].used ? device(data->devInst) : NULL;
}

/* Copies a string with its NUL, or gives false and the size needed. */
static int copy(const char *value, char *buffer, uint32_t size, int32_t *required)
{
	uint32_t need = strlen(value) + 1;

	if (required)
		*required = need;
	if (size < need)
		return 0;
	memcpy(buffer, value, need);
	return 1;
}

int SetupDiClassGuidsFromName(const char *name, GUID *guid, uint32_t size, uint32_t *required)
{
	const Class *c = class_by_name(name);

	*required = c ? 1 : 0;
	if (!c || size < 1)
		return 0;
	*guid = c->guid;
	return 1;
}

intptr_t SetupDiGetClassDevs(const GUID *guid, uint32_t enumerator, intptr_t hwndParent, uint32_t flags)
{
	int s = 0;

	while (s < MAXSET && sets[s].used)
		s++;
	if (s == MAXSET || !load())
		return -1;
	sets[s].used = 1;
	sets[s].n = 0;
	for (int i = 0; i < nlines; i++)
	{
		const Class *c = class_by_name(lines[i].f[CLASS]);
		if (strcmp(lines[i].f[KIND], "device") ||
			(!(flags & DIGCF_ALLCLASSES) && (!c || memcmp(&c->guid, guid, sizeof *guid))) ||
			((flags & DIGCF_PRESENT) && strcmp(lines[i].f[PRESENT], "1")))
			continue;
		sets[s].inst[sets[s].n++] = i + 1;
	}
	return s + 1;
}

int SetupDiEnumDeviceInfo(intptr_t set, uint32_t index, SP_DEVINFO_DATA *data)
{
	const Class *c;
	Line *l;

	if (set < 1 || set > MAXSET || !sets[set - 1].used || index >= (uint32_t)sets[set - 1].n ||
		!(l = device(sets[set - 1].inst[index])))
		return 0;
	c = class_by_name(l->f[CLASS]);
	memset(&data->classGuid, 0, sizeof data->classGuid);
	if (c)
		data->classGuid = c->guid;
	data->devInst = sets[set - 1].inst[index];
	return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
	if (set < 1 || set > MAXSET || !sets[set - 1].used)
		return 0;
	sets[set - 1].used = 0;
	return 1;
}

int SetupDiGetDeviceRegistryProperty(intptr_t set, SP_DEVINFO_DATA *data, uint32_t property,
	uint32_t regDataType, char *buffer, uint32_t size, int32_t *required)
{
	Line *l = member(set, data);

	if (!l)
		return 0;
	switch (property)
	{
	case SPDRP_DEVICEDESC:
		return *l->f[DESC] && copy(l->f[DESC], buffer, size, required);
	case SPDRP_HARDWAREID:
		return *l->f[HWID] && copy(l->f[HWID], buffer, size, required);
	case SPDRP_FRIENDLYNAME:
		return *l->f[FRIENDLY] && copy(l->f[FRIENDLY], buffer, size, required);
	case SPDRP_INSTALL_STATE:
		/* 接続されていないデバイスには状態がない */
		return !strcmp(l->f[PRESENT], "1") && copy("", buffer, size, required);
	}
	return 0;
}

int SetupDiSetDeviceRegistryProperty(intptr_t set, SP_DEVINFO_DATA *data, uint32_t property,
	const char *buffer, uint32_t size)
{
	Line *l = member(set, data);

	if (!l || property != SPDRP_FRIENDLYNAME)
		return 0;
	snprintf(l->f[FRIENDLY], LEN, "%.*s", (int)size, buffer);
	save();
	return 1;
}

int SetupDiGetClassDescription(const GUID *guid, char *buffer, int32_t size, int32_t *required)
{
	const Class *c = class_by_guid(guid);

	return c && copy(c->desc, buffer, size < 0 ? 0 : size, required);
}

int SetupDiGetDeviceInstanceId(intptr_t set, SP_DEVINFO_DATA *data, char *buffer, int32_t size, int32_t *required)
{
	Line *l = member(set, data);

	return l && copy(l->f[ID], buffer, size < 0 ? 0 : size, required);
}

int SetupDiRemoveDevice(intptr_t set, SP_DEVINFO_DATA *data)
{
	Line *l = member(set, data);

	if (!l)
		return 0;
	remove_line(l - lines);
	return 1;
}

int DiUninstallDevice(intptr_t hwndParent, intptr_t set, SP_DEVINFO_DATA *data, uint32_t flags, intptr_t needReboot)
{
	return SetupDiRemoveDevice(set, data);
}

int32_t CM_Get_Parent(uint32_t *parent, uint32_t devInst, uint32_t flags)
{
	Line *l = device(devInst);

	*parent = 0;
	if (!l)
		return CR_INVALID_DEVNODE;
	for (int i = 0; i < nlines; i++)
		if (!strcmp(lines[i].f[KIND], "device") && *l->f[PARENT] && !strcasecmp(lines[i].f[ID], l->f[PARENT]))
		{
			*parent = i + 1;
			return CR_SUCCESS;
		}
	return CR_NO_SUCH_DEVNODE;
}

int32_t CM_Get_Device_ID_Size(int32_t *length, uint32_t devInst, uint32_t flags)
{
	Line *l = device(devInst);

	*length = l ? (int32_t)strlen(l->f[ID]) : 0;
	return l ? CR_SUCCESS : CR_INVALID_DEVNODE;
}

/* UTF-16 で、バッファに入るだけ写す (NUL は入る場合のみ) */
int32_t CM_Get_Device_ID(uint32_t devInst, uint16_t *buffer, int32_t length, uint32_t flags)
{
	Line *l = device(devInst);
	int32_t n;

	if (!l)
		return CR_INVALID_DEVNODE;
	n = strlen(l->f[ID]);
	for (int32_t i = 0; i < length && i <= n; i++)
		buffer[i] = (unsigned char)l->f[ID][i];
	return n < length ? CR_SUCCESS : CR_BUFFER_SMALL;
}

int DefineDosDevice(int32_t flags, const char *name, const char *target)
{
	int i = 0;

	if (!load())
		return 0;
	while (i < nlines && (strcmp(lines[i].f[KIND], "dos") || strcasecmp(lines[i].f[DOS_NAME], name)))
		i++;
	if (flags & DDD_REMOVE_DEFINITION)
	{
		/* 定義のない名前の解放は失敗する */
		if (i == nlines)
			return 0;
		remove_line(i);
		return 1;
	}
	if (i == nlines)
	{
		if (nlines == MAXLINE)
			return 0;
		memset(&lines[nlines++], 0, sizeof(Line));
		snprintf(lines[i].f[KIND], LEN, "dos");
		snprintf(lines[i].f[DOS_NAME], LEN, "%s", name);
		lines[i].n = 3;
	}
	snprintf(lines[i].f[DOS_TARGET], LEN, "%s", target ? target : "");
	save();
	return 1;
}
