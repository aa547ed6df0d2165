/* Stand-in (stubs/): the SAP system behind the librfc32 and SOAP stand-ins.
 * Not SAP's code: a small system read from a data file (sap.dat) with users, DDIC structures,
 * function modules and table rows; values travel as text between the engine and the protocols. */
#ifndef SAP_STANDIN_H
#define SAP_STANDIN_H

#define MAXF 64

typedef struct { char name[31]; char exid; int len, dec, off; } Field;
typedef struct { char name[31]; int nf, len; Field f[MAXF]; } Struct;
typedef struct { int n; char *k[MAXF]; char *v[MAXF]; } Rec;          /* name -> text */
typedef struct { char name[31]; int nrows, cap; Rec *rows; } Tab;    /* structures are tables of one row */
typedef struct { Rec scal; int ntab; Tab tab[MAXF]; char exc[64]; char msg[512]; } Call;

/* parameter of a function module: class I (in), E (out), T (table), X (exception) */
typedef struct { char cls; char name[31]; char exid; int len, dec; char type[31]; char rule[128]; } Param;
typedef struct { char name[31]; char group[27]; char text[75]; int np; Param p[MAXF]; } Func;

int sap_load(void);
Struct *sap_struct(const char *name);
Func *sap_func(const char *name);
int sap_logon(const char *client, const char *user, const char *pass, const char *sysid, char *err);
const char *sap_sysid(void);
/* runs a function: 0 ok, 2 ABAP exception (c->exc), 1 failure (c->msg) */
int sap_call(const char *fn, Call *c, int trfc);

const char *rec_get(const Rec *r, const char *k);
void rec_set(Rec *r, const char *k, const char *v);
void rec_free(Rec *r);
Tab *call_tab(Call *c, const char *name, int create);
Rec *tab_add(Tab *t);
void call_free(Call *c);
int match(const char *pat, const char *s);
void trim(char *s);

#endif
