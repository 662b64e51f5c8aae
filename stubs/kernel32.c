/* Stand-in for kernel32's GetLongPathName (built as libkernel32.so). Linux has no short
 * names, so the long name of a path that exists is the path itself. */
#include <string.h>
#include <sys/stat.h>

int GetLongPathName(const char *path, char *longPath, int longPathLength)
{
    struct stat st;
    size_t length = strlen(path);
    if (stat(path, &st) != 0 || length >= (size_t)longPathLength)
        return 0;
    memcpy(longPath, path, length + 1);
    return (int)length;
}
