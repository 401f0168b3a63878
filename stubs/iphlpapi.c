/*
 * Stand-in for Windows' Iphlpapi.dll, which can't be had on Linux: the two functions that
 * src/IPHelper.cs imports, GetIpNetTable and SendARP, worked over Linux's ARP table
 * (/proc/net/arp). src/IPHelper.csproj builds it into Iphlpapi.dll.so off Windows.
 */
#include <arpa/inet.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define ERROR_BAD_NET_NAME 67
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50
#define ATF_COM 0x2
#define ATF_PERM 0x4

/* One row of the table as GetIpNetTable writes it: 24 bytes, as IPHelper reads them. */
struct ipnetrow
{
    uint32_t index;
    uint32_t physAddrLen;
    uint8_t physAddr[8];
    uint32_t addr;
    uint32_t type;
};

/* Reads the next complete entry of /proc/net/arp into row; returns 0 at the end. */
static int next_entry(FILE *arp, struct ipnetrow *row)
{
    char line[256], ip[64], hw[64], dev[64];
    unsigned int flags;
    while (fgets(line, sizeof line, arp))
    {
        memset(row, 0, sizeof *row);
        if (sscanf(line, "%63s %*s 0x%x %63s %*s %63s", ip, &flags, hw, dev) != 4 || !(flags & ATF_COM))
            continue;
        if (inet_pton(AF_INET, ip, &row->addr) != 1
            || sscanf(hw, "%hhx:%hhx:%hhx:%hhx:%hhx:%hhx", &row->physAddr[0], &row->physAddr[1],
                      &row->physAddr[2], &row->physAddr[3], &row->physAddr[4], &row->physAddr[5]) != 6)
            continue;
        row->index = if_nametoindex(dev);
        row->physAddrLen = 6;
        row->type = (flags & ATF_PERM) ? 4 : 3;
        return 1;
    }
    return 0;
}

/* Finds the complete entry for dest (network byte order) in the ARP table. */
static int find_entry(uint32_t dest, struct ipnetrow *row)
{
    FILE *arp = fopen("/proc/net/arp", "r");
    int found = 0;
    if (!arp)
        return 0;
    while (!found && next_entry(arp, row))
        found = row->addr == dest;
    fclose(arp);
    return found;
}

/* Writes the count of rows, then the rows; the order is the kernel's, whatever order asks. */
uint32_t GetIpNetTable(uint8_t *table, uint32_t *size, int order)
{
    FILE *arp = fopen("/proc/net/arp", "r");
    struct ipnetrow row;
    uint32_t count = 0, needed;
    (void)order;
    if (!arp)
        return ERROR_NOT_SUPPORTED;
    while (next_entry(arp, &row))
    {
        if (sizeof count + (count + 1) * sizeof row <= *size)
            memcpy(table + sizeof count + count * sizeof row, &row, sizeof row);
        count++;
    }
    fclose(arp);
    needed = sizeof count + count * sizeof row;
    if (needed > *size)
    {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(table, &count, sizeof count);
    return 0;
}

/* Has the kernel resolve dest by ARP with an empty UDP datagram to port 9, sent from src
   when it is not 0, then waits up to about 3 seconds for the entry. */
uint32_t SendARP(uint32_t dest, uint32_t src, uint8_t *mac, uint32_t *len)
{
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(9), .sin_addr.s_addr = dest };
    struct sockaddr_in from = { .sin_family = AF_INET, .sin_addr.s_addr = src };
    struct ipnetrow row;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0)
        return ERROR_BAD_NET_NAME;
    if (src != 0 && bind(s, (struct sockaddr *)&from, sizeof from) != 0)
    {
        close(s);
        return ERROR_BAD_NET_NAME;
    }
    sendto(s, "", 0, 0, (struct sockaddr *)&to, sizeof to);
    close(s);
    for (int i = 0; i < 30; i++)
    {
        if (find_entry(dest, &row))
        {
            memcpy(mac, row.physAddr, 6);
            *len = 6;
            return 0;
        }
        usleep(100000);
    }
    return ERROR_BAD_NET_NAME;
}
