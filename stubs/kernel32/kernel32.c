/*
 * Stand-in for Windows' kernel32 as POSCommunication uses it: LoadLibrary loads a library from a path.
 * Loaded with RTLD_GLOBAL, a library is then found by its soname (DllImport("IntegrationHubCpp.dll")).
 */
#include <dlfcn.h>

__attribute__((visibility("default"))) void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
