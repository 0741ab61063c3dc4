/* Stand-in for Windows' iphlpapi.dll (built as libiphlpapi.so): GetIpForwardTable fills the
   MIB_IPFORWARDTABLE layout (a DWORD count, then 14 DWORDs a row) from /proc/net/route. */
#include <stdio.h>
#include <string.h>
#include <net/if.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define MAX_ROUTES 256

int GetIpForwardTable(unsigned int *table, unsigned int *size, int order)
{
	unsigned int rows[MAX_ROUTES][14], n = 0, dest, gateway, flags, refcnt, use, metric, mask;
	char line[512], ifname[64];
	FILE *f = fopen("/proc/net/route", "r");
	(void)order;
	if (!f)
		return 1;
	fgets(line, sizeof line, f);
	while (n < MAX_ROUTES && fgets(line, sizeof line, f))
		if (sscanf(line, "%63s %x %x %x %u %u %u %x", ifname, &dest, &gateway, &flags,
				&refcnt, &use, &metric, &mask) == 8) {
			unsigned int *r = rows[n++];
			memset(r, 0, sizeof rows[0]);
			r[0] = dest;
			r[1] = mask;
			r[3] = gateway;
			r[4] = if_nametoindex(ifname);
			r[5] = gateway ? 4 : 3; /* indirect : direct */
			r[6] = 3; /* static, set by the system */
			r[9] = metric;
		}
	fclose(f);
	unsigned int needed = 4 + n * sizeof rows[0];
	if (!table || *size < needed) {
		*size = needed;
		return ERROR_INSUFFICIENT_BUFFER;
	}
	table[0] = n;
	memcpy(table + 1, rows, n * sizeof rows[0]);
	return 0;
}
