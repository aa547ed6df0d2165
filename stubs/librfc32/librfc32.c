/* Stand-in (stubs/) for SAP's classic RFC library librfc32 (saprfc.h entry points used by InteropFunctions),
 * talking to the stand-in SAP system of sap.c instead of a real SAP system. Not SAP's code.
 * Handles are small integers; itabs have 1-based lines; BCD is packed decimal with a C/D sign nibble;
 * the last error carries the ABAP exception name; the partner is non-Unicode (codepage 1100), integers "LIT". */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <pthread.h>
#include "sap.h"

typedef struct { char *name; int nlen, type, leng; void *addr; } RFC_PARAMETER;
typedef struct { char *name; int nlen, type, leng; void *ithandle; int itmode, newitab; } RFC_TABLE;
typedef struct { unsigned group; char key[33]; char message[513]; } RFC_ERROR_INFO_EX;
typedef struct { int leng, fill, cap; unsigned char *lines; } ITAB;
typedef struct { int open; char client[4], user[13], lang[2]; } Conn;

static Conn conns[256];
static char tids[1024][25]; static int ntids;
static __thread RFC_ERROR_INFO_EX last;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void set_error(unsigned group, const char *key, const char *msg)
{
    last.group = group;
    snprintf(last.key, sizeof last.key, "%s", key);
    snprintf(last.message, sizeof last.message, "%s", msg);
}

/* ---- itabs ---- */
void *ItCreate(const char *name, int leng, int occurs, int memo)
{
    ITAB *t = calloc(1, sizeof(ITAB));
    t->leng = leng;
    return t;
}
void *ItAppLine(void *h)
{
    ITAB *t = h;
    if (t->fill == t->cap) { t->cap = t->cap ? t->cap * 2 : 16; t->lines = realloc(t->lines, (size_t)t->cap * t->leng); }
    unsigned char *p = t->lines + (size_t)t->fill++ * t->leng;
    memset(p, 0, t->leng);
    return p;
}
void *ItGetLine(void *h, int line)
{
    ITAB *t = h;
    return line >= 1 && line <= t->fill ? t->lines + (size_t)(line - 1) * t->leng : NULL;
}
int ItFill(void *h) { return ((ITAB *)h)->fill; }
int ItLeng(void *h) { return ((ITAB *)h)->leng; }
int ItFree(void *h) { ITAB *t = h; free(t->lines); t->lines = NULL; t->fill = t->cap = 0; return 0; }

/* ---- BCD ---- */
int RfcConvertCharToBcd(const char *in, int in_len, int *decimals, unsigned char *bcd, int out_len)
{
    char digits[64] = ""; int nd = 0, neg = 0, frac = -1;
    for (int i = 0; i < in_len && in[i]; i++) {
        if (isdigit((unsigned char)in[i])) { if (nd < 62) digits[nd++] = in[i]; if (frac >= 0) frac++; }
        else if (in[i] == '.' || in[i] == ',') frac = 0;
        else if (in[i] == '-') neg = 1;
        else if (in[i] != ' ' && in[i] != '+') return 1;
    }
    if (frac < 0) frac = 0;
    while (frac < *decimals && nd < 62) { digits[nd++] = '0'; frac++; }
    while (frac > *decimals) { nd--; frac--; }
    int nibbles = out_len * 2 - 1, first = 0;
    while (first < nd - 1 && digits[first] == '0') first++;
    if (nd - first > nibbles) return 1;
    memset(bcd, 0, out_len);
    for (int i = 0; i < nibbles; i++) {
        int k = nd - nibbles + i, v = k >= 0 ? digits[k] - '0' : 0;
        bcd[i / 2] |= i % 2 ? v : v << 4;
    }
    bcd[out_len - 1] |= neg ? 0x0D : 0x0C;
    return 0;
}

int RfcConvertBcdToChar(const unsigned char *bcd, int in_len, int decimals, char *out, int out_len)
{
    char d[64]; int n = 0, neg = (bcd[in_len - 1] & 0x0F) == 0x0D || (bcd[in_len - 1] & 0x0F) == 0x0B;
    for (int i = 0; i < in_len * 2 - 1 && n < 62; i++) {
        int v = i % 2 ? bcd[i / 2] & 0x0F : bcd[i / 2] >> 4;
        if (v > 9) return 1;
        d[n++] = '0' + v;
    }
    d[n] = 0;
    int first = 0;
    while (first < n - decimals - 1 && d[first] == '0') first++;
    char txt[80]; int k = 0;
    for (int i = first; i < n; i++) { if (i == n - decimals) txt[k++] = '.'; txt[k++] = d[i]; }
    txt[k++] = neg ? '-' : ' ';
    txt[k] = 0;
    if (k + 1 > out_len) return 1;
    strcpy(out, txt);
    return 0;
}

/* ---- values: text <-> buffer, by ABAP type (exid) ---- */
static char type_exid(int type)
{
    static const char map[] = "CDPTX?NFIsb";
    return type >= 0 && type <= 10 ? map[type] : type == 29 ? 'g' : 'C';
}

static void put(char exid, int len, int dec, const char *v, unsigned char *buf)
{
    char t[1024]; int n;
    snprintf(t, sizeof t, "%s", v ? v : "");
    switch (exid) {
    case 'I': case 's': case 'b': { int x = atoi(t); memcpy(buf, &x, len < 4 ? len : 4); break; }
    case 'F': { double x = atof(t); memcpy(buf, &x, 8); break; }
    case 'P': { char s[80]; trim(t); int neg = t[0] == '-'; snprintf(s, sizeof s, "%s%c", t + neg, neg ? '-' : ' ');
                RfcConvertCharToBcd(s, (int)strlen(s), &dec, buf, len); break; }
    case 'X': for (int i = 0; i < len; i++) { unsigned x = 0; if (sscanf(t + 2 * i, "%2x", &x) != 1) x = 0; buf[i] = (unsigned char)x; } break;
    case 'N': case 'D': case 'T':
        trim(t); n = (int)strlen(t);
        for (int i = 0; i < len; i++) buf[i] = i < len - n ? '0' : t[i - (len - n)];
        break;
    default: { /* CHAR: UTF-8 text to Latin-1, padded with blanks */
        int i = 0;
        for (unsigned char *p = (unsigned char *)t; *p && i < len; p++) {
            if (*p >= 0xC0 && p[1]) { buf[i++] = (unsigned char)(((*p & 0x1F) << 6) | (p[1] & 0x3F)); p++; }
            else buf[i++] = *p;
        }
        while (i < len) buf[i++] = ' ';
    } }
}

static void get(char exid, int len, int dec, const unsigned char *buf, char *out)
{
    switch (exid) {
    case 'I': { int x = 0; memcpy(&x, buf, len < 4 ? len : 4); if (len == 2) x = (short)x; sprintf(out, "%d", x); break; }
    case 's': { short x; memcpy(&x, buf, 2); sprintf(out, "%d", x); break; }
    case 'b': sprintf(out, "%d", buf[0]); break;
    case 'F': { double x; memcpy(&x, buf, 8); sprintf(out, "%.17g", x); break; }
    case 'P': { char s[80] = ""; RfcConvertBcdToChar(buf, len, dec, s, sizeof s); trim(s);
                size_t n = strlen(s); if (n && s[n - 1] == '-') { s[n - 1] = 0; sprintf(out, "-%s", s); } else strcpy(out, s); break; }
    case 'X': for (int i = 0; i < len; i++) sprintf(out + 2 * i, "%02X", buf[i]); break;
    default: { int k = 0;
        for (int i = 0; i < len; i++) {
            if (buf[i] < 0x80) out[k++] = buf[i] ? buf[i] : ' ';
            else { out[k++] = 0xC0 | (buf[i] >> 6); out[k++] = 0x80 | (buf[i] & 0x3F); }
        }
        out[k] = 0; trim(out); }
    }
}

static void row_get(Struct *st, const unsigned char *buf, int leng, Rec *r)
{
    char v[2048];
    for (int i = 0; i < st->nf; i++) {
        Field *f = &st->f[i];
        if (f->off + f->len > leng) break;
        get(f->exid, f->len, f->dec, buf + f->off, v);
        rec_set(r, f->name, v);
    }
}

static void row_put(Struct *st, const Rec *r, unsigned char *buf, int leng)
{
    for (int i = 0; i < st->nf; i++) {
        Field *f = &st->f[i];
        if (f->off + f->len <= leng) put(f->exid, f->len, f->dec, rec_get(r, f->name), buf + f->off);
    }
}

static Param *def(Func *f, char cls, const char *name)
{
    for (int i = 0; f && i < f->np; i++) if (f->p[i].cls == cls && !strcasecmp(f->p[i].name, name)) return &f->p[i];
    return NULL;
}

static void params_in(Func *f, RFC_PARAMETER *p, Call *c)
{
    char v[4096];
    for (; p && p->name; p++) {
        Param *d = def(f, 'I', p->name);
        Struct *st = d && d->exid == 'u' ? sap_struct(d->type) : NULL;
        if (st) { Tab *t = call_tab(c, p->name, 1); row_get(st, p->addr, p->leng, tab_add(t)); continue; }
        if (p->type == 29) { snprintf(v, sizeof v, "%s", *(char **)p->addr ? *(char **)p->addr : ""); }
        else get(type_exid(p->type), p->leng, d ? d->dec : 0, p->addr, v);
        rec_set(&c->scal, p->name, v);
    }
}

static void params_out(Func *f, RFC_PARAMETER *p, Call *c)
{
    for (; p && p->name; p++) {
        Param *d = def(f, 'E', p->name);
        Struct *st = d && d->exid == 'u' ? sap_struct(d->type) : NULL;
        Tab *t = st ? call_tab(c, p->name, 0) : NULL;
        const char *v = rec_get(&c->scal, p->name);
        if (st && t && t->nrows) { memset(p->addr, ' ', p->leng); row_put(st, &t->rows[0], p->addr, p->leng); }
        else if (p->type == 29 && v) { char *s = malloc(strlen(v) + 1); strcpy(s, v); *(char **)p->addr = s; }
        else if (!st && v) put(type_exid(p->type), p->leng, d ? d->dec : 0, v, p->addr);
    }
}

static Struct *table_struct(Func *f, const char *name)
{
    Param *d = def(f, 'T', name);
    return d ? sap_struct(d->type) : NULL;
}

static void tables_in(Func *f, RFC_TABLE *t, Call *c)
{
    for (; t && t->name; t++) {
        Struct *st = table_struct(f, t->name);
        Tab *tab = call_tab(c, t->name, 1);
        for (int i = 1; st && t->ithandle && i <= ItFill(t->ithandle); i++)
            row_get(st, ItGetLine(t->ithandle, i), ItLeng(t->ithandle), tab_add(tab));
    }
}

static void tables_out(Func *f, RFC_TABLE *t, Call *c)
{
    for (; t && t->name; t++) {
        Struct *st = table_struct(f, t->name);
        Tab *tab = call_tab(c, t->name, 0);
        if (!st || !tab || !t->ithandle) continue;
        ItFree(t->ithandle);
        for (int i = 0; i < tab->nrows; i++) {
            unsigned char *line = ItAppLine(t->ithandle);
            memset(line, ' ', ItLeng(t->ithandle));
            row_put(st, &tab->rows[i], line, ItLeng(t->ithandle));
        }
    }
}

static int conn_ok(int h)
{
    if (h > 0 && h < 256 && conns[h].open) return 1;
    set_error(1, "RFC_ERROR_COMMUNICATION", "Invalid RFC handle");
    return 0;
}

/* ---- connection ---- */
int RfcOpenEx(const char *conn_param, RFC_ERROR_INFO_EX *err)
{
    char buf[2048], user[64] = "", pass[128] = "", client[16] = "", lang[8] = "", ashost[128] = "", mshost[128] = "", r3name[16] = "", group[64] = "", msg[256];
    snprintf(buf, sizeof buf, "%s", conn_param ? conn_param : "");
    char *resto = NULL;
    for (char *tok = strtok_r(buf, " ", &resto); tok; tok = strtok_r(NULL, " ", &resto)) {
        char *eq = strchr(tok, '=');
        if (!eq) continue;
        *eq++ = 0;
        if (!strcasecmp(tok, "USER")) snprintf(user, sizeof user, "%s", eq);
        else if (!strcasecmp(tok, "PASSWD")) snprintf(pass, sizeof pass, "%s", eq);
        else if (!strcasecmp(tok, "CLIENT")) snprintf(client, sizeof client, "%s", eq);
        else if (!strcasecmp(tok, "LANG") || !strcasecmp(tok, "LANGUAGE")) snprintf(lang, sizeof lang, "%s", eq);
        else if (!strcasecmp(tok, "ASHOST")) snprintf(ashost, sizeof ashost, "%s", eq);
        else if (!strcasecmp(tok, "MSHOST")) snprintf(mshost, sizeof mshost, "%s", eq);
        else if (!strcasecmp(tok, "R3NAME")) snprintf(r3name, sizeof r3name, "%s", eq);
        else if (!strcasecmp(tok, "GROUP")) snprintf(group, sizeof group, "%s", eq);
    }
    if (!ashost[0] && !(mshost[0] && r3name[0])) {
        set_error(1, "RFC_ERROR_COMMUNICATION", "Connect to SAP gateway failed: no ASHOST or MSHOST/R3NAME/GROUP");
        if (err) *err = last;
        return 0;
    }
    if (!sap_logon(client, user, pass, r3name, msg)) {
        set_error(3, "RFC_ERROR_LOGON_FAILURE", msg);
        if (err) *err = last;
        return 0;
    }
    pthread_mutex_lock(&lock);
    int h = 1;
    while (h < 256 && conns[h].open) h++;
    if (h < 256) {
        conns[h].open = 1;
        snprintf(conns[h].client, sizeof conns[h].client, "%s", client);
        for (int i = 0; user[i]; i++) user[i] = toupper((unsigned char)user[i]);
        snprintf(conns[h].user, sizeof conns[h].user, "%s", user);
        /* SAP one-character language keys */
        const char *iso[] = { "PT", "EN", "DE", "ES", "FR" }, *key = "PEDSF";
        conns[h].lang[0] = lang[0] ? toupper((unsigned char)lang[0]) : 'P';
        for (int i = 0; i < 5; i++) if (!strcasecmp(lang, iso[i])) conns[h].lang[0] = key[i];
    }
    pthread_mutex_unlock(&lock);
    if (h == 256) { set_error(1, "RFC_ERROR_RESOURCE", "Too many connections"); if (err) *err = last; return 0; }
    return h;
}

int RfcClose(int h) { if (h > 0 && h < 256) conns[h].open = 0; return 0; }

int RfcGetAttributes(int h, char *a)
{
    if (!conn_ok(h)) return 1;
    memset(a, 0, 554);
    strcpy(a + 0, "STANDIN");
    strcpy(a + 65, "localhost");
    strcpy(a + 166, "localhost");
    strcpy(a + 267, "00");
    snprintf(a + 270, 9, "%s", sap_sysid());
    strcpy(a + 279, conns[h].client);
    strcpy(a + 283, conns[h].user);
    a[296] = conns[h].lang[0];
    strcpy(a + 302, "1100");
    strcpy(a + 307, "1100");
    strcpy(a + 347, "1100");
    return 0;
}

int RfcSetCodePage(int h, const char *cp) { return 0; }
int RfcAllocParamSpace(int a, int b, int c) { return 1; }
int RfcFreeParamSpace(int space) { return 0; }
char *RfcAllocString(int len) { return calloc(1, len > 0 ? len : 1); }
void RfcFreeString(void *s) { free(s); }

int RfcLastErrorEx(RFC_ERROR_INFO_EX *e)
{
    if (!last.message[0]) return 1;
    *e = last;
    return 0;
}

int RfcCallReceiveExt(int h, int space, const char *fn, char *exc)
{
    if (!conn_ok(h)) return 1;
    Call c; memset(&c, 0, sizeof c);
    int rc = sap_call(fn, &c, 0);
    if (rc == 2 && exc) snprintf(exc, 50, "%s", c.exc);
    if (rc) set_error(rc == 2 ? 2 : 1, c.exc, c.msg);
    call_free(&c);
    return rc;
}

int RfcCallReceiveEx(int h, const char *fn, RFC_PARAMETER *exporting, RFC_PARAMETER *importing,
                     RFC_PARAMETER *changing, RFC_TABLE *tables, char **exception)
{
    static __thread char exc[64];
    if (exception) *exception = NULL;
    if (!conn_ok(h)) return 1;
    Func *f = sap_func(fn);
    Call c; memset(&c, 0, sizeof c);
    params_in(f, exporting, &c);
    tables_in(f, tables, &c);
    int rc = sap_call(fn, &c, 0);
    if (rc == 0) {
        params_out(f, importing, &c);
        tables_out(f, tables, &c);
        last.message[0] = 0;
    } else {
        set_error(rc == 2 ? 2 : 1, c.exc, c.msg);
        snprintf(exc, sizeof exc, "%s", c.exc);
        if (exception && rc == 2) *exception = exc;
    }
    call_free(&c);
    return rc;
}

int RfcIndirectCallEx(int h, const char *fn, RFC_PARAMETER *exporting, RFC_TABLE *tables, const char *tid)
{
    char id[25] = "";
    if (!conn_ok(h)) return 1;
    for (int i = 0; i < 24 && tid && isalnum((unsigned char)tid[i]); i++) id[i] = tid[i];
    pthread_mutex_lock(&lock);
    for (int i = 0; i < ntids; i++)
        if (!strcmp(tids[i], id)) { pthread_mutex_unlock(&lock); return 0; } /* executed once per TID */
    pthread_mutex_unlock(&lock);
    Func *f = sap_func(fn);
    Call c; memset(&c, 0, sizeof c);
    params_in(f, exporting, &c);
    tables_in(f, tables, &c);
    int rc = sap_call(fn, &c, 1);
    if (rc) set_error(rc == 2 ? 2 : 1, c.exc, c.msg);
    else {
        pthread_mutex_lock(&lock);
        if (ntids < 1024) strcpy(tids[ntids++], id);
        pthread_mutex_unlock(&lock);
    }
    call_free(&c);
    return rc;
}
