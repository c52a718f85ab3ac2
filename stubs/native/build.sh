#!/bin/bash
# Builds the stand-ins of the vendor's native engines (see the .c files) into OUTDIR, as shared libraries
# named like the Windows DLLs the code loads and checks for: build.sh OUTDIR
set -e
out=${1:?usage: build.sh OUTDIR}
src=$(dirname "$0")
cc="gcc -shared -fPIC -O2 -Wall -fvisibility=hidden"
mkdir -p "$out"
$cc -o "$out/cylania_ctranslator.dll" "$src/cylania_ctranslator.c" "$src/glossary.c"
$cc -o "$out/Cylania_C_Translator_Lib.dll" "$src/cylania_c_translator_lib.c" "$src/glossary.c"
$cc -o "$out/WordNetLib.dll" "$src/wordnetlib.c" "$src/glossary.c"
# The runtime files the code checks for beside the engines: empty placeholder libraries.
for name in libgcc_s_dw2-1 libstdc++-6 tensorflow sentencepiece; do
    $cc -o "$out/$name.dll" -x c /dev/null
done
