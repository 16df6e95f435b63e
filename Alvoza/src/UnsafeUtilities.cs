/*
 * Wraps native calls from advapi32, secur32, kernel32 and the AlvozaNativeUtils library behind
 * managed static methods that take and return strings, byte arrays and dates. Each wrapper pins a
 * caller-owned buffer with fixed, passes its size or a length pointer to the native routine, and
 * builds a string from the characters it filled. Failure shows up as a null result or false rather
 * than an exception, except where noted. The methods also build on each other: UserLogon falls
 * back to GetMachineDomainName, and GetFQDNDomainName splits the output of GetDomainNameAsDNS.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace Alvoza
{
	///<summary>
	///This class encapsulates basically all unsafe code used in this solution. Most of the calls are to native win32 or native code wrappers.
	///</summary>
	public class UnsafeUtilities
	{
		/// <summary>
		/// Logon type and provider values passed to LogonUserW in UserLogon.
		/// </summary>
		private const Int32 LOGON32_LOGON_NETWORK = 3;
		private const Int32 LOGON32_PROVIDER_WINNT50 = 3;

		[DllImport("advapi32", EntryPoint = "LookupAccountName", SetLastError = true)]
		private static unsafe extern bool LookupAccountName(
			string lpSystemName,
			string lpAccountName,
			byte* Sid,
			Int32* cbSid,
			string ReferencedDomainName,
			Int32* cchReferencedDomainName,
			Int32* peUse);


		[DllImport("advapi32", EntryPoint = "LookupAccountSidW", SetLastError = true)]
		private static unsafe extern bool LookupAccountSidW(
			string lpSystemName,
			byte* lpSid, //PSID
			char* lpName,
			Int32* cchName,
			char* ReferencedDomainName,
			Int32* cchReferencedDomainName,
			Int32* peUse
			);

		/// <summary>
		/// Converts between binary and string SIDs; the count argument gives the buffer size going
		/// in and is updated by the call. Used by GetTextualSid and GetBinarySid.
		/// </summary>
		[DllImport("AlvozaNativeUtils", EntryPoint = "ConvertToTextualSid", SetLastError=true)]
		private static unsafe extern bool ConvertToTextualSid(
			byte* pSid,
			char* pszStringSid,
			Int32* pcchStringSid);
		
		[DllImport("AlvozaNativeUtils", EntryPoint = "ConvertFromTextualSid", SetLastError = true)]		
		private static unsafe extern bool ConvertFromTextualSid(
			char* pszStringSid,
			byte* pSid,
			Int32* pcbSid);

		[DllImport("secur32", EntryPoint = "TranslateNameW", SetLastError = true)]
		private static unsafe extern bool TranslateNameW(
			char* lpAccountName,
			int AccountNameFormat,
			int DesiredNameFormat,
			char* lpTranslatedName,
			Int32* nSize);

		[DllImport("AlvozaNativeUtils")]
		private static extern
			bool NativeIsUserMachineAdmin(
				IntPtr hToken);

		/// <summary>
		/// The domain-name routines return an Int32 status that the callers treat as success only
		/// when it is zero; the length pointer receives the number of characters written.
		/// </summary>
		[DllImport("AlvozaNativeUtils", EntryPoint = "GetDomainName")]
		private static unsafe extern Int32
			GetDomainName(
				char* lpMachine,
				char* lpDomain,
				Int32* pcchDomain);

		[DllImport("AlvozaNativeUtils", EntryPoint = "GetDNSDomainName")]
		private static unsafe extern Int32
			GetDNSDomainName(
				char* lpFlatDomainName,
				char* lpDomain,
				Int32* pcchDomain);

		[DllImport("AlvozaNativeUtils", EntryPoint = "GetFlatDomainName")]
		private static unsafe extern Int32
			GetFlatDomainName(
				char* lpDnsDomainName,
				char* lpDomain,
				Int32* pcchDomain);
		
		/// <summary>
		/// Unlike the other name routines, this one takes the buffer capacity by value and returns
		/// the written length through a separate pointer.
		/// </summary>
		[DllImport("AlvozaNativeUtils", EntryPoint = "GetDCName")]
		private static unsafe extern Int32
			GetDCName(
				char* lpDomain,
				char* lpDCName,
				Int32 cchDCName,
				Int32* pcchDCName); 

		
		[DllImport("AlvozaNativeUtils", EntryPoint = "GetDCCacheExpiration")]
		private static unsafe extern void
			GetDCCacheExpiration(
				Int32* pExpiration);

		[DllImport("AlvozaNativeUtils", EntryPoint = "GetURLAuthority")]
		private static unsafe extern Int32
			GetURLAuthority(
				char* pszAuthority,
				Int32* cchAuthority);

		[DllImport("AlvozaNativeUtils", EntryPoint = "GetGMPDBLocation")]
		private static unsafe extern Int32
			GetGMPDBLocation(
				char* pszDBLocation, 
				Int32* cchDBLocation);


		[DllImport("advapi32", EntryPoint="LogonUserW", SetLastError = true )]
		private static unsafe extern bool LogonUserW(
			char* pszUsername,
		    char* pszDomain,  
		    char* pszPassword, 
		    Int32 dwLogonType,
		    Int32 dwProvider,
		    IntPtr* phToken);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public extern static bool CloseHandle(IntPtr handle);


		public static bool IsUserMachineAdmin(WindowsIdentity user)
		{
			// Hands the identity's token handle to the native check; the token stays owned by the
			// WindowsIdentity.
			return NativeIsUserMachineAdmin(user.Token);
		}

		public static unsafe string GetMachineDomainName()
		{
			string strDomainName = null;
			Int32 length = 0;
			char[] szDomain = new char[513];
			fixed (char* pszDomain = szDomain)
			{
				// A null machine pointer is passed and length starts at 0; on a zero status the
				// returned length decides how many of the 513 characters become the result.
				Int32 hr = GetDomainName(null, pszDomain, &length);
				if (hr == 0)
				{
					strDomainName = new string(szDomain, 0, length);
				}
			}
			return strDomainName;
		}

		public static unsafe string GetDomainNameAsDNS(string flatDomainName)
		{
			string strDomainNameFQDN = null;
			Int32 length = 0;
			char[] szDomainNameFQDN = new char[513];
			// ToCharArray adds no terminator, so one is appended by hand before pinning.
			char[] szNameToCheck = (flatDomainName + "\0").ToCharArray();
			// The input array ends with a terminating null, which is where the native side stops
			// reading.
			fixed (char* pszDomainNameFQDN = szDomainNameFQDN, pszDomainName = szNameToCheck)
			{
				Int32 hr = GetDNSDomainName(pszDomainName, pszDomainNameFQDN, &length);
				if (hr == 0)
				{
					strDomainNameFQDN = new string(szDomainNameFQDN, 0, length);
				}
			}
			return strDomainNameFQDN;
		}

		/// <summary>
		/// Flat-name counterpart of GetDomainNameAsDNS, built the same way with the conversion run
		/// in the other direction.
		/// </summary>
		public static unsafe string GetDomainNameAsFlat(string dnsDomainName)
		{
			string strDomainNameFlat = null;
			Int32 length = 0;
			char[] szDomainNameFlat = new char[513];
			char[] szNameToCheck = (dnsDomainName + "\0").ToCharArray();
			fixed (char* pszDomainNameFlat = szDomainNameFlat, pszDomainName = szNameToCheck)
			{
				Int32 hr = GetFlatDomainName(pszDomainName, pszDomainNameFlat, &length);
				if (hr == 0)
				{
					strDomainNameFlat = new string(szDomainNameFlat, 0, length);
				}
			}
			return strDomainNameFlat;
		}

		//convert a flat domain name to its distinguished name form (DC=...,DC=...)
		public static string GetFQDNDomainName(string flatDomainName)
		{
			string fqdnDomainName = UnsafeUtilities.GetDomainNameAsDNS(flatDomainName);
			char[] charsToSplit = { '.' };
			string[] splitNames = null;

			string strNameToTranslate = null;
			// Each dot-separated label becomes a DC= component, and commas are inserted only once
			// the string is non-null. For example, "corp.example.com" yields
			// "DC=corp,DC=example,DC=com".
			splitNames = fqdnDomainName.Split(charsToSplit);
			for (int i = 0; i < splitNames.Length; i++)
			{
				if (strNameToTranslate != null)
					strNameToTranslate += ",";
				strNameToTranslate += "DC=" + splitNames[i];
			}
			return strNameToTranslate;

		}

		//call GetDCName() to get the DC for a particular AD Domain
		public static unsafe string GetDC(string domain)
		{
			string strDC = null;

			Int32 length = 0;
			Int32 cchDCName = 513;
			char[] szDCName = new char[513];
			fixed (char* pszDCName = szDCName)
			{
				// Pinning a string gives a pointer to its characters, followed by the terminating
				// null that .NET keeps after them.
				fixed (char* pszDomain = domain)
				{
					Int32 hr = GetDCName(pszDomain, pszDCName, cchDCName, &length);
					if (hr == 0)
					{
						strDC = new string(szDCName, 0, length);
						//remove the two leading characters from the name
						strDC = strDC.Remove(0, 2);
					}
				}
			}
			return strDC;
		}
		public static unsafe DateTime GetCacheExpirationTime()
		{
			Int32 lExp = 0;
			DateTime dateNow = DateTime.UtcNow;
			// The native value is a count of seconds added to the UTC time taken before the call.
			// A value of 300 gives an expiry five minutes after that moment.
			GetDCCacheExpiration(&lExp);
			
			DateTime dateExp = dateNow.AddSeconds(lExp);
			return dateExp;
		}

		public static string GetAuthorityForUrl()
		{
			string strURL = null;
			strURL = System.Environment.MachineName;

			return strURL;
		}

		public static unsafe string GetLocationOfDB()
		{
			string dbLocation = null;
			Int32 ret = 0;
			// Starts as the buffer capacity and, after the call, holds the length used to build
			// the string.
			Int32 length = 257;

			char[] gmpDBLocation = new char[length];

			fixed (char* pszDBLocation = gmpDBLocation)
			{
				ret = GetGMPDBLocation(pszDBLocation, &length);
			}
			if (ret == 0)
				dbLocation = new string(gmpDBLocation, 0, length);

			return dbLocation;
		}

		public static unsafe bool UserLogon(string accountName, string password)
		{
			bool retval = false;
			IntPtr hToken;
			string username = null;
			string domain = null;
			try {

				if (accountName.Contains("@") || accountName.Contains(@"\"))
					Utilities.ParseAccountName(accountName, out username, out domain);
				else
				{
					username=accountName;
					domain = UnsafeUtilities.GetMachineDomainName();
				}
				if ((username == null) || (domain == null) || (password == null))
					return false;
				//here we are trying to verify that these credentials represent a valid username and password in the domain
				fixed (char* pszUser = username, pszDom = domain, pszPass = password)
				{ 
					// A network logon only checks the credentials. On success the token is not
					// needed, so the handle is closed straight away.
					retval = LogonUserW(pszUser, pszDom, pszPass, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_WINNT50, &hToken);
					if (retval == true)
					{
						UnsafeUtilities.CloseHandle(hToken);
					}
					
				}
			}
			catch(Exception)
			{
				// Any exception, for example a null accountName hitting Contains, is reported as a
				// failed logon.
				return false;
			}
			return retval;
		}

		public static unsafe bool GetSid(string accountName, byte[] sid, int sidLength)
		{
			// cbSid passes the caller's claimed buffer size, so sid must be at least sidLength
			// bytes long. The result is only the API's success flag.
			Int32 cbSid = sidLength;
			Int32 cchDomain = 256;
			Int32 use = 0;
			// The referenced domain is not needed; the string only gives the call its buffer.
			string domainBuffer = new string(' ', cchDomain);
			fixed (byte* pSid = sid)
			{
				return LookupAccountName(null, accountName, pSid, &cbSid, domainBuffer, &cchDomain, &use);
			}
		}

		public static unsafe string GetName(byte[] sid)
		{
			Int32 cchName = 257;
			Int32 cchDomain = 257;
			Int32 use = 0;
			char[] szName = new char[cchName];
			char[] szDomain = new char[cchDomain];
			fixed (byte* pSid = sid)
			fixed (char* pszName = szName, pszDomain = szDomain)
			{
				// Both counts start at the 257-character buffer sizes and are updated by the call.
				// On failure no partial name is returned.
				if (!LookupAccountSidW(null, pSid, pszName, &cchName, pszDomain, &cchDomain, &use))
				{
					return null;
				}
				// Builds DOMAIN\name, reading each buffer up to its terminating null.
				return new string(pszDomain) + "\\" + new string(pszName);
			}
		}

		public static unsafe string GetTextualSid(byte[] sid)
		{
			Int32 cchStringSid = 257;
			char[] szStringSid = new char[cchStringSid];
			fixed (byte* pSid = sid)
			fixed (char* pszStringSid = szStringSid)
			{
				// If the conversion fails, the caller gets null and no partial text.
				if (!ConvertToTextualSid(pSid, pszStringSid, &cchStringSid))
				{
					return null;
				}
				return new string(pszStringSid);
			}
		}

		public static unsafe byte[] GetBinarySid(string textualSid)
		{
			// The fixed 128-byte buffer is larger than any SID; its size passes in through cbSid.
			Int32 cbSid = 128;
			byte[] sid = new byte[cbSid];
			fixed (char* pszStringSid = textualSid)
			fixed (byte* pSid = sid)
			{
				if (!ConvertFromTextualSid(pszStringSid, pSid, &cbSid))
				{
					return null;
				}
			}
			// A SID is 8 bytes followed by four for each of its sub-authorities.
			byte[] binarySid = new byte[8 + 4 * sid[1]];
			// Only the bytes the SID actually occupies are kept. With sid[1] = 5, for example, 28
			// bytes are copied and the rest of the buffer is dropped.
			Array.Copy(sid, binarySid, binarySid.Length);
			return binarySid;
		}

		public static unsafe string GetNewName(string name, NameType from, NameType to)
		{
			Int32 nSize = 1025;
			char[] szNewName = new char[nSize];
			fixed (char* pszName = name, pszNewName = szNewName)
			{
				// The NameType values are cast straight to the format codes TranslateNameW
				// expects. nSize passes in the 1025-character capacity.
				if (!TranslateNameW(pszName, (int)from, (int)to, pszNewName, &nSize))
				{
					return null;
				}
				return new string(pszNewName);
			}
		}
	}
}
