/* Stand-in for the three calls of Windows' kernel32 that AesSeedKey makes, built as
   libkernel32.so: LoadLibrary (UTF-16 path), GetProcAddress and FreeLibrary, done with
   dlopen, dlsym and dlclose. */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibrary(const uint16_t *fileName)
{
    char path[4096];
    size_t length = 0;
    /* The paths are ASCII; any other character ends up as '?'. */
    for (; fileName[length] != 0 && length < sizeof(path) - 1; length++)
        path[length] = fileName[length] < 0x80 ? (char)fileName[length] : '?';
    path[length] = 0;
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
