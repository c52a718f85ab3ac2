/* Stand-in for the vendor's dictionary engine WordNetLib.dll, written from the callers in
   WordNetService.cs (and the readers of LexicalResult in DictionaryControl*.xaml.cs). It looks words up in
   <folder>/<lang>/wordnet.tsv: lines "word<TAB>transcription<TAB>part of speech<TAB>meaning<TAB>synonyms",
   sorted by word, the lines of a word grouped by part of speech. Returns 0, or 1 when nothing is found
   (also before initWN). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "glossary.h"

#define RESULT_SIZE 8196

static char folder[4096];

typedef struct { char *text, *rest, *f[5]; } wn_file;

EXPORT int initWN(const char *pathToFolder)
{
    snprintf(folder, sizeof folder, "%s", pathToFolder);
    return 0;
}

static void wn_open(wn_file *w, const char *lang)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/%s/wordnet.tsv", folder, lang);
    w->rest = w->text = *folder ? read_text(path) : NULL;
}

/* Reads the next line with a word (not a # comment) into f (missing fields are empty), the word lower-cased. */
static int wn_next(wn_file *w)
{
    char *line;
    while ((line = next_line(&w->rest)) && (!*line || *line == '#'));
    for (int i = 0; line && i < 5; i++) {
        w->f[i] = line;
        line += strcspn(line, "\t");
        if (*line) *line++ = 0;
    }
    if (line) lower(w->f[0]);
    return line != NULL;
}

static void put_json(outbuf *o, const char *s)
{
    ob_put(o, "\"", 1);
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') ob_put(o, "\\", 1);
        ob_put(o, s, 1);
    }
    ob_put(o, "\"", 1);
}

static void put_str(outbuf *o, const char *s) { ob_put(o, s, strlen(s)); }

/* result: JSON {"word","transcription","partsOfSpeech":{"<pos>":[{"meaning","syn"}]}}, or {} when nothing
   is found (Mono's JavaScriptSerializer does not take null). */
EXPORT int getMeaningWithTransWord(const char *word, const char *lang, char *result)
{
    outbuf o;
    wn_file w;
    char key[256];
    const char *pos = NULL;
    ob_init(&o, result, RESULT_SIZE);
    snprintf(key, sizeof key, "%s", word);
    lower(key);
    wn_open(&w, lang);
    while (wn_next(&w)) {
        if (strcmp(w.f[0], key)) continue;
        if (!pos) {
            put_str(&o, "{\"word\":");
            put_json(&o, w.f[0]);
            put_str(&o, ",\"transcription\":");
            put_json(&o, w.f[1]);
            put_str(&o, ",\"partsOfSpeech\":{");
        }
        else put_str(&o, strcmp(pos, w.f[2]) ? "]," : ",");
        if (!pos || strcmp(pos, w.f[2])) {
            put_json(&o, pos = w.f[2]);
            put_str(&o, ":[");
        }
        put_str(&o, "{\"meaning\":");
        put_json(&o, w.f[3]);
        put_str(&o, ",\"syn\":");
        put_json(&o, w.f[4]);
        put_str(&o, "}");
    }
    put_str(&o, pos ? "]}}" : "{}");
    free(w.text);
    return pos ? 0 : 1;
}

/* result: the words starting with word, one per line. */
EXPORT int getAutoCompleteByWord(const char *word, const char *lang, char *result)
{
    outbuf o;
    wn_file w;
    char key[256];
    const char *last = "";
    ob_init(&o, result, RESULT_SIZE);
    snprintf(key, sizeof key, "%s", word);
    lower(key);
    wn_open(&w, lang);
    while (wn_next(&w))
        if (!strncmp(w.f[0], key, strlen(key)) && strcmp(w.f[0], last)) {
            put_str(&o, last = w.f[0]);
            put_str(&o, "\n");
        }
    free(w.text);
    return o.len ? 0 : 1;
}
