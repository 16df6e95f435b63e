using System;
using System.Runtime.InteropServices;

namespace GMDBSetup
{
  /// <summary>
  /// Our extern declarations live here
  /// </summary>
  public class SetupUnsafeUtilities
  {
    /// <summary>
    /// LogonUserA
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern int LogonUserA(String lpszUserName,
        String lpszDomain,
        String lpszPassword,
        int dwLogonType,
        int dwLogonProvider,
        ref IntPtr phToken);
    public const int LOGON32_LOGON_INTERACTIVE = 2;
    public const int LOGON32_LOGON_NETWORK = 3;
    public const int LOGON32_PROVIDER_DEFAULT = 0;
    /// <summary>
    /// GetDomainName
    /// </summary>
    [DllImport("SetupNativeUtils")]
    unsafe private static extern int GetDomainName(char* lpDomain, int* pcchDomain);
    /// <summary>
    /// GetDNSDomainName
    /// </summary>
    [DllImport("SetupNativeUtils")]
    unsafe private static extern int GetDNSDomainName(char* lpFlatDomainName, char* lpDomain, int* pcchDomain);
    /// <summary>
    /// GetASPNetUtilsPath - Get the path to aspnet_regiis.exe
    /// </summary>
    [DllImport("SetupNativeUtils")]
    unsafe private static extern int GetASPNetUtilsPath(char* lpPath, int* pcchPath);
    /// <summary>
    /// Is64Bit
    /// </summary>
    [DllImport("SetupNativeUtils")] 
    public static extern bool Is64Bit();
    /// <summary>
    /// GetMachineDomainName
    /// </summary>
    /// <returns></returns>
    unsafe public static String GetMachineDomainName()
    {
      string domainName = null;

      int dwLength = 0;

      // The buffer holds 513 chars, which assumes the native call never writes more than that.
      char[] charName = new char[513];

      fixed (char* pName = charName)
      {
        int dwError = GetDomainName(pName, &dwLength);

        if (dwError == 0)
        {
          // dwLength is taken to be the character count written, excluding any terminator.
          domainName = new string(charName, 0, dwLength);
        }
      }

      return domainName;
    }
    /// <summary>
    /// GetFQDNDomainName
    /// </summary>
    /// <returns></returns>
    unsafe public static String GetFQDNDomainName(string flatDomainName)
    {
      string fqdnDomainName = null;

      int dwLength = 0;

      char[] fdomchars = new char[513];

      char[] charName = (flatDomainName + "\0").ToCharArray();

      fixed (char* fDom = charName, pfName = fdomchars)
      {
        int dwError = GetDNSDomainName(fDom, pfName, &dwLength);

        if (dwError == 0)
        {
          fqdnDomainName = new string(fdomchars, 0, dwLength);
        }
      }

      // Convert the FQDN domain name to directory services type..

      string dirFqdn = null;
      // A flat DNS name becomes an LDAP-style DN, e.g. "corp.example.com" turns into
      // "DC=corp,DC=example,DC=com". If the native call failed, the result is null.
      if (fqdnDomainName == null)
        return null;
      string[] dnSections = fqdnDomainName.Split((".").ToCharArray());
      for (int i = 0; i < dnSections.Length; i++)
      {
        if (dirFqdn != null)
          dirFqdn += ",";

        dirFqdn += "DC=" + dnSections[i];
      }

      return dirFqdn;
    }
    /// <summary>
    /// GetASPNetUtilitiesPath - Get the path to aspnet_regiis.exe
    /// </summary>
    /// <returns></returns>
    unsafe public static String GetASPNetUtilitiesPath()
    { 
      string aspNetUtilsPath = null;

      // Unlike the domain calls, the capacity is passed in; on return cchPath evidently includes
      // the terminator, hence the -1 below.
      int cchPath = 513;

      char[] charPath = new char[513];

      fixed (char* pPath = charPath)
      {
        int dwError = GetASPNetUtilsPath(pPath, &cchPath);

        if (dwError == 0)
        {
          // If the returned count is 0, the length -1 makes the string constructor throw.
          aspNetUtilsPath = new string(charPath, 0, cchPath - 1);
        }
      }

      return aspNetUtilsPath;
    }
  }
}
