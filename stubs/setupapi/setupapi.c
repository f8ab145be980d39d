/* Stand-in for Windows device installation (setupapi.dll, newdev.dll, cfgmgr32.dll), so that the
 * setup program runs under Mono off Windows. It is built as libsetupapi.so, libnewdev.so and
 * libcfgmgr32.so and exports the 16 functions LocalVcpBinding imports, with its struct layouts
 * (64-bit, UTF-16 strings). A failure returns FALSE with errno set to the Win32 error code.
 * Devices are keys of Mono's registry machine store (MONO_REGISTRY_PATH): a device is connected while
 * LocalMachine/system/currentcontrolset/enum/<enumerator>/<vid_pid>/<instance> exists, and its values
 * are kept in that folder's values.xml, as Mono keeps them. Staged INFs go to INF/ beside LocalMachine.
 * It binds no real device and copies no driver files. */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
typedef uint16_t wch;
typedef int BOOL;
typedef struct { uint32_t Size; uint8_t ClassGuid[16]; uint32_t DevInst; intptr_t Reserved; } DevInfo;
typedef struct { uint32_t Size, Type; intptr_t Reserved; wch Description[256], Manufacturer[256], Provider[256]; uint32_t Date[2]; uint64_t Version; } DriverInfo;
typedef struct { uint32_t Size, Flags, FlagsEx; void *Parent, *Handler, *Context, *Queue, *ClassReserved; uint32_t Reserved; wch DriverPath[260]; } InstallParams;
typedef struct { uint32_t Size, Date[2], CompatOffset, CompatLength; intptr_t Reserved; wch Section[256], Inf[260], Description[256], HardwareId[1]; } Detail;
typedef struct { char desc[256], mfg[256], prov[256], sect[256], hwid[256], inf[1024], guid[64]; } Drv;
typedef struct { char id[512], path[1024]; uint32_t flags; int n; Drv *drv; } Dev;
typedef struct { int n; Dev dev[64]; } Set;
#define FAIL(e) do { errno = (int)(e); return 0; } while (0)
enum { NO_MORE_ITEMS = 259, INSUFFICIENT_BUFFER = 122, INVALID_PARAMETER = 87, FILE_NOT_FOUND = 2, ACCESS_DENIED = 5 };

static void w2u(const wch *w, size_t len, char *o, size_t n) { /* UTF-16 to UTF-8, basic plane */
 size_t k = 0;
 for (size_t i = 0; i < len && w[i] && k + 4 < n; i++) {
  unsigned c = w[i];
  if (c < 0x80) o[k++] = (char)c;
  else if (c < 0x800) { o[k++] = (char)(0xC0 | c >> 6); o[k++] = (char)(0x80 | (c & 0x3F)); }
  else { o[k++] = (char)(0xE0 | c >> 12); o[k++] = (char)(0x80 | (c >> 6 & 0x3F)); o[k++] = (char)(0x80 | (c & 0x3F)); }
 }
 o[k] = 0;
}
static size_t u2w(const char *s, wch *o, size_t n) { /* UTF-8 to UTF-16, basic plane; returns the length */
 const unsigned char *p = (const unsigned char *)s; size_t k = 0;
 while (*p && k + 1 < n) {
  unsigned c = *p++;
  if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
  else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
  o[k++] = (wch)c;
 }
 o[k] = 0; return k;
}
static char *slurp(const char *path) {
 FILE *f = fopen(path, "rb"); if (!f) return NULL;
 fseek(f, 0, SEEK_END); long len = ftell(f); fseek(f, 0, SEEK_SET);
 char *b = malloc(len + 1); b[fread(b, 1, len, f)] = 0; fclose(f); return b;
}
static void mkdirs(const char *path) {
 char p[2048]; snprintf(p, sizeof p, "%s", path);
 for (char *s = p + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
 mkdir(p, 0755);
}
static const char *store(void) { const char *s = getenv("MONO_REGISTRY_PATH"); return s && *s ? s : "/etc/mono/registry"; }
/* The key folder of an instance id such as USB\VID_10C4&PID_8E63\<serial>, plus an optional subkey. */
static void keydir(char *o, const char *id, const char *sub) {
 int k = snprintf(o, 2048, "%s/LocalMachine/system/currentcontrolset/enum/", store());
 for (const char *s = id; *s && k < 2000; s++) o[k++] = *s == '\\' ? '/' : (char)tolower((unsigned char)*s);
 snprintf(o + k, 2048 - k, "%s%s", *sub ? "/" : "", sub);
}
static uint32_t devinst(const char *id) { uint32_t h = 2166136261u; while (*id) h = (h ^ (unsigned char)*id++) * 16777619u; return h | 1; }
/* The connected devices, as upper-case instance ids; enumerator NULL means every enumerator. */
static int devices(const char *enumerator, char ids[][512], int max) {
 char root[2048], p1[2048], p2[2048]; int n = 0; keydir(root, "", "");
 DIR *d0 = opendir(root); if (!d0) return 0;
 for (struct dirent *e0; (e0 = readdir(d0));) {
  if (e0->d_name[0] == '.' || (enumerator && strcasecmp(e0->d_name, enumerator))) continue;
  snprintf(p1, sizeof p1, "%s/%s", root, e0->d_name); DIR *d1 = opendir(p1); if (!d1) continue;
  for (struct dirent *e1; (e1 = readdir(d1));) {
   if (e1->d_name[0] == '.') continue;
   snprintf(p2, sizeof p2, "%s/%s", p1, e1->d_name); DIR *d2 = opendir(p2); if (!d2) continue;
   for (struct dirent *e2; (e2 = readdir(d2));) {
    struct stat st; char p3[2600]; snprintf(p3, sizeof p3, "%s/%s", p2, e2->d_name);
    if (e2->d_name[0] == '.' || stat(p3, &st) || !S_ISDIR(st.st_mode) || n >= max) continue;
    snprintf(ids[n], 512, "%s\\%s\\%s", e0->d_name, e1->d_name, e2->d_name);
    for (char *c = ids[n++]; *c; c++) *c = (char)toupper((unsigned char)*c);
   }
   closedir(d2);
  }
  closedir(d1);
 }
 closedir(d0); return n;
}
/* values.xml holds <values><value name="N" type="string">text</value>...</values>; text is XML-escaped. */
static const char *ent[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
static const char *element(const char *p, const char **end) {
 while ((p = strstr(p, "<value")) && p[6] == 's') p += 7;
 if (!p) return NULL;
 const char *gt = strchr(p, '>'); if (!gt) return NULL;
 if (gt[-1] == '/') *end = gt + 1; else { const char *e = strstr(gt, "</value>"); *end = e ? e + 8 : gt + strlen(gt); }
 return p;
}
static int named(const char *el, const char *end, const char *name) {
 char want[300]; snprintf(want, sizeof want, "name=\"%s\"", name);
 const char *a = strstr(el, want); return a && a < strchr(el, '>') && a < end;
}
static int getval(const char *dir, const char *name, char *o, size_t n) {
 char f[2100]; snprintf(f, sizeof f, "%s/values.xml", dir); char *x = slurp(f); if (!x) return 0;
 const char *end, *el = x; int found = 0;
 while ((el = element(el, &end)) && !(found = named(el, end, name))) el = end;
 if (found) {
  const char *t = strchr(el, '>') + 1; size_t k = 0;
  while (t < end && strncmp(t, "</value>", 8) && k + 1 < n) {
   int hit = 0;
   for (int i = 0; i < 5 && !hit; i++) if (!strncmp(t, ent[i][0], strlen(ent[i][0]))) { o[k++] = ent[i][1][0]; t += strlen(ent[i][0]); hit = 1; }
   if (!hit) o[k++] = *t++;
  }
  o[k] = 0;
 }
 free(x); return found;
}
static int setval(const char *dir, const char *name, const char *val) {
 char f[2100]; snprintf(f, sizeof f, "%s/values.xml", dir); mkdirs(dir);
 char *x = slurp(f), *o = malloc((x ? strlen(x) : 0) + 8 * strlen(val) + 600); size_t k = (size_t)sprintf(o, "<values>\n");
 for (const char *end, *el = x; x && (el = element(el, &end)); el = end)
  if (!named(el, end, name)) { memcpy(o + k, el, end - el); k += end - el; o[k++] = '\n'; }
 k += sprintf(o + k, "<value name=\"%s\" type=\"string\">", name);
 for (const char *s = val; *s; s++) {
  int i = 0; while (i < 5 && *s != ent[i][1][0]) i++;
  if (i < 5) k += sprintf(o + k, "%s", ent[i][0]); else o[k++] = *s;
 }
 k += sprintf(o + k, "</value>\n</values>\n");
 FILE *w = fopen(f, "wb"); int ok = w && fwrite(o, 1, k, w) == k; if (w) fclose(w);
 free(x); free(o); return ok;
}
/* The lowest number from start that no other device holds in value name (prefix then the number). */
static int lowest(const char *self, const char *sub, const char *name, const char *prefix, int start) {
 static char ids[256][512]; char used[1024] = { 0 }, dir[2048], v[256]; int n = devices(NULL, ids, 256);
 for (int i = 0; i < n; i++) {
  keydir(dir, ids[i], sub);
  if (strcmp(ids[i], self) && getval(dir, name, v, sizeof v) && !strncasecmp(v, prefix, strlen(prefix))) { int c = atoi(v + strlen(prefix)); if (c >= 0 && c < 1024) used[c] = 1; }
 }
 while (start < 1023 && used[start]) start++;
 return start;
}

/* INF reading: sections of key=value lines, ';' comments, %name% from [Strings]. */
typedef struct { char **line, **sect; int n; } Inf;
static char *trim(char *s) { while (isspace((unsigned char)*s)) s++; char *e = s + strlen(s); while (e > s && isspace((unsigned char)e[-1])) *--e = 0; return s; }
static const char *lookup(Inf *f, const char *sect, const char *key) {
 for (int i = 0; i < f->n; i++) {
  const char *eq = strchr(f->line[i], '='); char k[256];
  if (!eq || strcasecmp(f->sect[i], sect)) continue;
  snprintf(k, sizeof k, "%.*s", (int)(eq - f->line[i]), f->line[i]);
  if (!strcasecmp(trim(k), key)) return eq + 1;
 }
 return NULL;
}
static void resolve(Inf *f, const char *s, char *o, size_t n) { /* copies s with %names% resolved and quotes dropped */
 size_t k = 0; char tmp[256], key[256];
 snprintf(tmp, sizeof tmp, "%s", s);
 for (const char *p = trim(tmp); *p && k + 1 < n; p++) {
  const char *q = *p == '%' ? strchr(p + 1, '%') : NULL;
  if (q && q > p + 1) {
   snprintf(key, sizeof key, "%.*s", (int)(q - p - 1), p + 1); const char *v = lookup(f, "Strings", key);
   if (v) { char sub[256]; resolve(f, v, sub, sizeof sub); k += snprintf(o + k, n - k, "%s", sub); if (k >= n) k = n - 1; p = q; continue; }
  }
  if (*p != '"') o[k++] = *p;
 }
 o[k] = 0;
}
static char *field(const char *s, int i, char *buf) { /* the i-th comma-separated field of s, trimmed, copied to buf[512] */
 char *p = buf; snprintf(buf, 512, "%s", s);
 for (; i > 0 && p; i--) { p = strchr(p, ','); if (p) p++; }
 if (!p) return NULL;
 char *c = strchr(p, ','); if (c) *c = 0; return trim(p);
}
/* Every model line of every manufacturer, with the NTamd64 models section where one is named. */
static int parse(const char *path, Drv **out) {
 char *x = slurp(path), *cur = "", *save; if (!x) return -1;
 Inf f = { malloc(sizeof(char *) * (strlen(x) + 1)), malloc(sizeof(char *) * (strlen(x) + 1)), 0 };
 for (char *l = strtok_r(x, "\r\n", &save); l; l = strtok_r(NULL, "\r\n", &save)) {
  int quoted = 0; for (char *c = l; *c; c++) { if (*c == '"') quoted = !quoted; if (*c == ';' && !quoted) { *c = 0; break; } }
  l = trim(l); if (!*l) continue;
  if (*l == '[') { char *e = strchr(l, ']'); if (e) *e = 0; cur = trim(l + 1); continue; }
  f.line[f.n] = l; f.sect[f.n++] = cur;
 }
 int n = 0; Drv *d = NULL; char prov[256] = "", guid[64] = "";
 const char *v = lookup(&f, "Version", "Provider"); if (v) resolve(&f, v, prov, sizeof prov);
 v = lookup(&f, "Version", "ClassGuid"); if (v) resolve(&f, v, guid, sizeof guid);
 for (int i = 0; i < f.n; i++) {
  char *eq = strchr(f.line[i], '='); if (strcasecmp(f.sect[i], "Manufacturer") || !eq) continue;
  char mfg[256], rhs[512], models[512], *deco; snprintf(mfg, sizeof mfg, "%.*s", (int)(eq - f.line[i]), f.line[i]); resolve(&f, mfg, mfg, sizeof mfg);
  snprintf(models, sizeof models, "%s", field(eq + 1, 0, rhs));
  for (int j = 1; (deco = field(eq + 1, j, rhs)); j++) if (!strncasecmp(deco, "NTamd64", 7)) { char base[512]; snprintf(models, sizeof models, "%s.%s", field(eq + 1, 0, base), deco); break; }
  for (int j = 0; j < f.n; j++) {
   char *meq = strchr(f.line[j], '='); if (strcasecmp(f.sect[j], models) || !meq) continue;
   d = realloc(d, sizeof(Drv) * (n + 1)); Drv *r = &d[n++]; memset(r, 0, sizeof *r);
   char lhs[256]; snprintf(lhs, sizeof lhs, "%.*s", (int)(meq - f.line[j]), f.line[j]); resolve(&f, lhs, r->desc, sizeof r->desc);
   snprintf(r->sect, sizeof r->sect, "%s", field(meq + 1, 0, rhs));
   char *hw = field(meq + 1, 1, rhs); snprintf(r->hwid, sizeof r->hwid, "%s", hw ? hw : "");
   snprintf(r->mfg, sizeof r->mfg, "%s", mfg); snprintf(r->prov, sizeof r->prov, "%s", prov);
   snprintf(r->inf, sizeof r->inf, "%s", path); snprintf(r->guid, sizeof r->guid, "%s", guid);
  }
 }
 free(f.line); free(f.sect); free(x); *out = d; return n;
}

void *SetupDiCreateDeviceInfoList(void *guid, void *parent) { return calloc(1, sizeof(Set)); }
static void fill(Set *s, int i, DevInfo *d) { memset(d->ClassGuid, 0, 16); d->DevInst = devinst(s->dev[i].id); d->Reserved = i; }
static void add(Set *s, const char *id, DevInfo *d) {
 Dev *v = &s->dev[s->n]; memset(v, 0, sizeof *v); snprintf(v->id, sizeof v->id, "%s", id); fill(s, s->n++, d);
}
BOOL SetupDiOpenDeviceInfo(Set *s, const wch *id, void *parent, uint32_t flags, DevInfo *d) {
 char u[512], dir[2048]; struct stat st; w2u(id, 512, u, sizeof u);
 for (char *c = u; *c; c++) *c = (char)toupper((unsigned char)*c);
 keydir(dir, u, "");
 if (stat(dir, &st) || !S_ISDIR(st.st_mode)) FAIL(0xE000020B); /* ERROR_NO_SUCH_DEVINST */
 if (s->n >= 64) FAIL(INVALID_PARAMETER);
 add(s, u, d); return 1;
}
void *SetupDiGetClassDevs(void *guid, const wch *enumerator, void *parent, uint32_t flags) {
 static char ids[64][512]; char e[64]; Set *s = calloc(1, sizeof(Set)); DevInfo d;
 if (enumerator) w2u(enumerator, 64, e, sizeof e);
 int n = devices(enumerator ? e : NULL, ids, 64);
 for (int i = 0; i < n; i++) add(s, ids[i], &d);
 return s;
}
BOOL SetupDiEnumDeviceInfo(Set *s, uint32_t index, DevInfo *d) {
 if (index >= (uint32_t)s->n) FAIL(NO_MORE_ITEMS);
 fill(s, (int)index, d); return 1;
}
BOOL SetupDiGetDeviceInstanceId(Set *s, DevInfo *d, wch *id, uint32_t size, uint32_t *needed) {
 const char *v = s->dev[d->Reserved].id; if (needed) *needed = (uint32_t)strlen(v) + 1;
 if (strlen(v) + 1 > size) FAIL(INSUFFICIENT_BUFFER);
 u2w(v, id, size); return 1;
}
BOOL SetupDiGetDeviceInstallParams(Set *s, DevInfo *d, InstallParams *p) {
 Dev *v = &s->dev[d->Reserved]; p->Flags = v->flags; u2w(v->path, p->DriverPath, 260); return 1;
}
BOOL SetupDiSetDeviceInstallParams(Set *s, DevInfo *d, InstallParams *p) {
 Dev *v = &s->dev[d->Reserved]; v->flags = p->Flags; w2u(p->DriverPath, 260, v->path, sizeof v->path); return 1;
}
BOOL SetupDiDestroyDriverInfoList(Set *s, DevInfo *d, uint32_t type) {
 Dev *v = &s->dev[d->Reserved]; free(v->drv); v->drv = NULL; v->n = 0; return 1;
}
/* Only the single-INF search (DI_ENUMSINGLEINF with DriverPath) is stood in. */
BOOL SetupDiBuildDriverInfoList(Set *s, DevInfo *d, uint32_t type) {
 Dev *v = &s->dev[d->Reserved]; SetupDiDestroyDriverInfoList(s, d, type);
 if (!(v->flags & 0x00010000) || !*v->path) return 1;
 int n = parse(v->path, &v->drv); if (n < 0) FAIL(FILE_NOT_FOUND);
 v->n = n; return 1;
}
BOOL SetupDiEnumDriverInfo(Set *s, DevInfo *d, uint32_t type, uint32_t index, DriverInfo *o) {
 Dev *v = &s->dev[d->Reserved]; if (index >= (uint32_t)v->n) FAIL(NO_MORE_ITEMS);
 Drv *r = &v->drv[index]; o->Type = type; o->Reserved = index; o->Date[0] = o->Date[1] = 0; o->Version = 0;
 u2w(r->desc, o->Description, 256); u2w(r->mfg, o->Manufacturer, 256); u2w(r->prov, o->Provider, 256); return 1;
}
BOOL SetupDiGetDriverInfoDetail(Set *s, DevInfo *d, DriverInfo *di, Detail *o, uint32_t bytes, uint32_t *needed) {
 Dev *v = &s->dev[d->Reserved]; if (di->Reserved < 0 || di->Reserved >= v->n) FAIL(INVALID_PARAMETER);
 Drv *r = &v->drv[di->Reserved]; uint32_t need = (uint32_t)(offsetof(Detail, HardwareId) + (strlen(r->hwid) + 2) * sizeof(wch));
 if (needed) *needed = need;
 if (!o || bytes < need) FAIL(INSUFFICIENT_BUFFER);
 o->Date[0] = o->Date[1] = 0; o->CompatOffset = o->CompatLength = 0; o->Reserved = 0;
 u2w(r->sect, o->Section, 256); u2w(r->inf, o->Inf, 260); u2w(r->desc, o->Description, 256);
 size_t k = u2w(r->hwid, o->HardwareId, strlen(r->hwid) + 1); o->HardwareId[k + 1] = 0; return 1;
}
BOOL SetupDiDestroyDeviceInfoList(Set *s) { for (int i = 0; i < s->n; i++) free(s->dev[i].drv); free(s); return 1; }
/* Records the driver as Windows does: Driver = {class guid}\index, and a free COM port from COM3. */
BOOL DiInstallDevice(void *parent, Set *s, DevInfo *d, DriverInfo *di, uint32_t flags, BOOL *reboot) {
 Dev *v = &s->dev[d->Reserved]; if (di->Reserved < 0 || di->Reserved >= v->n) FAIL(INVALID_PARAMETER);
 char guid[80], val[128], dir[2048]; snprintf(guid, sizeof guid, "%s\\", v->drv[di->Reserved].guid);
 for (char *c = guid; *c; c++) *c = (char)tolower((unsigned char)*c);
 snprintf(val, sizeof val, "%s%04d", guid, lowest(v->id, "", "Driver", guid, 0)); keydir(dir, v->id, "");
 if (!setval(dir, "Driver", val)) FAIL(ACCESS_DENIED);
 snprintf(val, sizeof val, "COM%d", lowest(v->id, "device parameters", "PortName", "COM", 3)); keydir(dir, v->id, "device parameters");
 if (!setval(dir, "PortName", val)) FAIL(ACCESS_DENIED);
 if (reboot) *reboot = 0;
 return 1;
}
uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t inst, uint32_t flags) {
 static char ids[256][512]; char dir[2048], v[256]; int n = devices(NULL, ids, 256);
 for (int i = 0; i < n; i++) if (devinst(ids[i]) == inst) {
  keydir(dir, ids[i], ""); int started = getval(dir, "Driver", v, sizeof v);
  *status = started ? 0x0A : 0x400; *problem = started ? 0 : 28; return 0; /* DN_DRIVER_LOADED|DN_STARTED, or DN_HAS_PROBLEM with CM_PROB_FAILED_INSTALL */
 }
 return 0x0D; /* CR_NO_SUCH_DEVNODE */
}
BOOL SetupDiSetDeviceRegistryProperty(Set *s, DevInfo *d, uint32_t property, const uint8_t *value, uint32_t length) {
 if (property != 12) FAIL(0xE0000209); /* only SPDRP_FRIENDLYNAME; else ERROR_INVALID_REG_PROPERTY */
 char name[1024], dir[2048]; w2u((const wch *)value, length / 2, name, sizeof name); keydir(dir, s->dev[d->Reserved].id, "");
 if (!setval(dir, "FriendlyName", name)) FAIL(ACCESS_DENIED);
 return 1;
}
BOOL SetupCopyOEMInf(const wch *source, const wch *media, uint32_t mediaType, uint32_t style, wch *dest, uint32_t size, uint32_t *required, void *component) {
 char src[1024], dir[2048], path[2100]; struct stat st; w2u(source, 1024, src, sizeof src);
 FILE *in = fopen(src, "rb"); if (!in) FAIL(FILE_NOT_FOUND);
 snprintf(dir, sizeof dir, "%s/INF", store()); mkdirs(dir);
 for (int i = 0;; i++) { snprintf(path, sizeof path, "%s/oem%d.inf", dir, i); if (stat(path, &st)) break; }
 if (required) *required = (uint32_t)strlen(path) + 1;
 if (dest && size < strlen(path) + 1) { fclose(in); FAIL(INSUFFICIENT_BUFFER); }
 FILE *out = fopen(path, "wb"); char buf[8192]; size_t got;
 while (out && (got = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, got, out);
 fclose(in); if (!out) FAIL(ACCESS_DENIED);
 fclose(out); if (dest) u2w(path, dest, size); return 1;
}
