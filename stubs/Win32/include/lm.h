/* Stand-in for the Windows SDK's lm.h (LAN Manager / netapi32): only NetGetJoinInformation and
   NetApiBufferFree, as the project's native helpers use them; implemented in stubs/Win32. */
#ifndef _LM_
#define _LM_
#include <windows.h>

typedef DWORD NET_API_STATUS;
#define NERR_Success 0
#define NERR_SetupNotJoined 2692

typedef enum { NetSetupUnknownStatus, NetSetupUnjoined, NetSetupWorkgroupName, NetSetupDomainName }
    NETSETUP_JOIN_STATUS, *PNETSETUP_JOIN_STATUS;

NET_API_STATUS WINAPI NetGetJoinInformation(LPCWSTR lpServer, LPWSTR *lpNameBuffer, PNETSETUP_JOIN_STATUS BufferType);
NET_API_STATUS WINAPI NetApiBufferFree(LPVOID Buffer);

#endif
