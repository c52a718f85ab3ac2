/* Stand-in for the vendor's offline translation engine cylania_ctranslator.dll (language pack 1), written
   from the callers in OpenNMTTranslationService.cs. Instead of a neural model it translates word by word
   through the "source<TAB>target" lines of the pack's .desktop.t7 file and then of its .desktop.pt phrase
   table. Slots 1 and 2 hold one pair each. Returns 0, or -1 with a message in error. */
#include "glossary.h"

static glossary slots[3];
static int show_unknown[3];

EXPORT int closeCylania(int index, char *error)
{
    if (bad_slot(index, error)) return -1;
    gl_free(&slots[index]);
    return 0;
}

EXPORT int initCylania(const char *model, const char *ptTablePath, int beamSearch, int index, char *error, int showUnknown)
{
    const char *path = model;
    if (closeCylania(index, error)) return -1;
    show_unknown[index] = showUnknown;
    if (!gl_load(&slots[index], path) && !gl_load(&slots[index], path = ptTablePath)) return 0;
    gl_free(&slots[index]);
    return fail(error, path);
}

/* sourceText must end with a 0 byte; language is not needed: each slot holds one direction. */
EXPORT int translateCylania(const char *sourceText, const char *language, char *resultText, int index, char *error, char *unknownWords)
{
    outbuf res, unk;
    ob_init(&res, resultText, 16000);
    ob_init(&unk, unknownWords, 16000);
    if (bad_slot(index, error)) return -1;
    gl_translate(&slots[index], sourceText, &res, show_unknown[index] ? &unk : 0);
    return 0;
}
