/*
 * Stand-in for GetExtendedTcpTable of iphlpapi.dll: the IPv4 listening sockets with their owning
 * process (TCP_TABLE_OWNER_PID_LISTENER), read from /proc/net/tcp, each socket's owner found by
 * its inode under /proc/<pid>/fd. Rows on 127.0.0.1 come first when the table is to be sorted.
 * As the real call, it answers ERROR_INSUFFICIENT_BUFFER with the size needed when the buffer is
 * missing or too small.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define AF_INET 2
#define TCP_TABLE_OWNER_PID_LISTENER 3
#define MIB_TCP_STATE_LISTEN 2
#define PROC_LISTEN 0x0A
#define LOOPBACK 0x0100007Fu /* 127.0.0.1 as the DWORD of its bytes in network order */

typedef struct {
    uint32_t state, localAddr;
    uint8_t localPort[4];
    uint32_t remoteAddr;
    uint8_t remotePort[4];
    uint32_t owningPid;
} MIB_TCPROW_OWNER_PID;

typedef struct { MIB_TCPROW_OWNER_PID row; unsigned long inode; } entry;

static uint32_t owner_of(unsigned long inode)
{
    char target[64], link[64], path[600];
    snprintf(target, sizeof target, "socket:[%lu]", inode);
    DIR *proc = opendir("/proc");
    struct dirent *p;
    uint32_t pid = 0;
    while (proc && !pid && (p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        struct dirent *fd;
        while (fds && !pid && (fd = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, fd->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n > 0 && (link[n] = 0, strcmp(link, target) == 0)) pid = (uint32_t)atoi(p->d_name);
        }
        if (fds) closedir(fds);
    }
    if (proc) closedir(proc);
    return pid;
}

static int loopback_first(const void *a, const void *b)
{
    const MIB_TCPROW_OWNER_PID *x = &((const entry *)a)->row, *y = &((const entry *)b)->row;
    int lx = x->localAddr != LOOPBACK, ly = y->localAddr != LOOPBACK;
    if (lx != ly) return lx - ly;
    if (x->localAddr != y->localAddr) return x->localAddr < y->localAddr ? -1 : 1;
    return memcmp(x->localPort, y->localPort, 2);
}

unsigned int GetExtendedTcpTable(void *table, unsigned int *size, int order, unsigned int af, int tableClass, unsigned int reserved)
{
    (void)reserved;
    if (!size || af != AF_INET || tableClass != TCP_TABLE_OWNER_PID_LISTENER) return ERROR_INVALID_PARAMETER;

    entry *rows = NULL;
    size_t count = 0, capacity = 0;
    char line[512];
    FILE *tcp = fopen("/proc/net/tcp", "r");
    while (tcp && fgets(line, sizeof line, tcp)) {
        unsigned int local, port, remote, remotePort, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                   &local, &port, &remote, &remotePort, &state, &inode) != 6 || state != PROC_LISTEN)
            continue;
        if (count == capacity) rows = realloc(rows, (capacity = capacity ? capacity * 2 : 16) * sizeof *rows);
        entry *e = &rows[count++];
        memset(e, 0, sizeof *e);
        e->row.state = MIB_TCP_STATE_LISTEN;
        e->row.localAddr = local;
        e->row.localPort[0] = (uint8_t)(port >> 8);
        e->row.localPort[1] = (uint8_t)port;
        e->inode = inode;
    }
    if (tcp) fclose(tcp);

    unsigned int needed = (unsigned int)(sizeof(uint32_t) + count * sizeof(MIB_TCPROW_OWNER_PID));
    if (!table || *size < needed) {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    if (order) qsort(rows, count, sizeof *rows, loopback_first);
    *(uint32_t *)table = (uint32_t)count;
    MIB_TCPROW_OWNER_PID *out = (MIB_TCPROW_OWNER_PID *)((uint32_t *)table + 1);
    for (size_t i = 0; i < count; i++) {
        rows[i].row.owningPid = owner_of(rows[i].inode);
        out[i] = rows[i].row;
    }
    *size = needed;
    free(rows);
    return NO_ERROR;
}
