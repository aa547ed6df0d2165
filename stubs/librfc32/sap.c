/* Stand-in (stubs/): the SAP system behind the librfc32 and SOAP stand-ins.
 * Reads sap.dat (beside the library, or $SAP_STANDIN_DATA) and runs function modules from it:
 * RFC_GET_FUNCTION_INTERFACE, RFC_GET_STRUCTURE_DEFINITION, RFC_FUNCTION_SEARCH, RFC_PING, and every
 * function the data defines, whose outputs are computed from its inputs and the data's rows (rules below).
 *   I <name> <exid> <len> <dec> [LIMIT | GE <field> | LE <field>]   input; by default it filters the rows
 *                                                                    of the output tables on the field of the
 *                                                                    same name (pattern with '*')
 *   I <name> :<struct>                                               structured input
 *   E <name> <exid> <len> <dec> COUNT <table> | SUM <table> <field> | ECHO <input> | VALUE <text>
 *                                | REST <data>                       rows of the data set still to hand out
 *   E <name> :<struct> ROW <data>                                    first row of a data set
 *   T <name> <struct> <data>     output table: the data set's rows, filtered
 *   T <name> <struct> <data> TAKE   the same, but the rows handed out leave the data set (handed out once)
 *   T <name> <struct> > <data>   input table: its rows are appended to the data set
 *   X <name> EMPTY <table>       ABAP exception when the table comes back empty */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include "sap.h"

typedef struct { char client[4], user[13], pass[41]; } User;
typedef struct { char name[31], st[31]; Tab t; } Data;

static Struct structs[256]; static int nstructs;
static Func funcs[128]; static int nfuncs;
static Data datas[64]; static int ndatas;
static User users[32]; static int nusers;
static char sysid[9] = "ZAL";
static int loaded;
static pthread_mutex_t mtx = PTHREAD_MUTEX_INITIALIZER;

void trim(char *s)
{
    size_t n = strlen(s), i = 0;
    while (n > 0 && isspace((unsigned char)s[n - 1])) s[--n] = 0;
    while (s[i] && isspace((unsigned char)s[i])) i++;
    if (i) memmove(s, s + i, n - i + 1);
}

int match(const char *p, const char *s)
{
    if (!*p) return !*s;
    if (*p == '*') return match(p + 1, s) || (*s && match(p, s + 1));
    return toupper((unsigned char)*p) == toupper((unsigned char)*s) && *s && match(p + 1, s + 1);
}

const char *rec_get(const Rec *r, const char *k)
{
    for (int i = 0; i < r->n; i++) if (!strcasecmp(r->k[i], k)) return r->v[i];
    return NULL;
}

void rec_set(Rec *r, const char *k, const char *v)
{
    for (int i = 0; i < r->n; i++)
        if (!strcasecmp(r->k[i], k)) { free(r->v[i]); r->v[i] = strdup(v); return; }
    if (r->n == MAXF) return;
    r->k[r->n] = strdup(k); r->v[r->n++] = strdup(v);
}

void rec_free(Rec *r)
{
    for (int i = 0; i < r->n; i++) { free(r->k[i]); free(r->v[i]); }
    r->n = 0;
}

Rec *tab_add(Tab *t)
{
    if (t->nrows == t->cap) { t->cap = t->cap ? t->cap * 2 : 8; t->rows = realloc(t->rows, t->cap * sizeof(Rec)); }
    memset(&t->rows[t->nrows], 0, sizeof(Rec));
    return &t->rows[t->nrows++];
}

static void tab_clear(Tab *t)
{
    for (int i = 0; i < t->nrows; i++) rec_free(&t->rows[i]);
    t->nrows = 0;
}

Tab *call_tab(Call *c, const char *name, int create)
{
    for (int i = 0; i < c->ntab; i++) if (!strcasecmp(c->tab[i].name, name)) return &c->tab[i];
    if (!create || c->ntab == MAXF) return NULL;
    Tab *t = &c->tab[c->ntab++];
    memset(t, 0, sizeof *t);
    snprintf(t->name, sizeof t->name, "%s", name);
    return t;
}

void call_free(Call *c)
{
    rec_free(&c->scal);
    for (int i = 0; i < c->ntab; i++) { tab_clear(&c->tab[i]); free(c->tab[i].rows); }
    c->ntab = 0;
}

Struct *sap_struct(const char *name)
{
    for (int i = 0; i < nstructs; i++) if (!strcasecmp(structs[i].name, name)) return &structs[i];
    return NULL;
}

Func *sap_func(const char *name)
{
    sap_load();
    for (int i = 0; i < nfuncs; i++) if (!strcasecmp(funcs[i].name, name)) return &funcs[i];
    return NULL;
}

static Data *sap_data(const char *name)
{
    for (int i = 0; i < ndatas; i++) if (!strcasecmp(datas[i].name, name)) return &datas[i];
    return NULL;
}

const char *sap_sysid(void) { sap_load(); return sysid; }

int sap_load(void)
{
    pthread_mutex_lock(&mtx);
    if (loaded) { pthread_mutex_unlock(&mtx); return 0; }
    char path[1024];
    const char *env = getenv("SAP_STANDIN_DATA");
    Dl_info info;
    if (env) snprintf(path, sizeof path, "%s", env);
    else if (dladdr((void *)sap_load, &info) && info.dli_fname) {
        snprintf(path, sizeof path, "%s", info.dli_fname);
        char *slash = strrchr(path, '/');
        if (slash) strcpy(slash + 1, "sap.dat"); else strcpy(path, "sap.dat");
    } else strcpy(path, "sap.dat");
    FILE *fp = fopen(path, "r");
    if (!fp) { pthread_mutex_unlock(&mtx); return -1; }
    char line[4096];
    Struct *st = NULL; Func *fn = NULL; Data *d = NULL;
    while (fgets(line, sizeof line, fp)) {
        trim(line);
        if (!line[0] || line[0] == '#') continue;
        char a[64] = "", b[64] = "", c[64] = "", e[64] = "", g[64] = "";
        int n = 0;
        sscanf(line, "%63s %63s %63s %63s %63s%n", a, b, c, e, g, &n);
        if (!strcmp(a, "END")) { st = NULL; fn = NULL; d = NULL; }
        else if (d) {
            Struct *s = sap_struct(d->st);
            Rec *r = tab_add(&d->t);
            char *p = line;
            for (int i = 0; s && i < s->nf; i++) {
                char *bar = strchr(p, '|');
                if (bar) *bar = 0;
                char v[1024]; snprintf(v, sizeof v, "%s", p); trim(v);
                rec_set(r, s->f[i].name, v);
                p = bar ? bar + 1 : p + strlen(p);
            }
        }
        else if (st) {
            Field *f = &st->f[st->nf++];
            snprintf(f->name, sizeof f->name, "%s", a);
            f->exid = b[0]; f->len = atoi(c); f->dec = atoi(e); f->off = st->len;
            st->len += f->len;
        }
        else if (fn) {
            Param *p = &fn->p[fn->np++];
            memset(p, 0, sizeof *p);
            p->cls = a[0];
            snprintf(p->name, sizeof p->name, "%s", b);
            const char *rule = "";
            char *rest = line + strlen(a);
            while (*rest == ' ') rest++;
            rest += strlen(b);
            while (*rest == ' ') rest++;
            if (p->cls == 'T') {
                snprintf(p->type, sizeof p->type, "%s", c);
                rule = rest + strlen(c);
            } else if (c[0] == ':') {
                snprintf(p->type, sizeof p->type, "%s", c + 1);
                Struct *s = sap_struct(p->type);
                p->exid = 'u'; p->len = s ? s->len : 0;
                rule = rest + strlen(c);
            } else if (p->cls == 'X') {
                rule = rest;
            } else {
                p->exid = c[0]; p->len = atoi(e); p->dec = atoi(g);
                rule = n ? line + n : "";
            }
            snprintf(p->rule, sizeof p->rule, "%s", rule);
            trim(p->rule);
        }
        else if (!strcmp(a, "USER")) {
            User *u = &users[nusers++];
            snprintf(u->client, sizeof u->client, "%s", b);
            snprintf(u->user, sizeof u->user, "%s", c);
            snprintf(u->pass, sizeof u->pass, "%s", e);
        }
        else if (!strcmp(a, "SYSTEM")) snprintf(sysid, sizeof sysid, "%s", b);
        else if (!strcmp(a, "STRUCT")) { st = &structs[nstructs++]; memset(st, 0, sizeof *st); snprintf(st->name, sizeof st->name, "%s", b); }
        else if (!strcmp(a, "FUNC")) {
            fn = &funcs[nfuncs++]; memset(fn, 0, sizeof *fn);
            snprintf(fn->name, sizeof fn->name, "%s", b);
            snprintf(fn->group, sizeof fn->group, "%s", c);
            char *t = strstr(line + strlen(a) + 1 + strlen(b), c);
            snprintf(fn->text, sizeof fn->text, "%s", t ? t + strlen(c) : "");
            trim(fn->text);
        }
        else if (!strcmp(a, "DATA")) {
            d = &datas[ndatas++]; memset(d, 0, sizeof *d);
            snprintf(d->name, sizeof d->name, "%s", b);
            snprintf(d->st, sizeof d->st, "%s", c);
        }
    }
    fclose(fp);
    loaded = 1;
    pthread_mutex_unlock(&mtx);
    return 0;
}

int sap_logon(const char *client, const char *user, const char *pass, const char *sid, char *err)
{
    if (sap_load() != 0) { strcpy(err, "SAP stand-in: sap.dat not found"); return 0; }
    if (sid && *sid && strcasecmp(sid, sysid)) { sprintf(err, "partner '%.8s' not reached", sid); return 0; }
    for (int i = 0; i < nusers; i++)
        if (!strcmp(users[i].client, client ? client : "") && !strcasecmp(users[i].user, user ? user : "")
            && !strcmp(users[i].pass, pass ? pass : "")) return 1;
    strcpy(err, "Name or password is incorrect (repeat logon)");
    return 0;
}

static void set_int(Rec *r, const char *k, long v) { char b[32]; sprintf(b, "%ld", v); rec_set(r, k, b); }

static int raise(Call *c, const char *exc)
{
    snprintf(c->exc, sizeof c->exc, "%s", exc);
    snprintf(c->msg, sizeof c->msg, "%s", exc);
    return 2;
}

static int builtin(Func *f, Call *c)
{
    Rec *s = &c->scal;
    if (!strcmp(f->name, "RFC_PING")) return 0;
    if (!strcmp(f->name, "RFC_GET_FUNCTION_INTERFACE")) {
        char name[64] = ""; snprintf(name, sizeof name, "%s", rec_get(s, "FUNCNAME") ? rec_get(s, "FUNCNAME") : ""); trim(name);
        Func *g = sap_func(name);
        if (!g) return raise(c, "FU_NOT_FOUND");
        Tab *t = call_tab(c, "PARAMS", 1); tab_clear(t);
        for (int i = 0; i < g->np; i++) {
            Param *p = &g->p[i];
            Rec *r = tab_add(t);
            char cls[2] = { p->cls, 0 }, exid[2] = { p->cls == 'T' ? 'u' : p->exid, 0 };
            rec_set(r, "PARAMCLASS", cls); rec_set(r, "PARAMETER", p->name); rec_set(r, "TABNAME", p->type);
            rec_set(r, "FIELDNAME", ""); rec_set(r, "EXID", p->cls == 'X' ? "" : exid);
            set_int(r, "POSITION", i + 1); set_int(r, "OFFSET", 0);
            Struct *st = p->type[0] ? sap_struct(p->type) : NULL;
            set_int(r, "INTLENGTH", st ? st->len : p->len); set_int(r, "DECIMALS", p->dec);
            rec_set(r, "DEFAULT", ""); rec_set(r, "PARAMTEXT", ""); rec_set(r, "OPTIONAL", "");
        }
        return 0;
    }
    if (!strcmp(f->name, "RFC_GET_STRUCTURE_DEFINITION")) {
        char name[64] = ""; snprintf(name, sizeof name, "%s", rec_get(s, "TABNAME") ? rec_get(s, "TABNAME") : ""); trim(name);
        Struct *st = sap_struct(name);
        if (!st) return raise(c, "TABLE_NOT_ACTIVE");
        set_int(s, "TABLENGTH", st->len);
        Tab *t = call_tab(c, "FIELDS", 1); tab_clear(t);
        for (int i = 0; i < st->nf; i++) {
            Rec *r = tab_add(t);
            char exid[2] = { st->f[i].exid, 0 };
            rec_set(r, "TABNAME", st->name); rec_set(r, "FIELDNAME", st->f[i].name);
            set_int(r, "POSITION", i + 1); set_int(r, "OFFSET", st->f[i].off);
            set_int(r, "INTLENGTH", st->f[i].len); set_int(r, "DECIMALS", st->f[i].dec); rec_set(r, "EXID", exid);
        }
        return 0;
    }
    if (!strcmp(f->name, "RFC_FUNCTION_SEARCH")) {
        char pat[64] = ""; snprintf(pat, sizeof pat, "%s", rec_get(s, "FUNCNAME") ? rec_get(s, "FUNCNAME") : ""); trim(pat);
        Tab *t = call_tab(c, "FUNCTIONS", 1); tab_clear(t);
        for (int i = 0; i < nfuncs; i++)
            if (match(pat, funcs[i].name)) {
                Rec *r = tab_add(t);
                rec_set(r, "FUNCNAME", funcs[i].name); rec_set(r, "GROUPNAME", funcs[i].group);
                rec_set(r, "APPL", ""); rec_set(r, "HOST", ""); rec_set(r, "STEXT", funcs[i].text);
            }
        return t->nrows ? 0 : raise(c, "NO_FUNCTION_FOUND");
    }
    return -1;
}

static int keep_row(Func *f, Call *c, Struct *st, Rec *row)
{
    for (int i = 0; i < f->np; i++) {
        Param *p = &f->p[i];
        if (p->cls != 'I' || p->exid == 'u' || !strcmp(p->rule, "LIMIT")) continue;
        const char *v0 = rec_get(&c->scal, p->name);
        char v[256] = "", field[64] = "", op[8] = "";
        snprintf(v, sizeof v, "%s", v0 ? v0 : ""); trim(v);
        if (!v[0]) continue;
        if (sscanf(p->rule, "%7s %63s", op, field) < 2) { snprintf(field, sizeof field, "%s", p->name); op[0] = 0; }
        int has = 0;
        for (int j = 0; j < st->nf; j++) if (!strcasecmp(st->f[j].name, field)) has = 1;
        if (!has) continue;
        const char *rv = rec_get(row, field);
        if (!rv) rv = "";
        if (!strcmp(op, "GE") && strcmp(rv, v) < 0) return 0;
        if (!strcmp(op, "LE") && strcmp(rv, v) > 0) return 0;
        if (!op[0] && !match(v, rv)) return 0;
    }
    return 1;
}

int sap_call(const char *fn, Call *c, int trfc)
{
    Func *f = sap_func(fn);
    if (!f) { snprintf(c->msg, sizeof c->msg, "Function module \"%s\" not found", fn); return 1; }
    int rc = builtin(f, c);
    if (rc >= 0) return rc;
    pthread_mutex_lock(&mtx);
    long limit = 0;
    for (int i = 0; i < f->np; i++) {
        Param *p = &f->p[i];
        if (p->cls == 'I' && !strcmp(p->rule, "LIMIT") && rec_get(&c->scal, p->name)) limit = atol(rec_get(&c->scal, p->name));
        if (p->cls != 'T') continue;
        char dname[64] = "";
        Tab *t = call_tab(c, p->name, 1);
        if (p->rule[0] == '>') {
            sscanf(p->rule + 1, "%63s", dname);
            Data *d = sap_data(dname);
            for (int r = 0; d && r < t->nrows; r++) {
                Rec *n = tab_add(&d->t);
                for (int k = 0; k < t->rows[r].n; k++) rec_set(n, t->rows[r].k[k], t->rows[r].v[k]);
            }
        }
    }
    for (int i = 0; i < f->np && !trfc; i++) {
        Param *p = &f->p[i];
        char dname[64] = "", take[8] = "";
        sscanf(p->rule, "%63s %7s", dname, take);
        Data *d = p->cls == 'T' && p->rule[0] != '>' ? sap_data(dname) : NULL;
        Struct *st = sap_struct(p->type);
        if (!d || !st) continue;
        Tab *t = call_tab(c, p->name, 1); tab_clear(t);
        int w = 0;
        for (int r = 0; r < d->t.nrows; r++) {
            Rec *row = &d->t.rows[r];
            if ((!limit || t->nrows < limit) && keep_row(f, c, st, row)) {
                Rec *n = tab_add(t);
                for (int k = 0; k < row->n; k++) rec_set(n, row->k[k], row->v[k]);
                if (!strcmp(take, "TAKE")) { rec_free(row); continue; }
            }
            d->t.rows[w++] = *row;
        }
        d->t.nrows = w;
    }
    rc = 0;
    for (int i = 0; i < f->np && !trfc; i++) {
        Param *p = &f->p[i];
        char op[16] = "", x[64] = "", y[64] = "";
        sscanf(p->rule, "%15s %63s %63s", op, x, y);
        if (p->cls == 'E') {
            Tab *t = call_tab(c, x, 0);
            if (!strcmp(op, "COUNT")) set_int(&c->scal, p->name, t ? t->nrows : 0);
            else if (!strcmp(op, "SUM")) {
                double sum = 0; char b[64];
                for (int r = 0; t && r < t->nrows; r++) sum += atof(rec_get(&t->rows[r], y) ? rec_get(&t->rows[r], y) : "0");
                snprintf(b, sizeof b, "%.*f", p->dec, sum); rec_set(&c->scal, p->name, b);
            }
            else if (!strcmp(op, "ECHO") && p->exid == 'u') {
                Tab *o = call_tab(c, p->name, 1), *in = call_tab(c, x, 0);
                if (o != in) tab_clear(o);
                for (int r = 0; in && o != in && r < in->nrows; r++) {
                    Rec *n = tab_add(o);
                    for (int k = 0; k < in->rows[r].n; k++) rec_set(n, in->rows[r].k[k], in->rows[r].v[k]);
                }
            }
            else if (!strcmp(op, "ECHO")) rec_set(&c->scal, p->name, rec_get(&c->scal, x) ? rec_get(&c->scal, x) : "");
            else if (!strcmp(op, "VALUE")) rec_set(&c->scal, p->name, p->rule + 6);
            else if (!strcmp(op, "REST")) {
                Data *d = sap_data(x);
                Struct *st = d ? sap_struct(d->st) : NULL;
                long n = 0;
                for (int r = 0; st && r < d->t.nrows; r++) n += keep_row(f, c, st, &d->t.rows[r]);
                set_int(&c->scal, p->name, n);
            }
            else if (!strcmp(op, "ROW")) {
                Data *d = sap_data(x);
                Tab *o = call_tab(c, p->name, 1); tab_clear(o);
                Rec *n = tab_add(o);
                for (int k = 0; d && d->t.nrows && k < d->t.rows[0].n; k++) rec_set(n, d->t.rows[0].k[k], d->t.rows[0].v[k]);
            }
        } else if (p->cls == 'X' && !strcmp(op, "EMPTY") && !rc) {
            Tab *t = call_tab(c, x, 0);
            if (!t || !t->nrows) rc = raise(c, p->name);
        }
    }
    pthread_mutex_unlock(&mtx);
    return rc;
}
