/*
 * SetupNativeUtils: native helpers of the installer custom actions (BaseSetupCustomAction and
 * GMDBSetup, which both build on this one source).
 *
 * The functions that return a name give 0 (ERROR_SUCCESS) or a Win32 error code and write the
 * name with a terminating null.
 */
#include <windows.h>
#include <lm.h>
#include <dsgetdc.h>

#define SETUP_API __declspec(dllexport)

/* A DNS domain name has at most 255 characters. The callers give buffers of 513 characters
   without passing their size, so domain names are written only up to this many. */
#define MAX_DOMAIN_CCH 256

/* Where ASP.NET 2.0 is installed: value Path of this key. */
#define ASPNET_2_KEY L"SOFTWARE\\Microsoft\\ASP.NET\\2.0.50727.0"
#define ASPNET_PATH_VALUE L"Path"

static DWORD CopyName(LPCWSTR pszName, LPWSTR pszOut, int cchOut, INT *pcchOut)
{
    int cch = lstrlenW(pszName);

    if (cch >= cchOut)
        return ERROR_INSUFFICIENT_BUFFER;
    CopyMemory(pszOut, pszName, (cch + 1) * sizeof(WCHAR));
    *pcchOut = cch;
    return ERROR_SUCCESS;
}

/* The flat name of the domain this machine is joined to; *pcchDomain: its length out. */
SETUP_API DWORD WINAPI GetDomainName(LPWSTR lpDomain, INT *pcchDomain)
{
    LPWSTR pszName = NULL;
    NETSETUP_JOIN_STATUS status;
    DWORD dwError = NetGetJoinInformation(NULL, &pszName, &status);

    if (dwError != NERR_Success)
        return dwError;
    if (status == NetSetupDomainName)
        dwError = CopyName(pszName, lpDomain, MAX_DOMAIN_CCH, pcchDomain);
    else
        dwError = NERR_SetupNotJoined;
    NetApiBufferFree(pszName);
    return dwError;
}

/* The DNS name of a domain given by its flat name; *pcchDomain: its length out. */
SETUP_API DWORD WINAPI GetDNSDomainName(LPCWSTR lpFlatDomainName, LPWSTR lpDomain, INT *pcchDomain)
{
    PDOMAIN_CONTROLLER_INFOW pInfo = NULL;
    DWORD dwError;

    dwError = DsGetDcNameW(NULL, lpFlatDomainName, NULL, NULL, DS_RETURN_DNS_NAME, &pInfo);
    if (dwError == ERROR_SUCCESS) {
        dwError = CopyName(pInfo->DomainName, lpDomain, MAX_DOMAIN_CCH, pcchDomain);
        NetApiBufferFree(pInfo);
    }
    return dwError;
}

/* The folder of ASP.NET 2.0 (aspnet_regiis.exe), without a trailing separator. *pcchPath: the
   buffer's size in, the count written with the terminating null out. */
SETUP_API DWORD WINAPI GetASPNetUtilsPath(LPWSTR lpPath, INT *pcchPath)
{
    HKEY hKey;
    DWORD dwType, cbData = *pcchPath * sizeof(WCHAR), cch;
    LSTATUS status = RegOpenKeyExW(HKEY_LOCAL_MACHINE, ASPNET_2_KEY, 0, KEY_QUERY_VALUE, &hKey);

    if (status != ERROR_SUCCESS)
        return status;
    status = RegQueryValueExW(hKey, ASPNET_PATH_VALUE, NULL, &dwType, (LPBYTE)lpPath, &cbData);
    RegCloseKey(hKey);
    if (status != ERROR_SUCCESS)
        return status;
    if (dwType != REG_SZ)
        return ERROR_UNSUPPORTED_TYPE;
    /* A stored string need not end with a null; the path is used without a trailing one. */
    cch = cbData / sizeof(WCHAR);
    if (cch > 0 && lpPath[cch - 1] == 0)
        cch--;
    if (cch > 0 && lpPath[cch - 1] == L'\\')
        cch--;
    if ((int)cch >= *pcchPath)
        return ERROR_INSUFFICIENT_BUFFER;
    lpPath[cch] = 0;
    *pcchPath = cch + 1;
    return ERROR_SUCCESS;
}

/* Whether Windows is 64-bit, for this process or a 32-bit one on 64-bit Windows. */
SETUP_API BOOL WINAPI Is64Bit(void)
{
#if defined(_WIN64)
    return TRUE;
#else
    BOOL fWow64 = FALSE;

    return IsWow64Process(GetCurrentProcess(), &fWow64) && fWow64;
#endif
}
