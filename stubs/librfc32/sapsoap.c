/* Stand-in (stubs/) for an SAP system's SOAP endpoint /sap/bc/soap/rfc (ClientProtocol.HttpSoap),
 * answering from the same stand-in SAP system (sap.c, sap.dat) as librfc32.so. Not SAP's code.
 * Usage: sapsoap <port> [sap.dat]   (listens on 127.0.0.1; logon from the sap-client/sap-user/sap-password headers) */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <sys/socket.h>
#include "sap.h"

typedef struct Node { char name[64]; char *text; int n; struct Node *kid[256]; } Node;

static const char *local(const char *name) { const char *c = strchr(name, ':'); return c ? c + 1 : name; }

static void unescape(char *s)
{
    static const char *ent[] = { "&lt;", "<", "&gt;", ">", "&amp;", "&", "&quot;", "\"", "&apos;", "'" };
    char *o = s;
    for (char *p = s; *p;) {
        int done = 0;
        for (int i = 0; i < 10 && *p == '&'; i += 2)
            if (!strncmp(p, ent[i], strlen(ent[i]))) { *o++ = ent[i + 1][0]; p += strlen(ent[i]); done = 1; break; }
        if (!done) *o++ = *p++;
    }
    *o = 0;
}

/* parses one element at *p (after skipping declarations); returns NULL at a closing tag or the end */
static Node *parse(char **p)
{
    for (;;) {
        while (**p && **p != '<') (*p)++;
        if (!**p || (*p)[1] == '/') return NULL;
        if ((*p)[1] == '?' || (*p)[1] == '!') { char *e = strchr(*p, '>'); if (!e) return NULL; *p = e + 1; continue; }
        break;
    }
    Node *n = calloc(1, sizeof(Node));
    char *s = *p + 1, *e = s;
    while (*e && *e != '>' && *e != ' ' && *e != '/') e++;
    snprintf(n->name, sizeof n->name, "%.*s", (int)(e - s), s);
    char *gt = strchr(e, '>');
    if (!gt) { *p += strlen(*p); return n; }
    *p = gt + 1;
    if (gt[-1] == '/') { n->text = strdup(""); return n; }
    char *start = *p;
    for (;;) {
        char *lt = strchr(*p, '<');
        if (!lt) { *p += strlen(*p); break; }
        if (lt[1] == '/') {
            if (!n->n) { n->text = strndup(start, lt - start); unescape(n->text); }
            char *c = strchr(lt, '>');
            *p = c ? c + 1 : lt + strlen(lt);
            break;
        }
        *p = lt;
        Node *k = parse(p);
        if (k && n->n < 256) n->kid[n->n++] = k;
    }
    if (!n->text) n->text = strdup("");
    return n;
}

static void node_free(Node *n)
{
    if (!n) return;
    for (int i = 0; i < n->n; i++) node_free(n->kid[i]);
    free(n->text);
    free(n);
}

static Node *find(Node *n, const char *name)
{
    if (!n) return NULL;
    if (!strcmp(local(n->name), name)) return n;
    for (int i = 0; i < n->n; i++) { Node *f = find(n->kid[i], name); if (f) return f; }
    return NULL;
}

typedef struct { char *b; size_t n, cap; } Buf;
static void out(Buf *b, const char *s)
{
    size_t l = strlen(s);
    if (b->n + l + 1 > b->cap) { b->cap = (b->n + l + 1) * 2; b->b = realloc(b->b, b->cap); }
    memcpy(b->b + b->n, s, l + 1);
    b->n += l;
}
static void out_text(Buf *b, const char *s)
{
    char c[2] = { 0, 0 };
    for (; s && *s; s++) {
        if (*s == '<') out(b, "&lt;"); else if (*s == '>') out(b, "&gt;"); else if (*s == '&') out(b, "&amp;");
        else { c[0] = *s; out(b, c); }
    }
}
static void out_rec(Buf *b, Struct *st, const Rec *r)
{
    for (int i = 0; i < st->nf; i++) {
        out(b, "<"); out(b, st->f[i].name); out(b, ">");
        out_text(b, rec_get(r, st->f[i].name));
        out(b, "</"); out(b, st->f[i].name); out(b, ">");
    }
}

static void fill_rec(Node *n, Rec *r)
{
    for (int i = 0; i < n->n; i++) rec_set(r, local(n->kid[i]->name), n->kid[i]->text);
}

static int handle(const char *hdrs, char *body, Buf *resp)
{
    char client[16] = "", user[64] = "", pass[128] = "", err[256], fn[64];
    const char *keys[] = { "\nsap-client:", "\nsap-user:", "\nsap-password:" };
    char *vals[] = { client, user, pass };
    size_t sizes[] = { sizeof client, sizeof user, sizeof pass };
    for (int i = 0; i < 3; i++) {
        const char *h = strcasestr(hdrs, keys[i]);
        if (h) { h += strlen(keys[i]); while (*h == ' ') h++; snprintf(vals[i], sizes[i], "%.*s", (int)strcspn(h, "\r\n"), h); }
    }
    out(resp, "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>");
    char *p = body;
    Node *doc = parse(&p), *bodyn = find(doc, "Body"), *f = bodyn && bodyn->n ? bodyn->kid[0] : NULL;
    int status = 200;
    snprintf(fn, sizeof fn, "%s", f ? local(f->name) : "");
    Call c; memset(&c, 0, sizeof c);
    int rc;
    if (!sap_logon(client, user, pass, NULL, err)) { rc = 1; status = 401; snprintf(c.msg, sizeof c.msg, "%s", err); }
    else if (!f) { rc = 1; status = 500; strcpy(c.msg, "No function module in the request"); }
    else {
        for (int i = 0; i < f->n; i++) {
            Node *k = f->kid[i];
            if (!k->n) rec_set(&c.scal, local(k->name), k->text);
            else if (!strcasecmp(local(k->kid[0]->name), "item")) {
                Tab *t = call_tab(&c, local(k->name), 1);
                for (int j = 0; j < k->n; j++) fill_rec(k->kid[j], tab_add(t));
            } else fill_rec(k, tab_add(call_tab(&c, local(k->name), 1)));
        }
        rc = sap_call(fn, &c, 0);
    }
    if (rc == 0) {
        Func *d = sap_func(fn);
        out(resp, "<rfc:"); out(resp, fn); out(resp, ".Response xmlns:rfc=\"urn:sap-com:document:sap:rfc:functions\">");
        for (int i = 0; i < d->np; i++) {
            Param *pa = &d->p[i];
            Struct *st = sap_struct(pa->type);
            Tab *t = call_tab(&c, pa->name, 0);
            if (pa->cls == 'E' && !st) { out(resp, "<"); out(resp, pa->name); out(resp, ">"); out_text(resp, rec_get(&c.scal, pa->name)); }
            else if (pa->cls == 'E' && t && t->nrows) { out(resp, "<"); out(resp, pa->name); out(resp, ">"); out_rec(resp, st, &t->rows[0]); }
            else if (pa->cls == 'T' && st && t) {
                out(resp, "<"); out(resp, pa->name); out(resp, ">");
                for (int j = 0; j < t->nrows; j++) { out(resp, "<item>"); out_rec(resp, st, &t->rows[j]); out(resp, "</item>"); }
            } else continue;
            out(resp, "</"); out(resp, pa->name); out(resp, ">");
        }
        out(resp, "</rfc:"); out(resp, fn); out(resp, ".Response>");
    } else {
        if (status == 200) status = 500;
        out(resp, "<SOAP-ENV:Fault><faultcode>SOAP-ENV:Server</faultcode><faultstring>");
        out_text(resp, rc == 2 ? c.exc : c.msg);
        out(resp, "</faultstring>");
        if (rc == 2) {
            out(resp, "<detail><rfc:"); out(resp, fn); out(resp, ".Exception xmlns:rfc=\"urn:sap-com:document:sap:rfc:functions\"><Name>");
            out_text(resp, c.exc); out(resp, "</Name></rfc:"); out(resp, fn); out(resp, ".Exception></detail>");
        }
        out(resp, "</SOAP-ENV:Fault>");
    }
    out(resp, "</SOAP-ENV:Body></SOAP-ENV:Envelope>");
    call_free(&c);
    node_free(doc);
    return status;
}

int main(int argc, char **argv)
{
    if (argc < 2) { fprintf(stderr, "usage: sapsoap <port> [sap.dat]\n"); return 2; }
    char path[1024];
    if (argc > 2) setenv("SAP_STANDIN_DATA", argv[2], 1);
    else if (!getenv("SAP_STANDIN_DATA")) {
        ssize_t n = readlink("/proc/self/exe", path, sizeof path - 16);
        if (n > 0) { path[n] = 0; char *s = strrchr(path, '/'); strcpy(s ? s + 1 : path, "sap.dat"); setenv("SAP_STANDIN_DATA", path, 1); }
    }
    if (sap_load() != 0) { fprintf(stderr, "sapsoap: sap.dat not found\n"); return 1; }
    int srv = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    setsockopt(srv, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    struct sockaddr_in a = { 0 };
    a.sin_family = AF_INET; a.sin_port = htons(atoi(argv[1])); a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(srv, (struct sockaddr *)&a, sizeof a) || listen(srv, 16)) { perror("sapsoap"); return 1; }
    printf("sapsoap: http://127.0.0.1:%s/sap/bc/soap/rfc\n", argv[1]);
    fflush(stdout);
    for (;;) {
        int s = accept(srv, NULL, NULL);
        if (s < 0) continue;
        Buf req = { 0 };
        char chunk[8192];
        ssize_t n;
        long len = 0, off = -1;
        while ((n = recv(s, chunk, sizeof chunk, 0)) > 0) {
            if (req.n + n + 1 > req.cap) { req.cap = (req.n + n + 1) * 2; req.b = realloc(req.b, req.cap); }
            memcpy(req.b + req.n, chunk, n); req.n += n; req.b[req.n] = 0;
            char *e;
            if (off < 0 && (e = strstr(req.b, "\r\n\r\n"))) {
                off = e - req.b;
                const char *cl = strcasestr(req.b, "\ncontent-length:");
                len = cl ? atol(cl + 16) : 0;
                if (strcasestr(req.b, "\nexpect: 100-continue")) send(s, "HTTP/1.1 100 Continue\r\n\r\n", 25, 0);
            }
            if (off >= 0 && (long)req.n - (off + 4) >= len) break;
        }
        if (off >= 0) {
            req.b[off] = 0;
            Buf resp = { 0 };
            int status = handle(req.b, req.b + off + 4, &resp);
            char head[256];
            snprintf(head, sizeof head, "HTTP/1.1 %d %s\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n",
                     status, status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Internal Server Error", resp.n);
            send(s, head, strlen(head), 0);
            send(s, resp.b, resp.n, 0);
            free(resp.b);
        }
        free(req.b);
        close(s);
    }
}
