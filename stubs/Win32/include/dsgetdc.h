/* Stand-in for the Windows SDK's dsgetdc.h: the DC locator DsGetDcNameW and its result, as the
   project's native helpers use them; implemented in stubs/Win32. */
#ifndef _DSGETDC_
#define _DSGETDC_
#include <windows.h>

#define DS_RETURN_DNS_NAME 0x40000000
#define DS_RETURN_FLAT_NAME 0x80000000
#define DS_NETBIOS_ADDRESS 2

typedef struct {
    LPWSTR DomainControllerName;
    LPWSTR DomainControllerAddress;
    ULONG DomainControllerAddressType;
    GUID DomainGuid;
    LPWSTR DomainName;
    LPWSTR DnsForestName;
    ULONG Flags;
    LPWSTR DcSiteName;
    LPWSTR ClientSiteName;
} DOMAIN_CONTROLLER_INFOW, *PDOMAIN_CONTROLLER_INFOW;

DWORD WINAPI DsGetDcNameW(LPCWSTR ComputerName, LPCWSTR DomainName, GUID *DomainGuid, LPCWSTR SiteName,
    ULONG Flags, PDOMAIN_CONTROLLER_INFOW *DomainControllerInfo);

#endif
