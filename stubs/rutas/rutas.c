/* Part of how GarvoLin runs under Mono, built by stubs/arranca.sh and preloaded with LD_PRELOAD:
   MONO_IOMAP=all maps the code's Windows paths ("\") for Mono's own file access only, while
   libgdiplus (System.Drawing's Image.Save and Image.FromFile) opens its files with fopen.
   With MONO_IOMAP set, this fopen maps those paths the same way before opening. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

FILE *fopen(const char *ruta, const char *modo)
{
    static FILE *(*original)(const char *, const char *);
    if (original == NULL)
    {
        original = (FILE *(*)(const char *, const char *))dlsym(RTLD_NEXT, "fopen");
    }
    if (ruta == NULL || strchr(ruta, '\\') == NULL || getenv("MONO_IOMAP") == NULL)
    {
        return original(ruta, modo);
    }
    char *mapeada = strdup(ruta);
    for (char *c = mapeada; *c != '\0'; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    FILE *archivo = original(mapeada, modo);
    free(mapeada);
    return archivo;
}
