/* Stand-in for wininet.dll's InternetGetConnectedState, which Linux lacks: built into
   libwininet.so beside the service. Connected means some interface other than loopback is up
   and running; flags is set to 0. */
#include <ifaddrs.h>
#include <net/if.h>

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *item;
    int connected = 0;
    (void)reserved;
    if (flags)
        *flags = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    for (item = list; item; item = item->ifa_next)
        if ((item->ifa_flags & IFF_UP) && (item->ifa_flags & IFF_RUNNING) && !(item->ifa_flags & IFF_LOOPBACK))
            connected = 1;
    freeifaddrs(list);
    return connected;
}
