/* Stand-in code shared by the stand-ins of the vendor's native engines, written from the callers;
   see glossary.h. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "glossary.h"

int bad_slot(int index, char *error)
{
    if (index == 1 || index == 2) return 0;
    snprintf(error, 1000, "invalid index %d", index);
    return 1;
}

int fail(char *error, const char *path)
{
    snprintf(error, 1000, "cannot read %s", path ? path : "(null)");
    return -1;
}

void ob_init(outbuf *o, char *p, int cap)
{
    o->p = p; o->cap = p ? cap : 0; o->len = 0;
    if (o->cap > 0) p[0] = 0;
}

int ob_put(outbuf *o, const char *s, int n)
{
    if (o->len + n > o->cap - 1) return 0;
    memcpy(o->p + o->len, s, n);
    o->len += n;
    o->p[o->len] = 0;
    return 1;
}

char *read_text(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    rewind(f);
    char *s = malloc(n + 1);
    s[fread(s, 1, n, f)] = 0;
    fclose(f);
    return s;
}

char *next_line(char **p)
{
    char *line = *p;
    if (!line) return NULL;
    if ((*p = strchr(line, '\n'))) *(*p)++ = 0;
    line[strcspn(line, "\r")] = 0;
    return line;
}

static int is_word(unsigned char c) { return c >= 0x80 || (c >= '0' && c <= '9') || ((c | 0x20) >= 'a' && (c | 0x20) <= 'z'); }

/* A capital letter: A-Z, or U+00C0-U+00DE (but not U+00D7) as C3 80-9E. */
static int is_upper(const unsigned char *w) { return (w[0] >= 'A' && w[0] <= 'Z') || (w[0] == 0xC3 && w[1] >= 0x80 && w[1] <= 0x9E && w[1] != 0x97); }

void lower(char *w)
{
    for (unsigned char *p = (unsigned char *)w; *p; p++)
        if (is_upper(p)) {
            if (*p == 0xC3) p++;
            *p += 0x20;
        }
}

static void upper_first(unsigned char *w)
{
    if (w[0] >= 'a' && w[0] <= 'z') w[0] -= 0x20;
    else if (w[0] == 0xC3 && w[1] >= 0xA0 && w[1] <= 0xBE && w[1] != 0xB7) w[1] -= 0x20;
}

int gl_load(glossary *g, const char *path)
{
    int k = g->text[0] != NULL;
    char *text = g->text[1] ? NULL : read_text(path), *rest = text, *line;
    if (!text) return -1;
    g->text[k] = text;
    while ((line = next_line(&rest))) {
        char *tab = strchr(line, '\t');
        if (!tab || *line == '#') continue;
        *tab = 0;
        lower(line);
        g->src = realloc(g->src, (g->n + 1) * sizeof(char *));
        g->dst = realloc(g->dst, (g->n + 1) * sizeof(char *));
        g->src[g->n] = line;
        g->dst[g->n++] = tab + 1;
    }
    return 0;
}

void gl_free(glossary *g)
{
    free(g->text[0]);
    free(g->text[1]);
    free(g->src);
    free(g->dst);
    memset(g, 0, sizeof *g);
}

void gl_translate(const glossary *g, const char *text, outbuf *res, outbuf *unk)
{
    const char *p = text;
    while (*p) {
        if (!is_word(*p)) { ob_put(res, p++, 1); continue; }
        const char *s = p;
        while (*p && is_word(*p)) p++;
        int n = p - s, i = g->n;
        char key[256], out[256];
        if (n < (int)sizeof key) {
            memcpy(key, s, n);
            key[n] = 0;
            lower(key);
            for (i = 0; i < g->n && strcmp(g->src[i], key); i++);
        }
        if (i < g->n) {
            snprintf(out, sizeof out, "%s", g->dst[i]);
            if (is_upper((const unsigned char *)s)) upper_first((unsigned char *)out);
            ob_put(res, out, strlen(out));
            continue;
        }
        ob_put(res, s, n);
        if (unk && !(*s >= '0' && *s <= '9') && (unk->len == 0 || ob_put(unk, " ", 1))) ob_put(unk, s, n);
    }
}
