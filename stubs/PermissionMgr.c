/* Stand-in for PermissionMgr.dll (built as libPermissionMgr.so): gives read and write on a
 * path to users other than its owner (group and others), plus search on a folder. Linux has
 * no database service user, so serviceUser names no one here. */
#include <sys/stat.h>

int SetServiceUserRWPermission(const char *path, const char *serviceUser, char **ownerName,
                               int bufLen, int *errorOccurred)
{
    struct stat st;
    mode_t mode;
    if (stat(path, &st) != 0) {
        *errorOccurred = 1;
        return 0;
    }
    mode = (st.st_mode & 07777) | S_IRGRP | S_IWGRP | S_IROTH | S_IWOTH;
    if (S_ISDIR(st.st_mode))
        mode |= S_IXGRP | S_IXOTH;
    if (chmod(path, mode) != 0) {
        *errorOccurred = 1;
        return 0;
    }
    return 1;
}
