/* Stand-in code shared by the stand-ins of the vendor's native engines (written from the callers in
   OpenNMTTranslationService.cs, TranslateWrapper.cs and WordNetService.cs): bounded output buffers and a
   word-by-word glossary read from "source<TAB>target" lines. */
#ifndef GLOSSARY_H
#define GLOSSARY_H

#define EXPORT __attribute__((visibility("default")))

/* A caller's buffer of cap bytes: at most cap-1 bytes are written, always followed by a 0 byte. */
typedef struct { char *p; int cap, len; } outbuf;

/* Entries point into the texts of the (at most two) files loaded. */
typedef struct { char *text[2]; char **src, **dst; int n; } glossary;

/* Slot numbers 1 and 2 are valid; otherwise a message goes to error (capacity 1000). */
int bad_slot(int index, char *error);
/* Writes "cannot read <path>" to error and returns -1. */
int fail(char *error, const char *path);
void ob_init(outbuf *o, char *p, int cap);
/* Appends n bytes whole, or nothing when they do not fit (so no UTF-8 sequence is cut). */
int ob_put(outbuf *o, const char *s, int n);
/* Reads a whole text file; the caller frees it. */
char *read_text(const char *path);
/* Cuts the next line (without its CR/LF) off *p; 0 at the end. */
char *next_line(char **p);
/* Lower-cases ASCII and Latin-1 capitals (UTF-8) in place. */
void lower(char *w);
/* Adds the lines of a file to g; returns 0, or -1 when the file cannot be read (or two are loaded). */
int gl_load(glossary *g, const char *path);
void gl_free(glossary *g);
/* Copies text to res word by word: known words translated (keeping a leading capital), other words and
   everything between words as they are. Unknown words go space-separated to unk when it is not 0. */
void gl_translate(const glossary *g, const char *text, outbuf *res, outbuf *unk);

#endif
