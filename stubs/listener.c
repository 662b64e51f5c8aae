/* Stand-in for the port finder (QBCFMonitorService) and the database server (QBDBMgrN):
 * accepts and closes TCP connections on the given port, on 127.0.0.1 and ::1 only.
 * Once both are bound it goes to the background and prints its process id. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static int listen_on(int family, int port)
{
    int s = socket(family, SOCK_STREAM, 0), on = 1;
    struct sockaddr_in v4;
    struct sockaddr_in6 v6;
    memset(&v4, 0, sizeof v4);
    memset(&v6, 0, sizeof v6);
    v4.sin_family = AF_INET;
    v4.sin_port = htons(port);
    v4.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    v6.sin6_family = AF_INET6;
    v6.sin6_port = htons(port);
    v6.sin6_addr = in6addr_loopback;
    if (s < 0)
        return -1;
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    if ((family == AF_INET ? bind(s, (struct sockaddr *)&v4, sizeof v4)
                           : bind(s, (struct sockaddr *)&v6, sizeof v6)) != 0 || listen(s, 16) != 0) {
        close(s);
        return -1;
    }
    return s;
}

int main(int argc, char **argv)
{
    struct pollfd fds[2];
    int n = 0, i, port = argc > 1 ? atoi(argv[1]) : 0;
    pid_t pid;
    if ((fds[n].fd = listen_on(AF_INET, port)) >= 0)
        n++;
    if ((fds[n].fd = listen_on(AF_INET6, port)) >= 0)
        n++;
    if (n == 0) {
        fprintf(stderr, "listener: cannot listen on port %d\n", port);
        return 1;
    }
    pid = fork();
    if (pid != 0) {
        printf("%d\n", (int)pid);
        return pid < 0;
    }
    setsid();
    freopen("/dev/null", "w", stdout);
    freopen("/dev/null", "w", stderr);
    for (i = 0; i < n; i++)
        fds[i].events = POLLIN;
    for (;;) {
        if (poll(fds, n, -1) < 0)
            continue;
        for (i = 0; i < n; i++)
            if (fds[i].revents & POLLIN) {
                int c = accept(fds[i].fd, NULL, NULL);
                if (c >= 0)
                    close(c);
            }
    }
}
