/* Stand-in for the Windows SDK's sddl.h: the SID string conversions, as the project's native
   helpers use them; implemented in stubs/Win32. Results are freed with LocalFree. */
#ifndef _SDDL_
#define _SDDL_
#include <windows.h>

BOOL WINAPI ConvertSidToStringSidW(PSID Sid, LPWSTR *StringSid);
BOOL WINAPI ConvertStringSidToSidW(LPCWSTR StringSid, PSID *Sid);

#endif
