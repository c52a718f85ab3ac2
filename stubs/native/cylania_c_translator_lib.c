/* Stand-in for the vendor's offline translation engine Cylania_C_Translator_Lib.dll (language pack 2),
   written from the callers in TranslateWrapper.cs and OpenNMTTranslationService.cs. Instead of a
   TensorFlow model with SentencePiece models it translates word by word through the "source<TAB>target"
   lines of glossary.tsv in the export folder; the .spm.model files only have to exist. Slots 1 and 2
   hold one pair each. Returns 0, or -1 with a message in error. */
#include <stdio.h>
#include <unistd.h>
#include "glossary.h"

static glossary slots[3];

EXPORT int closeCylania(int index, char *error)
{
    if (bad_slot(index, error)) return -1;
    gl_free(&slots[index]);
    return 0;
}

EXPORT int initCylania(const char *exportModelDir, const char *fromToSpmModel, const char *toFromSpmModel, int index, char *error)
{
    char path[4096];
    const char *failed = path;
    if (closeCylania(index, error)) return -1;
    snprintf(path, sizeof path, "%s/glossary.tsv", exportModelDir ? exportModelDir : "");
    if (!gl_load(&slots[index], path) && !access(failed = fromToSpmModel, R_OK) && !access(failed = toFromSpmModel, R_OK)) return 0;
    gl_free(&slots[index]);
    return fail(error, failed);
}

/* sourceText must end with a 0 byte. Unknown words are kept as they are. */
EXPORT int translateCylania(const char *sourceText, char *resultText, int index, char *error)
{
    outbuf res;
    ob_init(&res, resultText, 16000);
    if (bad_slot(index, error)) return -1;
    gl_translate(&slots[index], sourceText, &res, 0);
    return 0;
}
