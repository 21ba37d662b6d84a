/* Stand-in for the two Windows loader calls of kernel32.dll that Lunatone.LunatoneDALIDLL
 * (002_BelvaBex/src/Lunatone/LunatoneDALIDLL.cs) imports to load DALIBusAccess.dll at run time.
 * Mono finds this library as libkernel32.so beside the assemblies. LoadLibrary("X.dll") opens
 * libX.so from the folder the name gives, else from this library's own folder (the program
 * folder, as Windows searches it first); GetProcAddress looks an export up by name. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    char dir[4096], base[256], path[4608];
    const char *file = name;
    const char *p;
    Dl_info self;

    for (p = name; *p; p++)
        if (*p == '/' || *p == '\\')
            file = p + 1;
    if (file != name) {
        snprintf(dir, sizeof dir, "%.*s", (int)(file - name - 1), name);
    } else {
        if (!dladdr((void *)LoadLibrary, &self) || !strrchr(self.dli_fname, '/'))
            return NULL;
        snprintf(dir, sizeof dir, "%.*s", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname);
    }
    snprintf(base, sizeof base, "%s", file);
    if (strlen(base) > 4 && strcasecmp(base + strlen(base) - 4, ".dll") == 0)
        base[strlen(base) - 4] = '\0';
    snprintf(path, sizeof path, "%s/lib%s.so", dir, base);
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    return module ? dlsym(module, procName) : NULL;
}
