/*
 * Stand-in for iphlpapi.dll's SendARP on Linux: answers from the kernel's ARP table in
 * /proc/net/arp (complete entries only) instead of sending an ARP request. Built as
 * iphlpapi.dll.so so .NET's DllImport("iphlpapi.dll") finds it. Returns Win32 error codes as
 * SendARP does: NO_ERROR, ERROR_BAD_NET_NAME when no entry is known, ERROR_INVALID_PARAMETER,
 * ERROR_BUFFER_OVERFLOW when the caller's buffer is shorter than the address.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <arpa/inet.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BUFFER_OVERFLOW 111
#define ATF_COM 0x02

/* DestIP and SrcIP are IPv4 addresses in network byte order, as Windows takes them. */
uint32_t SendARP(uint32_t DestIP, uint32_t SrcIP, void *pMacAddr, uint32_t *PhyAddrLen)
{
    (void)SrcIP;
    if (pMacAddr == NULL || PhyAddrLen == NULL || *PhyAddrLen == 0)
        return ERROR_INVALID_PARAMETER;

    FILE *arp = fopen("/proc/net/arp", "r");
    if (arp == NULL)
        return ERROR_BAD_NET_NAME;

    char line[256], ip[64], mac[64], device[64];
    unsigned int type, flags;
    uint32_t result = ERROR_BAD_NET_NAME;
    struct in_addr address;

    /* Skip the header line. */
    if (fgets(line, sizeof line, arp) == NULL) {
        fclose(arp);
        return ERROR_BAD_NET_NAME;
    }
    while (fgets(line, sizeof line, arp) != NULL) {
        if (sscanf(line, "%63s 0x%x 0x%x %63s %*s %63s", ip, &type, &flags, mac, device) != 5)
            continue;
        if (inet_pton(AF_INET, ip, &address) != 1 || address.s_addr != DestIP || !(flags & ATF_COM))
            continue;

        unsigned int bytes[6];
        if (sscanf(mac, "%x:%x:%x:%x:%x:%x", &bytes[0], &bytes[1], &bytes[2], &bytes[3], &bytes[4], &bytes[5]) != 6)
            continue;
        if (*PhyAddrLen < 6) {
            *PhyAddrLen = 6;
            result = ERROR_BUFFER_OVERFLOW;
            break;
        }
        for (int i = 0; i < 6; i++)
            ((unsigned char *)pMacAddr)[i] = (unsigned char)bytes[i];
        *PhyAddrLen = 6;
        result = NO_ERROR;
        break;
    }
    fclose(arp);
    return result;
}
