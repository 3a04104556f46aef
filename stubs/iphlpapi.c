/*
 * Stand-in for Windows' iphlpapi.dll, built only when the build is not on Windows (gcc, into the
 * program's output folder as iphlpapi.dll). GetExtendedTcpTable fills the IPv4 table with owning
 * pids (TCP_TABLE_OWNER_PID_ALL) from /proc/net/tcp: addresses and ports in network byte order,
 * states numbered as Windows numbers them, and each owning pid found through the socket's inode
 * in /proc/PID/fd. A missing or too small buffer gets ERROR_INSUFFICIENT_BUFFER and the size needed.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define AF_INET_WINDOWS 2
#define TCP_TABLE_OWNER_PID_ALL 5

typedef struct
{
    unsigned int state, localAddr, localPort, remoteAddr, remotePort, owningPid;
} MibTcpRowOwnerPid;

/* Windows' MIB_TCP_STATE for each of Linux's TCP states 1 to 11. */
static const unsigned int WindowsState[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9};

static unsigned int owner(unsigned long inode)
{
    char wanted[64], path[600], link[64];
    unsigned int pid = 0;
    snprintf(wanted, sizeof wanted, "socket:[%lu]", inode);
    DIR *proc = opendir("/proc");
    struct dirent *p;
    while (proc && !pid && (p = readdir(proc)))
    {
        if (p->d_name[0] < '1' || p->d_name[0] > '9')
            continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        struct dirent *f;
        while (fds && !pid && (f = readdir(fds)))
        {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n > 0)
            {
                link[n] = 0;
                if (strcmp(link, wanted) == 0)
                    pid = (unsigned int)atoi(p->d_name);
            }
        }
        if (fds)
            closedir(fds);
    }
    if (proc)
        closedir(proc);
    return pid;
}

unsigned int GetExtendedTcpTable(void *table, unsigned int *size, int order, unsigned int af,
                                 int tableClass, unsigned int reserved)
{
    (void)order;
    (void)reserved;
    if (size == NULL || af != AF_INET_WINDOWS || tableClass != TCP_TABLE_OWNER_PID_ALL)
        return ERROR_INVALID_PARAMETER;
    FILE *tcp = fopen("/proc/net/tcp", "r");
    if (tcp == NULL)
        return ERROR_NOT_SUPPORTED;

    MibTcpRowOwnerPid *rows = NULL;
    unsigned int count = 0;
    char line[512];
    /* The first line holds the column names. */
    if (fgets(line, sizeof line, tcp) != NULL)
    {
        while (fgets(line, sizeof line, tcp) != NULL)
        {
            MibTcpRowOwnerPid row;
            unsigned int localPort, remotePort, state;
            unsigned long inode;
            if (sscanf(line, " %*u: %X:%X %X:%X %X %*s %*s %*s %*u %*u %lu", &row.localAddr, &localPort,
                       &row.remoteAddr, &remotePort, &state, &inode) != 6)
                continue;
            row.state = state < 12 ? WindowsState[state] : 0;
            row.localPort = htons((unsigned short)localPort);
            row.remotePort = htons((unsigned short)remotePort);
            row.owningPid = owner(inode);
            MibTcpRowOwnerPid *grown = realloc(rows, (count + 1) * sizeof row);
            if (grown == NULL)
                break;
            rows = grown;
            rows[count++] = row;
        }
    }
    fclose(tcp);

    unsigned int needed = (unsigned int)(sizeof count + count * sizeof(MibTcpRowOwnerPid));
    unsigned int rc = NO_ERROR;
    if (table == NULL || *size < needed)
        rc = ERROR_INSUFFICIENT_BUFFER;
    else
    {
        memcpy(table, &count, sizeof count);
        memcpy((char *)table + sizeof count, rows, count * sizeof(MibTcpRowOwnerPid));
    }
    *size = needed;
    free(rows);
    return rc;
}
