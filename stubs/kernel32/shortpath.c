/* Stand-in for kernel32's GetShortPathName (Windows only): there are no 8.3 names here, so the
   path is given back unchanged. Mono reaches it through the dllmap in CyvoZa.dll.config. */
#include <string.h>

int GetShortPathName(const char *path, char *shortPath, int shortPathLength)
{
    int length = (int)strlen(path);
    if (length + 1 > shortPathLength)
        return length + 1;
    memcpy(shortPath, path, length + 1);
    return length;
}
