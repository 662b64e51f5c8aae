/* Stand-in for NetworkRepairUtil.dll (built as libNetworkRepairUtil.so): the catlogger
 * registration and the two privilege checks, answered from the process's user. */
#include <stdio.h>
#include <unistd.h>

typedef void (*catlogger)(const char *message);
static catlogger logger;

static void log_line(const char *call, const char *installPath, int answer)
{
    char line[1024];
    if (logger) {
        snprintf(line, sizeof line, "NetworkRepairUtil: %s(%s) = %d", call, installPath, answer);
        logger(line);
    }
}

int InitializeCatLogger(catlogger function)
{
    logger = function;
    return 1;
}

int IsRunningWithAdminPrivileges(const char *installPath)
{
    int admin = geteuid() == 0;
    log_line("IsRunningWithAdminPrivileges", installPath, admin);
    return admin;
}

int IsElevatedPrivilegesRequiredForAdminAccess(const char *installPath)
{
    int required = geteuid() != 0;
    log_line("IsElevatedPrivilegesRequiredForAdminAccess", installPath, required);
    return required;
}
