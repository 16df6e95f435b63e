/*
 * AlvozaNativeUtils: native helpers of the Alvoza library, called by UnsafeUtilities.
 *
 * The functions that return a name give 0 (ERROR_SUCCESS) or a Win32 error code; they write the
 * name with a terminating null and report its length without the terminator.
 */
#include <windows.h>
#include <lm.h>
#include <dsgetdc.h>
#include <sddl.h>

#define ALVOZA_API __declspec(dllexport)

/* A DNS domain name has at most 255 characters. The callers give buffers of 513 characters
   without passing their size, so domain names are written only up to this many. */
#define MAX_DOMAIN_CCH 256

/* Seconds for which a group's cached DC is used. DsGetDcName gives a DC of this server's own
   site; within a site a DC passes a change to its partners at most 5 minutes after it was made
   (the Windows 2000 default; 15 seconds since Windows Server 2003), and the replication ring
   puts at most three hops between two DCs, so after 15 minutes every DC of the site has it. */
#define DC_CACHE_EXPIRATION_SECONDS 900

static DWORD CopyName(LPCWSTR pszName, LPWSTR pszOut, int cchOut, INT *pcchOut)
{
    int cch = lstrlenW(pszName);

    if (cch >= cchOut)
        return ERROR_INSUFFICIENT_BUFFER;
    CopyMemory(pszOut, pszName, (cch + 1) * sizeof(WCHAR));
    *pcchOut = cch;
    return ERROR_SUCCESS;
}

/* The domain's name in the form the flag asks for (DS_RETURN_DNS_NAME or DS_RETURN_FLAT_NAME). */
static DWORD GetDomainNameAs(LPCWSTR pszDomain, ULONG ulFlag, LPWSTR pszOut, INT *pcchOut)
{
    PDOMAIN_CONTROLLER_INFOW pInfo = NULL;
    DWORD dwError;

    dwError = DsGetDcNameW(NULL, pszDomain, NULL, NULL, ulFlag, &pInfo);
    if (dwError == ERROR_SUCCESS) {
        dwError = CopyName(pInfo->DomainName, pszOut, MAX_DOMAIN_CCH, pcchOut);
        NetApiBufferFree(pInfo);
    }
    return dwError;
}

static DWORD ReadRegistryString(LPCWSTR pszKey, LPCWSTR pszValue, LPWSTR pszOut, int cchOut, INT *pcchOut)
{
    HKEY hKey;
    DWORD dwType, cbData = cchOut * sizeof(WCHAR), cch;
    LSTATUS status = RegOpenKeyExW(HKEY_LOCAL_MACHINE, pszKey, 0, KEY_QUERY_VALUE, &hKey);

    if (status != ERROR_SUCCESS)
        return status;
    status = RegQueryValueExW(hKey, pszValue, NULL, &dwType, (LPBYTE)pszOut, &cbData);
    RegCloseKey(hKey);
    if (status != ERROR_SUCCESS)
        return status;
    if (dwType != REG_SZ)
        return ERROR_UNSUPPORTED_TYPE;
    /* A stored string need not end with a null. */
    cch = cbData / sizeof(WCHAR);
    if (cch > 0 && pszOut[cch - 1] == 0)
        cch--;
    if ((int)cch >= cchOut)
        return ERROR_INSUFFICIENT_BUFFER;
    pszOut[cch] = 0;
    *pcchOut = cch;
    return ERROR_SUCCESS;
}

/* SID to S-1-... text. *pcchStringSid: the buffer's size in, the text's length out; if the
   buffer is too small, the size needed with the null, and ERROR_INSUFFICIENT_BUFFER. */
ALVOZA_API BOOL WINAPI ConvertToTextualSid(PSID pSid, LPWSTR pszStringSid, INT *pcchStringSid)
{
    LPWSTR pszSid = NULL;
    int cch;

    if (!IsValidSid(pSid)) {
        SetLastError(ERROR_INVALID_SID);
        return FALSE;
    }
    if (!ConvertSidToStringSidW(pSid, &pszSid))
        return FALSE;
    cch = lstrlenW(pszSid);
    if (*pcchStringSid <= cch) {
        *pcchStringSid = cch + 1;
        LocalFree(pszSid);
        SetLastError(ERROR_INSUFFICIENT_BUFFER);
        return FALSE;
    }
    CopyMemory(pszStringSid, pszSid, (cch + 1) * sizeof(WCHAR));
    *pcchStringSid = cch;
    LocalFree(pszSid);
    return TRUE;
}

/* S-1-... text (null-terminated) to SID. *pcbSid: the buffer's size in bytes in, the SID's
   length out; if the buffer is too small, the length needed, and ERROR_INSUFFICIENT_BUFFER. */
ALVOZA_API BOOL WINAPI ConvertFromTextualSid(LPCWSTR pszStringSid, PSID pSid, INT *pcbSid)
{
    PSID pNewSid = NULL;
    DWORD cbSid;

    if (!ConvertStringSidToSidW(pszStringSid, &pNewSid))
        return FALSE;
    cbSid = GetLengthSid(pNewSid);
    if ((DWORD)*pcbSid < cbSid) {
        *pcbSid = cbSid;
        LocalFree(pNewSid);
        SetLastError(ERROR_INSUFFICIENT_BUFFER);
        return FALSE;
    }
    CopySid(cbSid, pSid, pNewSid);
    *pcbSid = cbSid;
    LocalFree(pNewSid);
    return TRUE;
}

/* Whether the token's user is in this machine's Administrators group. */
ALVOZA_API BOOL WINAPI NativeIsUserMachineAdmin(HANDLE hToken)
{
    SID_IDENTIFIER_AUTHORITY ntAuthority = SECURITY_NT_AUTHORITY;
    PSID pAdministrators = NULL;
    HANDLE hImpersonation = NULL;
    BOOL fMember = FALSE;

    /* CheckTokenMembership needs an impersonation token; the caller may hold a primary one. */
    if (!DuplicateToken(hToken, SecurityIdentification, &hImpersonation))
        return FALSE;
    if (AllocateAndInitializeSid(&ntAuthority, 2, SECURITY_BUILTIN_DOMAIN_RID, DOMAIN_ALIAS_RID_ADMINS,
            0, 0, 0, 0, 0, 0, &pAdministrators)) {
        if (!CheckTokenMembership(hImpersonation, pAdministrators, &fMember))
            fMember = FALSE;
        FreeSid(pAdministrators);
    }
    CloseHandle(hImpersonation);
    return fMember;
}

/* The flat name of the domain the machine (NULL: this one) is joined to. */
ALVOZA_API DWORD WINAPI GetDomainName(LPCWSTR lpMachine, LPWSTR lpDomain, INT *pcchDomain)
{
    LPWSTR pszName = NULL;
    NETSETUP_JOIN_STATUS status;
    DWORD dwError = NetGetJoinInformation(lpMachine, &pszName, &status);

    if (dwError != NERR_Success)
        return dwError;
    if (status == NetSetupDomainName)
        dwError = CopyName(pszName, lpDomain, MAX_DOMAIN_CCH, pcchDomain);
    else
        dwError = NERR_SetupNotJoined;
    NetApiBufferFree(pszName);
    return dwError;
}

ALVOZA_API DWORD WINAPI GetDNSDomainName(LPCWSTR lpFlatDomainName, LPWSTR lpDomain, INT *pcchDomain)
{
    return GetDomainNameAs(lpFlatDomainName, DS_RETURN_DNS_NAME, lpDomain, pcchDomain);
}

ALVOZA_API DWORD WINAPI GetFlatDomainName(LPCWSTR lpDnsDomainName, LPWSTR lpDomain, INT *pcchDomain)
{
    return GetDomainNameAs(lpDnsDomainName, DS_RETURN_FLAT_NAME, lpDomain, pcchDomain);
}

/* A DC of the domain (null-terminated name), as \\ and its DNS host name. */
ALVOZA_API DWORD WINAPI GetDCName(LPCWSTR lpDomain, LPWSTR lpDCName, INT cchDCName, INT *pcchDCName)
{
    PDOMAIN_CONTROLLER_INFOW pInfo = NULL;
    DWORD dwError = DsGetDcNameW(NULL, lpDomain, NULL, NULL, DS_RETURN_DNS_NAME, &pInfo);

    if (dwError == ERROR_SUCCESS) {
        dwError = CopyName(pInfo->DomainControllerName, lpDCName, cchDCName, pcchDCName);
        NetApiBufferFree(pInfo);
    }
    return dwError;
}

ALVOZA_API void WINAPI GetDCCacheExpiration(INT *pExpiration)
{
    *pExpiration = DC_CACHE_EXPIRATION_SECONDS;
}

/* Where the GMP database is: HKLM\Software\Alvoza\GMP, value GMDBPATH. *pcchDBLocation: the
   buffer's size in, the length out. */
ALVOZA_API DWORD WINAPI GetGMPDBLocation(LPWSTR pszDBLocation, INT *pcchDBLocation)
{
    return ReadRegistryString(L"Software\\Alvoza\\GMP", L"GMDBPATH", pszDBLocation, *pcchDBLocation,
        pcchDBLocation);
}
