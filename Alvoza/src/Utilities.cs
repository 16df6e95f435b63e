using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Win32;

namespace Alvoza
{
    /// <summary>
    /// The class has no fields, so each member is a static call whose directory entries and
    /// connections live only for that call.
    /// </summary>
    public class Utilities
    {
        static public void ParseAccountName(string accountName, out string userName, out string domain)
        {
            if (accountName.Contains("@"))   // userprincipalname or DN
            {
                char[] arrayAT = "@".ToCharArray();
                string[] accountNameParts = null;
                string domainP = null;
                // The count of 2 keeps any later '@' in the domain part, so "a@b@c" gives name "a"
                // and domain text "b@c".
                accountNameParts = accountName.Split(arrayAT, 2);
                userName = accountNameParts[0];
                domainP = accountNameParts[1];

                // Get FQDN to flatname
                domain = UnsafeUtilities.GetDomainNameAsFlat(domainP);
            }
            else   // sam name or NetbiosName\sam name
            {
                char[] arrayBACK = "\\".ToCharArray();
                string[] accountNameParts = null;
                // The same count of 2 applies here: "CORP\svc\x" gives domain "CORP" and name
                // "svc\x". Input without a backslash gives a one-element array, so reading the
                // second element throws IndexOutOfRangeException.
                accountNameParts = accountName.Split(arrayBACK, 2);
                domain = accountNameParts[0];
                userName = accountNameParts[1];
            }
        }

        /// <summary>
        /// Group keys in the database have the form "DOMAIN\textual-sid" (built by
        /// GetGroupTextualSidFromAccountName), so the backslash branch of ParseAccountName splits
        /// them. The text after the backslash lands in groupSid and the text before it lands in
        /// groupDomain.
        /// </summary>
        static public void ParseDBGroupSid(string dbGroupSid, out string groupSid, out string groupDomain)
        {
            Utilities.ParseAccountName(dbGroupSid, out groupSid, out groupDomain);
        }

        /// <summary>
        /// Page-level wrapper. Both outputs start as null so they hold a value even if parsing
        /// throws. Any exception from the parse redirects to the error page with message number 39
        /// instead of reaching the caller.
        /// </summary>
        static public void ParseAccountName(HttpResponse response, string accountName, out string userName, out string domain)
        {
            userName = null;
            domain = null;
            try
            {
                Utilities.ParseAccountName(accountName, out userName, out domain);
            }
            catch (Exception)
            {
                const int errInvalidURL = 39;
                string urlToReturnTo = "~/GroupManager/ErrorPage.aspx?Mess=" + errInvalidURL.ToString();
                response.Redirect(urlToReturnTo);
                return;
            }

        }

        /// <summary>
        /// Identity names containing '@' or '\' are parsed as account strings. A bare name takes
        /// whatever GetMachineDomainName returns as its domain, and the name itself is used
        /// unchanged.
        /// </summary>
        static public void GetImpersonatedUserNameAndDomain(IPrincipal user, out string userName, out string domain)
        {
            if (user.Identity.Name.Contains("@") || user.Identity.Name.Contains("\\"))  // user principal name or DN
            {
                Utilities.ParseAccountName(user.Identity.Name, out userName, out domain);
            }
            else   // must be a SAM name
            {
                // Get the domain of the machine if we do not have user\domain format, or userprincipalname format or DN
                domain = UnsafeUtilities.GetMachineDomainName();
                userName = user.Identity.Name;
            }
        }

        static public void GetUserNameAndDomain(HttpRequest request,
                                                WindowsPrincipal user,
                                                out string userName,
                                                out string domain,
                                                out bool fUsedQueryString)
        {
            String userNameParameter = null;

            if (request.QueryString["UserName"] != null)
            {
                userNameParameter = request.QueryString["UserName"];
                Utilities.ParseAccountName(userNameParameter, out userName, out domain);
                fUsedQueryString = true;
            }
            else
            {
                Utilities.GetImpersonatedUserNameAndDomain(user, out userName, out domain);
                fUsedQueryString = false;
            }

        }

        /// <summary>
        /// Asks UnsafeUtilities.GetNewName to turn a distinguished name into the SAM-compatible
        /// "DOMAIN\name" form that the helpers below split with ParseAccountName.
        /// </summary>
        static public string GetAccountNameFromDN(string dn)
        {
            string retval = UnsafeUtilities.GetNewName(dn,
                                                   NameType.FullyQualifiedDN,
                                                   NameType.SamCompatible);
            return retval;
        }

        static public string GetSamNameFromDN(string dn)
        {
            string samAccountName = Utilities.GetAccountNameFromDN(dn);
            string samName = null;
            string domainName = null;
            Utilities.ParseAccountName(samAccountName, out samName, out domainName);
            return samName;
        }

        /// <summary>
        /// Lets GetNewName work out the input format itself (UnknownName). A null translation
        /// returns null here instead of reaching ParseAccountName.
        /// </summary>
        static public string GetSamNameFromAnyName(string name)
        {
            string samAccountName = UnsafeUtilities.GetNewName(name, NameType.UnknownName, NameType.SamCompatible);
            if (samAccountName == null)
            {
                return null;
            }
            string samName = null;
            string domainName = null;
            Utilities.ParseAccountName(samAccountName, out samName, out domainName);
            return samName;
        }

        static public string GetDomainFromDN(string dn)
        {
            string samAccountName = UnsafeUtilities.GetNewName(dn,
                                                               NameType.FullyQualifiedDN,
                                                               NameType.SamCompatible);
            string samName = null;
            string domainName = null;
            Utilities.ParseAccountName(samAccountName, out samName, out domainName);
            return domainName;
        }

        /// <summary>
        /// The input must contain "DC="; everything from the first "DC=" onward is treated as the
        /// domain DN. For example, "CN=x,OU=y,DC=corp,DC=example,DC=com" binds to the entry
        /// "DC=corp,DC=example,DC=com" and returns its "name" attribute. Without "DC=", IndexOf
        /// gives -1 and Substring throws ArgumentOutOfRangeException before the try block.
        /// </summary>
        static public string GetFlatDomainNameFromFQDN(string fqdn)
        {
            string retVal = "";
            int cnLocation = fqdn.IndexOf("DC=");
            string cnString = fqdn.Substring(cnLocation, fqdn.Length - cnLocation);
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://" + cnString);
                // Reading Properties forces the bind, so an unreachable domain fails inside this
                // try block and not at the constructor.
                retVal = (string)root.Properties["name"][0];
            }
            catch (Exception e)
            {
                // Directory errors are logged and the method returns the empty string it started
                // with.
                ErrorLog.AddErrorLog("GetFlatDomainNameFromFQDN Exception", e.ToString());
            }

            return retVal;
        }


        /// <summary>
        /// Asks GetNewName for the DisplayName form of a distinguished name.
        /// </summary>
        static public string GetDisplayNameFromDN(string dn)
        {
            return UnsafeUtilities.GetNewName(dn, NameType.FullyQualifiedDN, NameType.DisplayName);
        }

        /// <summary>
        /// Finds a group or person, or any objectClass given in objectType, by its "name" attribute
        /// rather than its sAMAccountName, anywhere under the domain root. It returns the first
        /// hit's distinguishedName, or null.
        /// </summary>
        static public string GetObjectDN(string objectName, string objectDomain, string objectType)
        {
            DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(objectDomain);
            string filter = null;
            if (objectType == null)
            {
                // Example: objectName "Sales" with no type gives
                // "(&(|(objectClass=group)(objectClass=person))(name=Sales))"; a name such as "A*"
                // becomes "A\2a", so the star is matched literally.
                filter = "(&(|(objectClass=group)(objectClass=person))(name=" + EscapeLdapFilterValue(objectName) + "))";
            }
            else
            {
                filter = "(&(objectClass=" + EscapeLdapFilterValue(objectType) + ")(name=" + EscapeLdapFilterValue(objectName) + "))";
            }
            DirectorySearcher ds = new DirectorySearcher(root, filter);
            SearchResult result = null;
            try
            {
                // The serverless root entry binds lazily, so a down or unreachable domain surfaces
                // here at FindOne rather than when the root was built.
                result = ds.FindOne();
            }
            // This next catch clause is just to recover from 
            // an exception which will be thrown during domain 
            // upgrades; since the domain entry is down.
            catch (COMException e)
            {
                // A COMException with any other error code becomes a null result. Only this one
                // code is rethrown to the caller.
                if (-2147950650L != e.ErrorCode)
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
            if (result != null)
            {
                // GetDirectoryEntry binds to the found object, and the first value of its
                // distinguishedName is returned.
                return (string)result.GetDirectoryEntry().Properties["distinguishedName"][0];
            }
            else 
            {
                return null;
            }
        }


        /// <summary>
        /// Same search as GetObjectDN, but matched on sAMAccountName and without a catch, so bind
        /// and search errors from FindOne reach the caller.
        /// </summary>
        static public string GetObjectDNFromSAMName(string objectName, string objectDomain, string objectType)
        {

            DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(objectDomain);
            string filter = null;
            if (objectType == null)
            {
                filter = "(&(|(objectClass=group)(objectClass=person))(sAMAccountName=" + EscapeLdapFilterValue(objectName) + "))";
            }
            else
            {
                filter = "(&(objectClass=" + EscapeLdapFilterValue(objectType) + ")(sAMAccountName=" + EscapeLdapFilterValue(objectName) + "))";
            }
            DirectorySearcher ds = new DirectorySearcher(root, filter);
            SearchResult result = ds.FindOne();
            if (result != null)
            {
                return (string)result.GetDirectoryEntry().Properties["distinguishedName"][0];
            }
            else
            {
                return null;
            }
        }
       
        /// <summary>
        /// Splits a "DOMAIN\name" or "name@domain" string and passes both parts to the
        /// three-argument overload.
        /// </summary>
        static public string GetObjectDNFromSAMName(string objectAccountName, string objectType)
        {
            string objectName = null;
            string objectDomain = null;
            Utilities.ParseAccountName(objectAccountName, out objectName, out objectDomain);
            string objectDN = Utilities.GetObjectDNFromSAMName(objectName, objectDomain, objectType);
            return objectDN;

        }
        
        /// <summary>
        /// Classifies an account for the co-owner table. No sAMAccountName match gives Unknown. An
        /// object whose objectClass includes "group" gives Group, unless its groupType equals one
        /// of the three DL values, in which case it stays Unknown. Every other match gives User.
        /// </summary>
        static public CoOwnerType GetObjectType(string accountName)
        {
            CoOwnerType retVal = CoOwnerType.Unknown;
            string objectName = null;
            string objectDomain = null;
            Utilities.ParseAccountName(accountName, out objectName, out objectDomain);
            
            DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(objectDomain);
            string filter = "(sAMAccountName=" + EscapeLdapFilterValue(objectName) + ")";
            DirectorySearcher ds = new DirectorySearcher(root, filter);
            SearchResult result = ds.FindOne();
            if (result != null)
            {
                if (result.GetDirectoryEntry().Properties["objectClass"].Contains("group"))
                {
                    // The first groupType value is cast to GroupType and compared with the enum
                    // members as raw values.
                    GroupType type = (GroupType) result.GetDirectoryEntry().Properties["groupType"][0];
                    if (GroupType.DLDomainLocal != type &&
                        GroupType.DLGlobal != type &&
                        GroupType.DLUniversal != type)
                    {
                        retVal = CoOwnerType.Group;
                    }
                }
                else
                {
                    retVal = CoOwnerType.User;
                }
            }
            return retVal;
        }
        
        /// <summary>
        /// String form of the same classification, with display labels. It returns "Unknown Type"
        /// when nothing matches, "Distribution List" for the three DL group types, "Security Group"
        /// for other groups, and "User" for any non-group object.
        /// </summary>
        static public string GetObjectType(string objectName, string objectDomain)
        {
            string retVal = null;
            DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(objectDomain);
            string filter = "(sAMAccountName=" + EscapeLdapFilterValue(objectName) + ")";
            DirectorySearcher ds = new DirectorySearcher(root, filter);
            SearchResult result = ds.FindOne();
            if (result == null) 
            {
                retVal = "Unknown Type";
            }
            else if (result.GetDirectoryEntry().Properties["objectClass"].Contains("group"))
            {
                GroupType type = (GroupType) result.GetDirectoryEntry().Properties["groupType"][0];
                if (GroupType.DLDomainLocal == type ||
                    GroupType.DLGlobal == type ||
                    GroupType.DLUniversal == type)
                {
                    retVal = "Distribution List";
                }
                else
                {
                    retVal = "Security Group";
                }
            }                        
            else
            {
                retVal = "User";
            }
            return retVal;
        }
        
        /// <summary>
        /// Returns the CN of an account's DN with escape backslashes removed. It returns null when
        /// translation fails, when the DN does not start with "CN=", or when fewer than two
        /// characters follow "CN=".
        /// </summary>
        static public string GetCommonNameFromAccountName(string accountName)
        {
            string commonName = null;            
            string distinguishedName = null;
            distinguishedName = UnsafeUtilities.GetNewName(accountName,
                                                           NameType.SamCompatible,
                                                           NameType.FullyQualifiedDN);
            if (distinguishedName != null)
            {
                if (distinguishedName.StartsWith("CN=") && distinguishedName.Length > 1)
                {

                    // Drops the "CN=" prefix. The remaining text still holds the parent path after
                    // the first unescaped comma.
                    string temp = distinguishedName.Remove(0, 3);
                    char[] ary = temp.ToCharArray();
                    // cnArray is as long as the input and j counts the characters copied, so the
                    // result can only be as long as the input or shorter.
                    char[] cnArray = new char[ary.Length];

                    // "temp" is the name, but might have embeded commas or be escaped with 
                    //  backwhack.  The name ends with the end of string, or with an unescaped
                    //  comma.
                    if (ary.Length > 1)
                    {
                        int j = 0;
                        // Trace for "Lab\, North,OU=Groups": the backslash is skipped because a
                        // comma follows it, the escaped comma is kept because the previous
                        // character in ary is a backslash, and the next comma ends the loop,
                        // giving "Lab, North". For "a\\b", the first backslash is kept because
                        // another backslash follows it, and the second is skipped, giving "a\b".
                        for (int i = 0; i < ary.Length; i++)
                        {
                            // We ignore backwhacks at the end of the CN, and ones 
                            // that are themselves being escaped.
                            if ((i != ary.Length - 1) && ary[i] == '\\' && ary[i + 1] != '\\')
                            {
                                // this is a backwhack that is escaping either a comma
                                // or part of the CN that looks like a comma - either
                                // way, we are not to include the backwhack in the CN
                                continue;
                            }
                            // if it is a comma and the previous char was not escaped
                            // we need to end
                            else if ((i > 0 && ary[i] == ',' && ary[i - 1] != '\\'))
                            {
                                //It is end of name
                                break;
                            }
                            cnArray[j] = ary[i];
                            j++;
                        }
                    // Only the first j characters form the name.
                    commonName = new String(cnArray, 0, j);
                    }
                }
            }
            return commonName;
        }
              
        /// <summary>
        /// Adds a value, normally a member DN, to the group's member attribute. It first tries a
        /// path pinned to the group's domain controller; on any exception it logs and retries with
        /// a serverless path, and a second failure is only logged. If CommitChanges throws a
        /// DirectoryServicesCOMException with code 0x80071392, the method carries on as if it had
        /// succeeded. Any other such code returns 35, and other exception types propagate.
        /// </summary>
        static public int AddMemberToGroup(string newMember, string memberType, Group group)
        {
            // Get a valid bind string
            // First try using the DC
            string groupPath = "LDAP://" + group.DomainController + "/" + group.DN;
            DirectoryEntry groupEntry = null;
            
            // If that did not work, then remove the DC and try
            try
            {
                groupEntry = new DirectoryEntry(groupPath);
                // Reading Properties forces the bind, which is why a bad path fails inside this
                // try block. Add only stages the value in the property cache until CommitChanges.
                groupEntry.Properties["member"].Add(newMember);
            }
            catch (Exception)
            {
                // Only the bind string is logged, not the exception.
                ErrorLog.AddErrorLog("AddMemberToGroup - Unable to bind 1", "Bind String - " + groupPath);

                // Not working, do it the old way and try again
                groupPath = "LDAP://" + group.DN;
                try
                {
                    groupEntry = new DirectoryEntry(groupPath);
                    groupEntry.Properties["member"].Add(newMember);
                }
                catch (Exception)
                {
                    ErrorLog.AddErrorLog("AddMemberToGroup - Unable to bind 2", "Bind String - " + groupPath);
                }                
            }
            
            try
            {
                groupEntry.CommitChanges();
            }
            catch (DirectoryServicesCOMException x)
            {           
                // We might not be able to change the membership list (if it is indirect), but should be
                // answered in the affirmative (wink wink).
                if (unchecked((int)0x80071392) != x.ErrorCode)
                {
                    return 35;  // StatusGroupMembershipToBeAddedIndirectlyApproved
                }
            }
          
            // On success, the result depends on memberType: "user", "group" and "publicFolder"
            // each map to their own message id, and any other string maps to ContactAdded. A null
            // memberType throws at Equals.
            if (memberType.Equals("user"))
            {
                return (int)MessageId.MemberAdded;
            }
            else if (memberType.Equals("group"))
            {
                return (int)MessageId.GroupMemberAdded;
            }
            else if (memberType.Equals("publicFolder"))
            {
                return (int)MessageId.PublicFolderAdded;
            }
            else
                return (int)MessageId.ContactAdded;
        }
        
        /// <summary>
        /// Owner variant. The caller supplies the entry, so there is no path retry, and the add and
        /// the commit share one try block. Code 0x80071392 is logged and then treated as success,
        /// and any other DirectoryServicesCOMException returns 35. "user" maps to MemberAdded and
        /// every other memberType maps to GroupMemberAdded.
        /// </summary>
        static public int AddOwnerToGroup(string newMember, string memberType, DirectoryEntry groupEntry)
        {                        
            try
            {            
                groupEntry.Properties["member"].Add(newMember);
                groupEntry.CommitChanges();
            }
            catch (DirectoryServicesCOMException x)
            {
                // We might not be able to change the membership list (if it is indirect), but should be
                // answered in the affirmative (wink wink).
                if (unchecked((int)0x80071392) != x.ErrorCode)
                {
                    return 35;   // StatusGroupMembershipToBeAddedIndirectlyApproved
                }
                ErrorLog.AddErrorLog("Unable to add owner", x.ToString());
            }
            if (memberType.Equals("user"))
            {
                return (int)MessageId.MemberAdded;
            }
            else
                return (int)MessageId.GroupMemberAdded;
        }
        
        /// <summary>
        /// Mirror of AddMemberToGroup for removal: a DC-pinned bind first, a serverless retry on
        /// failure, then CommitChanges. A DirectoryServicesCOMException with code -2147950645
        /// counts as removed, and any other such code returns MemberNotRemoved.
        /// </summary>
        static public int RemoveMemberFromGroup(string member, Group group)
        {
            // Get a valid bind string
            // First try using the DC
            string groupPath = "LDAP://" + group.DomainController + "/" + group.DN;
            DirectoryEntry groupEntry = null;
             
            // If that did not work, then remove the DC and try
            try
            {
                groupEntry = new DirectoryEntry(groupPath);
                // Remove stages the deletion in the property cache. The value has to match a
                // stored member DN for anything to change on commit.
                groupEntry.Properties["member"].Remove(member);
            }
            catch (Exception)
            {
                ErrorLog.AddErrorLog("RemoveMemberFromGroup - Unable to bind 1", "Bind String - " + groupPath);

                // Not working, do it the old way and try again
                groupPath = "LDAP://" + group.DN;
                try
                {
                    groupEntry = new DirectoryEntry(groupPath);
                    groupEntry.Properties["member"].Remove(member);
                }
                catch (Exception)
                {
                    ErrorLog.AddErrorLog("RemoveMemberFromGroup - Unable to bind 2", "Bind String - " + groupPath);
                }
            }           
            
            try
            {
                groupEntry.CommitChanges();
            }
            // We might not be able to remove the user from the group, 
            // if the membership list is blocked by proxy
           
            catch (DirectoryServicesCOMException e)
            {
                // We might not be able to change the membership list (if it is indirect), but should be
                // answered in the affirmative (wink wink).
                if (-2147950645L != e.ErrorCode)
                {
                    return (int)MessageId.MemberNotRemoved;   // StatusGroupMembershipToBeRemovedIndirectlyApproved
                }
            }
            // Status - Group membership approved.
            return (int)MessageId.MemberRemoved;
            
        }

        /// <summary>
        /// Finds a group by its "name" attribute in groupDomain and scans its member DNs. Each DN
        /// is translated to a SAM name and compared ordinally, so case-sensitively, with
        /// memberName. The first matching DN is returned, or null when the group or the member is
        /// not found.
        /// </summary>
        static public string FindMemberDNOfGroup(string memberName, string groupName,  string groupDomain)
        {
            DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(groupDomain);

            string filter = "(&(objectClass=group)(name=" + EscapeLdapFilterValue(groupName) + "))";

            DirectorySearcher ds = new DirectorySearcher(root, filter);
                
            // Each directory has only one group with the name "groupName"
            SearchResult result = ds.FindOne();
            if (result == null)
            {
                return null;
            }

            // We're going to pull the members property of this one.
            foreach (string mem in result.GetDirectoryEntry().Properties["member"])
            {
                // Each member costs one GetNewName translation, so the time grows with group size.
                if (memberName == GetSamNameFromDN(mem))
                {
                    return mem;
                }
            }
            return null;
            
        }

        /// <summary>
        /// Reads the type of one request. When no row matches, the Join default is returned. The id
        /// is a long, so the statement text holds only digits and an optional minus sign.
        /// </summary>
        static public RequestType GetRequestTypeFromRequestId(long requestID)
        {
            RequestType requestType = RequestType.Join;
            GMPDBConnection conn = new GMPDBConnection("GetRequestTypeFromRequestId");
            string getVal = "SELECT RequestType FROM dbo.Requests WHERE (RequestId = " + requestID.ToString() + ")";
            SqlCommand cmd = new SqlCommand(getVal, conn.Connection);
            SqlDataReader rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                // The RequestType column is read as a 32-bit int and cast to the enum.
                requestType = (RequestType)rdr.GetInt32(0);
            }

            conn.Close();
            return requestType;
        }

        /// <summary>
        /// Routes mail by the configured Exchange version. Exchange 2007 uses
        /// ExchUtilities.ExchSendMail and returns outside the try block, so its exceptions reach
        /// the caller. Otherwise an SMTP message is sent from the service account address through
        /// the configured Exchange server. If either setting is null, nothing is sent and nothing
        /// is logged.
        /// </summary>
        static public void SendMail(string to, string subject, string body)
        {
            if (Config.ExchangeVersion.Exch2007 == Config.GetExchangeVersion())
            {
                ExchUtilities.ExchSendMail(to, subject, body);
                return;
            }

            try
            {
                string from = Config.GetServiceAccountEmail();
                if (from != null)
                {
                    System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage(from, to, subject, body);
                    string exchangeServer = Config.GetExchangeServer();
                    if (exchangeServer != null)
                    {
                        System.Net.Mail.SmtpClient mailClient = new System.Net.Mail.SmtpClient(exchangeServer);
                        // DefaultNetworkCredentials are those of the current security context, so
                        // the SMTP server sees the process or impersonated identity.
                        mailClient.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                        mailClient.Send(mail);
                    }
                }
            }
            catch (Exception e)
            {
                // The full recipient, subject and body are logged together with the exception.
                ErrorLog.AddErrorLog("SendMail", "To - " + to
                                                  + "\nSubject - " + subject
                                                  + "\nBody - " + body
                                                  + "\n\n" + e.ToString());
            }

        }

        /// <summary>
        /// Records a join or leave request. Member and requestor SIDs are looked up as
        /// "DOMAIN\name", and the group key comes in "DOMAIN\sid" form from
        /// GetGroupTextualSidFromAccountName. The member and the group must both resolve, since a
        /// null SID makes the Replace calls throw. An identical pending request returns 33 with
        /// requestId left at 0; otherwise the row is inserted and its new id is read back.
        /// </summary>
        static public int AddRequest(string memberName, string memberDomain, string groupAccountName, GroupType groupType, string requestorName, string requestorDomain, string businessJustification, RequestType requestType, out long requestId)
        {
            int retVal = 0;
            int tempReqType = (int)requestType;
            requestId = 0;
            GMPDBConnection conn = new GMPDBConnection("AddRequest");
            string memberSid = GetTextualSidFromAccountName(memberDomain + "\\" + memberName);
            string groupSid = GetGroupTextualSidFromAccountName(groupAccountName);
            string requestorSid = GetTextualSidFromAccountName(requestorDomain + "\\" + requestorName);
            string tempGroupSid = groupSid.Replace("'", "''");
            string tempMemberSid = memberSid.Replace("'", "''");
            int tempGroupType = (int)groupType;

            // Duplicates are judged on group, member and request type only, so a join request and
            // a leave request for the same pair can exist together.
            string checkValues = "SELECT RequestType FROM dbo.Requests WHERE ((GroupSid = '" + tempGroupSid + "') AND (MemberSid = '" + tempMemberSid + "') AND (RequestType = " + tempReqType + "))";

            SqlCommand cmd = new SqlCommand(checkValues, conn.Connection);
            SqlDataReader rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                retVal = 33;  // the request has already been made
            }
            else
            {
                // The first reader is closed before the second command runs, because a
                // SqlConnection allows only one open data reader unless multiple active result
                // sets are enabled.
                rdr.Close();
                // New requests are written with RequestState 1.
                int requestState = 1;
                string addValue;
                // The justification is the only bound parameter. The batch inserts the row and
                // then selects the row whose id equals @@Identity, the last identity value
                // produced in this session.
                addValue = "INSERT dbo.Requests (GroupSid, GroupType, MemberSid, RequestorSid, RequestType, RequestState, BusinessJustification) VALUES ('" + tempGroupSid + "', " + tempGroupType + ", '" + tempMemberSid + "', '" + requestorSid + "', " + tempReqType + ", " + requestState + ", @BusinessJustification); SELECT RequestId FROM dbo.Requests WHERE RequestId = @@Identity;";
                cmd = new SqlCommand(addValue, conn.Connection);
                cmd.Parameters.AddWithValue("@BusinessJustification", businessJustification ?? "");
                SqlDataReader rdr1 = cmd.ExecuteReader();

                if (rdr1.Read())
                {
                    // GetInt64 needs RequestId to come back as bigint. If the select returns no
                    // row, requestId keeps 0 while a success code is still returned.
                    requestId = rdr1.GetInt64(0);
                }

                // Any type other than Join reports RemoveRequestAdded.
                if (requestType == RequestType.Join)
                {
                    retVal = (int)MessageId.JoinRequestAdded;
                }
                else
                {
                    retVal = (int)MessageId.RemoveRequestAdded;
                }
            }

            conn.Close();

            return retVal;
        }

        /// <summary>
        /// Deletes one request row by id. A missing row is not treated as an error.
        /// </summary>
        static public void DeleteRequest(long requestID)
        {
            GMPDBConnection conn = new GMPDBConnection("DeleteRequest");
            string DeleteStatement = "DELETE FROM dbo.Requests WHERE RequestId = " + requestID.ToString() + ";";
            SqlCommand cmd = new SqlCommand(DeleteStatement, conn.Connection);
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        /// <summary>
        /// Rejects a request. It reads the request's SIDs and type and returns false for an unknown
        /// id. Otherwise it logs the denial, emails the member the reason, deletes the row and
        /// returns true. The connection is closed before the log, directory and mail calls, which
        /// do their own I/O.
        /// </summary>
        static public bool DenyRequest(long requestID, string requestorAccountName, string additionalInformation)
        {
            string tmpRequestType = null;
            GMPDBConnection conn = new GMPDBConnection("DenyRequest");
            string getVal = "SELECT GroupSid, MemberSid, RequestorSid, RequestType FROM dbo.Requests WHERE RequestId = " + requestID.ToString();
            SqlCommand cmd = new SqlCommand(getVal, conn.Connection);
            SqlDataReader rdr = cmd.ExecuteReader();
                      
            string groupSid = null;
            string memberSid = null;
            string requestorSid = GetTextualSidFromAccountName(requestorAccountName);
            RequestType reqType;
            
            if (rdr.Read())
            {
                groupSid = rdr.GetString(0);
                memberSid = rdr.GetString(1);
                string storedRequestorSid = rdr.GetString(2);
                // These columns must be non-NULL, since SqlDataReader.GetString and GetInt32 throw
                // on NULL.
                reqType = (RequestType)rdr.GetInt32(3);
                // Get the request type
                if (reqType == RequestType.Join)
                {
                    tmpRequestType = "join";
                }
                else
                {
                    // Any type other than Join is worded as "leave" in the subject and body.
                    tmpRequestType = "leave";
                }
            }
            else
            {
                conn.Close();
                return false;
            }
            conn.Close();

         
            long retLogID;
            
            // The log entry is written before the mail goes out. The true flag is passed for
            // denials, while ApproveRequest passes false.
            LogEntry.AddLogEntry(requestID, requestorAccountName, additionalInformation, true, out retLogID);
            
            // The member SID is turned back into an account name so that its mail attribute can be
            // found.
            string memberName = GetAccountNameFromTextualSid(memberSid);
            string memberEmail = GetObjectEmail(memberName);

            string groupName = null;
            string groupDomain = null;

            // The stored group key is "DOMAIN\sid"; this resolves it to a name and domain, falling
            // back to an objectSid search when needed.
            GetNameAndDomainFromGroupTextualSid(groupSid, out groupName, out groupDomain);
            
            // Example: domain "CORP" and group "Sales" give "CORP\Sales" in the subject and body.
            string theGroup = groupDomain + "\\" + groupName;


            // email the member
            string subject = "Request to " + tmpRequestType + " group - " + theGroup + " denied.";

            // The body greets the member by the CN of their DN.
            string memberDisplayName = GetCommonNameFromAccountName(memberName);

            string body;
            body = "The request by " +
                    memberDisplayName +
                    " to " +
                    tmpRequestType +
                    " the group, " +
                    theGroup +
                    ", has been denied.\n\n" +
                    "The reason for the denial follows:\n\n" +
                    additionalInformation;
            SendMail(memberEmail, subject, body);
            // The row is removed last, after the log entry and the mail.
            DeleteRequest(requestID);
            return true;
        }

        /// <summary>
        /// Turns a stored request into member name, domain and DN, plus group name and domain.
        /// Every output starts as null, so an unknown id leaves them all null.
        /// </summary>
        static public void GetRequestInfo(long requestID, out string memberName, out string memberDomain, out string memberDN, out string groupName, out string groupDomain)
        {
            memberName = null;
            memberDomain = null;
            memberDN = null;
            groupName = null;
            groupDomain = null;
            GMPDBConnection conn = new GMPDBConnection("GetRequestInfo");
            string getVal = "SELECT MemberSid, GroupSid FROM dbo.Requests WHERE RequestId = " + requestID;
            SqlCommand cmd = new SqlCommand(getVal, conn.Connection);
            SqlDataReader rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                // Get the member name
                string memberSid = rdr.GetString(0);
                // The member SID is translated to an account name and then split into name and
                // domain.
                string tmpMemberName = Utilities.GetAccountNameFromTextualSid(memberSid);
                Utilities.ParseAccountName(tmpMemberName, out memberName, out memberDomain);

                // Get the group name
                string groupSid = rdr.GetString(1);
                // The member DN comes from the same member SID; GetDNFromTextualSid leaves it null
                // when translation fails.
                GetDNFromTextualSid(memberSid, out memberDN);
                GetNameAndDomainFromGroupTextualSid(groupSid, out groupName, out groupDomain);
            }
            conn.Close();
        }
       
        /// <summary>
        /// Applies a stored request through a Group built for the approving account. On a success
        /// code it saves the DC cache entry, emails the member, logs a note, notifies owners and
        /// co-owners with a link to that log entry, and deletes the request. Any other code, or a
        /// type other than Join or Remove, skips all of that, leaves the row in place and returns
        /// the raw code (0 for an unhandled type).
        /// </summary>
        static public int ApproveRequest(HttpRequest httpRequest, long requestID, RequestType type, string requestorAccountName)
        {
            string memberName;
            string memberDomain;
            string memberDN;
            string memberDisplayName;
            string groupName;
            string groupDomain;
            int subjectId = 0;
            int bodyId = 0;
            int retVal = 0;

            GetRequestInfo(requestID, out memberName, out memberDomain, out memberDN, out groupName, out groupDomain);

            // The member's display text is the CN of their DN, prefixed by the domain when it is
            // used below.
            memberDisplayName = GetCommonNameFromAccountName(memberDomain + "\\" + memberName);
                        
             UserObject requestorUserObject = new UserObject(requestorAccountName);
             // group.DomainController and group.DN from this object provide the bind paths used by
             // AddMemberToGroup and RemoveMemberFromGroup.
             Group group = new Group(groupName, groupDomain, requestorUserObject);  
                          
            string verb = null;
            string participle = null;
            if (type == RequestType.Join)
            {
                // The member DN is written to the member attribute, and passing "user" makes
                // success report MemberAdded.
                retVal = AddMemberToGroup(memberDN, "user", group);
                verb = "join";
                participle = "added to";                
                subjectId = NotificationMessages.JoinRequestApprovedSubject;
                bodyId = NotificationMessages.JoinRequestApprovedBody;
            }
            else if (type == RequestType.Remove)
            {
                retVal = RemoveMemberFromGroup(memberDN, group);
                verb = "leave";
                participle = "removed from";               
                subjectId = NotificationMessages.RemoveRequestApprovedSubject;
                bodyId = NotificationMessages.RemoveRequestApprovedBody;
            }

            // Only these codes trigger notification and cleanup. A 35 or MemberNotRemoved result
            // leaves the request row in the table.
            if (retVal == (int)MessageId.MemberAdded ||
                retVal == (int)MessageId.GroupMemberAdded ||
                retVal == (int)MessageId.MemberRemoved)
            {                
                // Save the info about when we changed this group in the DcCache.
                group.SaveDcCacheEntry(false);
                                
                // Find coowners and owner of group.  Inform all.
                
                string memberEmail = GetObjectEmail(memberDomain + "\\" + memberName);

                string subject = "Request to " + verb + " group - " + groupDomain + "\\" + groupName + " approved.";
                
                string body;
                body = "The request by " +
                        memberDomain + "\\" + memberDisplayName +
                        " to " + verb + " the group, " +
                        groupDomain + "\\" + groupName +
                        ", has been approved.";
                SendMail(memberEmail, subject, body);

                //
                // This message is going to the owner of the group.  The owner does not
                // have a pretty name, so that is missing from the message here.
                //
                body = "The member " + memberDomain + "\\" + memberDisplayName + " was " + participle +
                        " the group,  " + groupDomain + "\\" + groupName +
                        ", by " + requestorAccountName + ".";

                // Double up the apostrophies to be saved in SQL.
                string newBody = body.Replace("'","''");
                // AddLogEntry fills logId, which becomes the Id query value of the LogDetails link
                // built from the URL authority and the application path.
                long logId = 0;
                LogEntry.AddLogEntry(requestID, requestorAccountName, newBody, false, out logId);

                // Send it to all owners and coowners
                string NewURL = "http://" + UnsafeUtilities.GetAuthorityForUrl() + httpRequest.ApplicationPath + "/GroupManager/LogDetails.aspx?Id=" + logId.ToString();
                                                
                
                // Owners and co-owners receive the templates chosen for the request type, the
                // member's "DOMAIN\display name" and the log link.
                group.NotifyOwnerAndCoOwners(subjectId, bodyId, memberDomain + "\\" + memberDisplayName, NewURL);

                // Clean out the request table for this request
                DeleteRequest(requestID);        
            }

            return retVal;

        }

     
        /// <summary>
        /// Returns true when any organizationalUnit or container with that name exists anywhere in
        /// the domain, not only directly under the root. Any exception, including a bind failure,
        /// returns false.
        /// </summary>
        static public bool DoesOUExist(string domain, string ouName)
        {
            DirectoryEntry parent = GetDirectoryEntryFromDomainFlatName(domain);
            string filter = "(&(|(objectClass=organizationalUnit)(objectClass=container))(name=" + EscapeLdapFilterValue(ouName) + "))";
            DirectorySearcher ds = new DirectorySearcher(parent, filter);
            SearchResult resultOU = null;
            try
            {
                resultOU = ds.FindOne();
                if (resultOU == null)
                {
                    return false;
                }
            }
            // This next catch clause is just to recover from 
            // an exception which will be thrown during a domain 
            // creation, because the parent doesn't yet 
            // exist.  We want to recover from this.
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves an account to a textual SID. UnsafeUtilities.GetSid is tried first with a
        /// 128-byte buffer, larger than the 68-byte maximum size of a Windows SID. If it fails, the
        /// account is split and searched by sAMAccountName, either through the domain's FQDN or
        /// through cachedDC when one is given. The first match's binary objectSid is converted; no
        /// match returns null.
        /// </summary>
        static public string GetTextualSidFromAccountName(string accountName, string cachedDC)
        {
            byte[] sidBytes = new byte[128]; 
            int sidLength = 128;

            if (!UnsafeUtilities.GetSid(accountName, sidBytes, sidLength))
            {
                string userName = null;
                string domain = null;
                Utilities.ParseAccountName(accountName, out userName, out domain);

                // The LINQ stuff will have a cached DC and they are bound explicitly to that DC.
                string ldapPath = null;
                if (cachedDC == null) 
                {
                    string domainToBind = UnsafeUtilities.GetFQDNDomainName(domain);
                    // A null cachedDC binds serverless through the domain's FQDN; otherwise the
                    // path is just the cached DC name.
                    ldapPath = "LDAP://" + domainToBind;
                }
                else
                {
                    ldapPath = "LDAP://" + cachedDC;
                }
                DirectoryEntry root = new DirectoryEntry(ldapPath);
                // Only the name part goes into the filter; the domain only chooses where to bind.
                string filter = "(sAMAccountName=" + EscapeLdapFilterValue(userName) + ")";
                DirectorySearcher ds = new DirectorySearcher(root, filter);
                SearchResult result = ds.FindOne();
                if (result == null)
                {
                    return null;
                }
                // The fallback replaces the buffer with the attribute's byte array, so its length
                // is the real SID length.
                sidBytes = (byte[])result.GetDirectoryEntry().Properties["objectSid"][0];
            }
            return UnsafeUtilities.GetTextualSid(sidBytes);
        }

        static public string GetTextualSidFromAccountName(string accountName)
        {
            return GetTextualSidFromAccountName(accountName, null);
        }


        /// <summary>
        /// Builds the "DOMAIN\sid" key used for groups in the database: "CORP\Sales" becomes
        /// "CORP\" followed by the group's textual SID. The group's cached domain controller from
        /// Group.GetDCCache is passed so that any fallback search hits that server. An unresolved
        /// name returns null.
        /// </summary>
        static public string GetGroupTextualSidFromAccountName(string accountName)
        {
            string name = null;
            string domain = null;
            Utilities.ParseAccountName(accountName, out name, out domain);
            
            // Perform a sid cache lookup, for the DC that is cached for this group.
            // 
            string cachedDC = Group.GetDCCache(name, domain);
            string sidExplicit = GetTextualSidFromAccountName(accountName, cachedDC);
            
            if (null == sidExplicit)
            {
                return null;
            }
            
            Utilities.ParseAccountName(accountName, out name, out domain);
            // The domain is the one parsed from the account string (the flat name for '@' input),
            // which ParseDBGroupSid later splits back out.
            string groupSidWithDomain = domain + "\\" + sidExplicit;
            return groupSidWithDomain;
        }

        /// <summary>
        /// Reads a local account's SID through the WinNT provider, taking the machine from the
        /// domain part of the input, so "PC01\admin" reads the "admin" account on PC01. Any failure
        /// returns null.
        /// </summary>
        static public string GetTextualSidFromAccountNameForLocalMachine(string accountName)
        {
            string userName = null;
            string machine = null;
            Utilities.ParseAccountName(accountName, out userName, out machine);

            DirectoryEntry entry = null;
            string sid = null;
            try
            {
                entry = new DirectoryEntry("WinNT://" + machine + "/" + userName);
                if (entry == null)
                {
                    return null;
                }
            
                // The first objectSid value is the binary SID that GetTextualSid converts.
                byte[] sidBytes = (byte[])entry.Properties["objectSid"][0];
                sid = UnsafeUtilities.GetTextualSid(sidBytes);
            }
            catch (Exception)
            {
                return null;
            }
            return sid;
        }

        /// <summary>
        /// This function will return the name of all entries in the 
        /// windows local machine group.
        /// </summary>
        /// <param name="accountName">accountName of the local group</param>
        /// <returns></returns>
        static public StringCollection GetMemberTextualSidsFromAccountNameForLocalMachineGroup(string accountName)
        {
            string userName = null;
            string machine = null;
            Utilities.ParseAccountName(accountName, out userName, out machine);
            // The collection holds textual SIDs of the members, not names.
            StringCollection sidNames = new StringCollection();

            DirectoryEntry entry = null;
            string sid = null;
            try
            {
                entry = new DirectoryEntry("WinNT://" + machine + "/" + userName);
                if (entry != null)
                {
                    // Invoke("Members") calls the ADSI group's Members method. Each enumerated
                    // member is a native ADSI object, wrapped in a DirectoryEntry to read its
                    // objectSid. If any member throws, the catch returns the SIDs gathered so far,
                    // so the list can be partial.
                    object members = entry.Invoke("Members", null);
                    foreach (object member in (IEnumerable)members)
                    {
                        DirectoryEntry adEntry = new DirectoryEntry(member);
                        byte[] sidBytes = (byte[])adEntry.Properties["objectSid"][0];
                        sid = UnsafeUtilities.GetTextualSid(sidBytes);
                        sidNames.Add(sid);
                    }
                }
            }
            catch (Exception)
            {
                return sidNames;
            }
            return sidNames;
        }

        /// <summary>
        /// Converts the textual SID to binary and asks UnsafeUtilities.GetName for the account.
        /// Callers pass the result to ParseAccountName as an account string.
        /// </summary>
        static public string GetAccountNameFromTextualSid(string sid)
        {
            byte[] sidToByteArray = null;
            sidToByteArray = UnsafeUtilities.GetBinarySid(sid);
            return UnsafeUtilities.GetName(sidToByteArray);
        }

        /// <summary>
        /// Same SID-to-name lookup, split into name and domain. Both outputs are null and false is
        /// returned when no name comes back.
        /// </summary>
        static public bool GetNameAndDomainFromTextualSid(string sid, out string objectName, out string objectDomain)
        {
            byte[] sidToByteArray = null;
            sidToByteArray = UnsafeUtilities.GetBinarySid(sid);
            string name = UnsafeUtilities.GetName(sidToByteArray);
            if (null == name)
            {
                objectName = null;
                objectDomain = null;
                return false;
            }
            Utilities.ParseAccountName(name, out objectName, out objectDomain);
            return true;
        }

        /// <summary>
        /// Resolves a stored "DOMAIN\sid" group key. The SID is tried through GetName first. If
        /// that fails and the domain is configured, the domain is searched for an object with that
        /// binary objectSid, and its sAMAccountName is returned together with the stored domain. An
        /// unconfigured domain, no match or a search error returns false.
        /// </summary>
        static public bool GetNameAndDomainFromGroupTextualSid(string groupSid, out string groupName, out string groupDomain)
        {
            groupName = null;
            groupDomain = null;
            
            string theSid = null;
            string theDomain = null;
            Utilities.ParseDBGroupSid(groupSid, out theSid, out theDomain);
            
            bool retVal = false;
            retVal = GetNameAndDomainFromTextualSid(theSid, out groupName, out groupDomain);
            
            // On the direct path, the domain comes from the translated account name; only the
            // fallback uses the key's own domain.
            if (false == retVal)
            {
                byte[] sidToByteArray = null;
                // Check that the domain portion of the group sid is us
                if (!Config.IsConfiguredDomain(theDomain))
                {
                    return false;
                }
                
                // Now perform a search over the entire domain to find the group.
                sidToByteArray = UnsafeUtilities.GetBinarySid(theSid);
                DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(theDomain);
                
                // Build a filter with a manufactured SID.
                string filter = "(objectSid=";
                // Each SID byte becomes a backslash and two uppercase hex digits, the LDAP filter
                // form for binary values. A byte 0xA7 gives high 10 and low 7, written "\A7".
                foreach (byte cb in sidToByteArray)
                {
                    int high = cb >> 4;
                    int low = cb & 0x0f;
                    filter = filter + "\\" + high.ToString("X") + low.ToString("X");
                }                
                filter = filter + ")";

                DirectorySearcher ds = new DirectorySearcher(root, filter);
                SearchResult result = null;
                try
                {
                    result = ds.FindOne();
                    if (null == result)
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // 0x80131501    System.Runtime.InteropServices.COMException.         
                    // There is some funky bug where the recreation of a deleted group
                    // does not work, and this hits the catch clause here.
                    ErrorLog.AddErrorLog("Exception", "Exception in GetNameAndDomainFromGroupTextualSid" +
                        " - Dom = " + theDomain + " - sid = " + groupSid + "\n" + e.ToString());
                    return false;
                }                
                
                // On this path, the name is the object's sAMAccountName and the domain is the
                // stored key's domain.
                groupName = (string)result.GetDirectoryEntry().Properties["sAMAccountName"][0];
                groupDomain = theDomain;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Chains SID to account name to DN. It returns false with dn null if either step gives
        /// null.
        /// </summary>
        static public bool GetDNFromTextualSid(string sid, out string dn)
        {
            dn = null;
            string objectName = Utilities.GetAccountNameFromTextualSid(sid);
            if (null == objectName)
            {
                return false;
            }
            dn = UnsafeUtilities.GetNewName(objectName,
                                                NameType.SamCompatible,
                                                NameType.FullyQualifiedDN);
            if (null == dn)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the text before the first comma and drops its first three characters, so
        /// "CN=Sales,OU=Groups" gives "Sales". Escapes are not processed: "CN=Lab\, North,OU=x"
        /// gives "Lab\". Text shorter than three characters before the comma throws at Remove.
        /// </summary>
        static public string GetNameFromDN(string dn)
        {
            string arystr = ",";
            char[] array = arystr.ToCharArray();
            string[] split = dn.Split(array, 2);
            string name = split[0];
            name = name.Remove(0, 3);
            return name;
        }

        /// <summary>
        /// Returns the first mail value of the user or group with the account's sAMAccountName in
        /// its domain. It returns null when nothing matches, the object has no mail attribute, or
        /// the search fails with 0x8007203A. Other COMExceptions are rethrown.
        /// </summary>
        static public string GetObjectEmail(string accountName)
        {
            string objectName = null;
            string objectDomain = null;
            Utilities.ParseAccountName(accountName, out objectName, out objectDomain);
            DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(objectDomain);
            string filter = "(&(|(objectClass=group)(objectClass=user))(sAMAccountName=" + EscapeLdapFilterValue(objectName) + "))";
            DirectorySearcher ds = new DirectorySearcher(root, filter);
            SearchResult result = null;
            try
            {
                result = ds.FindOne();
            }
            // 0x8007203A happens if the domain of the group owner is down
            // and we are LDAP BINDing.  I am pretty sure this type of bug
            // can bite us in many ways.
            catch (COMException e)
            {
                // Every COMException is logged here, including the ones rethrown below.
                ErrorLog.AddErrorLog("Exception", "Exception in GetObjectEmail (domain of owner seems down) - " + accountName + "\n" + e.ToString());
                if (unchecked((int)0x8007203A) == e.ErrorCode)
                {
                    return null;
                }
                throw e;
            }
            
            if (result == null)
            {
                return null;
            }
            
            if (result.GetDirectoryEntry().Properties.Contains("mail"))
            {
                return (string)result.GetDirectoryEntry().Properties["mail"][0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Goes from SID to account name to mail, and returns null when the SID has no name.
        /// </summary>
        static public string GetObjectEmailFromTextualSid(string sid)
        {
            string objectName = Utilities.GetAccountNameFromTextualSid(sid);
            if (null == objectName)
            {
                return null;
            }

            return GetObjectEmail(objectName);
        }

        /// <summary>
        /// Goes from DN to "DOMAIN\name" to mail.
        /// </summary>
        static public string GetObjectEmailFromDN(string dn)
        {
            string objectName = UnsafeUtilities.GetNewName(dn, NameType.FullyQualifiedDN, NameType.SamCompatible);
            return GetObjectEmail(objectName);
            
        }

        /// <summary>
        /// Adds a co-owner row keyed by the owner's textual SID and the group key, expected in the
        /// stored "DOMAIN\sid" form. The owner's CoOwnerType from GetObjectType is stored with it.
        /// An existing row for the pair changes nothing, writes no log and returns 0; otherwise the
        /// AddCoOwner log id is returned.
        /// </summary>
        static public long AddCoOwnerToGroup(bool fOwner, string ownerAccountName, string groupSid, string requestorAccountName)
        {
            long logIdCoOwner = 0;
            GMPDBConnection conn = new GMPDBConnection("AddCoOwnerToGroup");
            // The type is stored as its integer value, so a distribution-list owner is stored with
            // Unknown's value.
            CoOwnerType type = Utilities.GetObjectType(ownerAccountName);
            int ownerType = (int)type;


            string ownerSid = Utilities.GetTextualSidFromAccountName(ownerAccountName);
            string requestorSid = Utilities.GetTextualSidFromAccountName(requestorAccountName);

            // double up apostrophies to save in SQL
            string tmpGroupSid = groupSid.Replace("'", "''");
            // The owner must resolve to a SID, since a null ownerSid makes Replace throw.
            string tmpOwnerSid = ownerSid.Replace("'", "''");
            
            string checkValues = "SELECT GroupSid FROM dbo.CoOwners WHERE (OwnerSid = '" + tmpOwnerSid + "') AND (GroupSid = '" + tmpGroupSid + "')";
            SqlCommand cmd = new SqlCommand(checkValues, conn.Connection);
            SqlDataReader rdr = cmd.ExecuteReader();
            if (!rdr.Read())
            {
                // The reader must be closed before the INSERT runs on the same connection.
                rdr.Close();  // Default get over apostrophies problem
                string addValue = "INSERT dbo.CoOwners (OwnerSid, GroupSid, OwnerType) VALUES ('" +

                                            tmpOwnerSid + "', '" +

                                            tmpGroupSid + "', " +

                                            ownerType + ")";
                cmd = new SqlCommand(addValue, conn.Connection);
                cmd.ExecuteNonQuery();
                LogEntry.AddLogEntry(groupSid, ownerSid, requestorSid, "", LogEntryActionType.AddCoOwner, out logIdCoOwner);
                
            }

            conn.Close();
            return logIdCoOwner;
        }

        /// <summary>
        /// Deletes the (owner, group) row without checking that it exists, writes a RemoveCoOwner
        /// log entry in either case, and returns that log id. The group key must match the stored
        /// text exactly for the delete to affect a row.
        /// </summary>
        static public long RemoveCoOwnerFromGroup(bool fOwner, string ownerAccountName, string groupSid, string requestorAccountName)
        {
            GMPDBConnection conn = new GMPDBConnection("RemoveCoOwnerFromGroup");
            string ownerSid = Utilities.GetTextualSidFromAccountName(ownerAccountName);
            string requestorSid = Utilities.GetTextualSidFromAccountName(requestorAccountName);

            string tmpOwnerSid = ownerSid.Replace("'", "''");
            string tmpGroupSid = groupSid.Replace("'", "''");
            string deleteValue = "DELETE FROM dbo.CoOwners WHERE (OwnerSid = '" + tmpOwnerSid + "') AND ( GroupSid = '" + tmpGroupSid + "')";
            SqlCommand cmd = new SqlCommand(deleteValue, conn.Connection);
            cmd.ExecuteNonQuery();
            conn.Close();

            long logIdCoOwner = 0;
            LogEntry.AddLogEntry(groupSid, ownerSid, requestorSid, "", LogEntryActionType.RemoveCoOwner, out logIdCoOwner);

            return logIdCoOwner;
        }

        static public bool DoesAttributeExist(string attributeName, string attributeValue)
        {
            // Just check all our domains
            StringCollection domains = Config.GetConfiguredDomains();
            
            // Loop until you have been through all the domains, unless you get an answer early.
            for (int i = 0; i<domains.Count; i++)
            {
                // Domains are tried in configured order, and the first hit returns true without
                // searching the rest.
                string domain = domains[i];
                string escapedValue = EscapeLdapFilterValue(attributeValue);
                // attributeName goes into the filter unescaped, so it must be a plain attribute
                // name; only the value is escaped. With "mail" and "a*", the filter is
                // "(|(&(objectCategory=user)(mail=a\2a))(&(objectCategory=group)(mail=a\2a)))".
                string filter = "(|(&(objectCategory=user)(" + attributeName + "=" + escapedValue + "))" +
                                "(&(objectCategory=group)(" + attributeName + "=" + escapedValue + ")))";

                DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(domain);
                DirectorySearcher ds = new DirectorySearcher(root, filter);
                SearchResult result = null;
                try
                {
                    result = ds.FindOne();
                }
                catch (COMException e)
                {
                    // 0x8007203A happens if the domain of the group owner is down
                    // and we are LDAP BINDing.  I am pretty sure this type of bug
                    // can bite us in many ways.
                    ErrorLog.AddErrorLog("Exception on LDAP (Owned Groups) to " + domain, e.ToString());
                    // A domain that fails with this code is logged and skipped; other
                    // COMExceptions are logged and rethrown.
                    if (unchecked((int)0x8007203A) == e.ErrorCode)
                    {
                        continue;
                    }
                    throw e;
                }
                if (result != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the Group a page works on. A GroupName query value selects an existing group.
        /// Without one, fMustExist redirects with message 40; otherwise a new, not-yet-created
        /// group in the user's domain is prepared. The domain's configuration row supplies default
        /// types, prefixes and naming rules, and a nonzero result from GetDomainCreateInfo (30 when
        /// no row exists) redirects with message 39.
        /// </summary>
        static public Group GetCurrentGroup(HttpRequest request, HttpResponse response, UserObject user, bool fDL, bool fMustExist)
        {
            string groupName = null;
            string groupDomain = null;
            Group group = null;
           
            if (request.QueryString["GroupName"] == null)
            {
                if (fMustExist)
                {
                    const int errInvalidURL = 40;
                    string urlToReturnTo = "~/GroupManager/ErrorPage.aspx?Mess=" + errInvalidURL.ToString();
                    response.Redirect(urlToReturnTo);
                } 
                else 
                {
                    // Without GroupName, groupName stays null and only groupDomain is set.
                    groupDomain = user.Domain;
                }
            }
            else
            {
                Utilities.ParseAccountName(request.QueryString["GroupName"], out groupName, out groupDomain);
            }

            // These initial values are overwritten, because GetDomainCreateInfo assigns every out
            // parameter, using its own defaults when no row exists.
            GroupType dlType = GroupType.DLGlobal;
            string dlPrefix = null;

            GroupType sgType = GroupType.SGGlobal;
            string sgPrefix = null;
            
            bool fDisplayNameSameAsName = false;
            bool fEmailSameAsName = false;
            int minLength = 0;
            // This method populates the other inout parameters.
            int err = GetDomainCreateInfo(groupDomain,
                                                 out dlType,
                                                 out dlPrefix,
                                                 out sgType,
                                                 out sgPrefix,
                                                 out fDisplayNameSameAsName,
                                                 out fEmailSameAsName,
                                                 out minLength);

            if (err != 0)
            {
                const int errInvalidURL = 39;
                string urlToReturnTo = "~/GroupManager/ErrorPage.aspx?Mess=" + errInvalidURL.ToString();
                response.Redirect(urlToReturnTo);
            }
                        
            if (request.QueryString["GroupName"] == null)
            {
                // We are creating a group                
                group = new Group(user.Domain, user);
                bool fMixedDomain = false;
                Utilities.IsDomainMixedMode(group.Domain, out fMixedDomain);
                
                if (fDL) 
                {
                    // A new group takes the domain's default DL or SG type according to fDL; an
                    // existing group keeps the type its Group constructor loaded.
                    group.Type = dlType;
                } 
                else 
                {
                    group.Type = sgType;
                }                
                // Marks the group as one still to be created, rather than one loaded from the
                // directory.
                group.GroupToBeCreated = true;
            }
            else
            {
                // We are working with an existing group
                group = new Group(groupName, groupDomain, user);
                // A null Name after construction means the group could not be read, and that is
                // logged before the redirect.
                if (group.Name == null)
                {
                    ErrorLog.AddErrorLog("Unable to access group",
                                         "Unable to access - " + groupDomain + "\\" + groupName);
                    const int errInvalidURL = 40;
                    string urlToReturnTo = "~/GroupManager/ErrorPage.aspx?Mess=" + errInvalidURL.ToString();
                    response.Redirect(urlToReturnTo);
                }
            }
            if (fDL) 
            {
                // The prefix and naming rules are applied to new and existing groups alike.
                group.Prefix = dlPrefix;
            } 
            else 
            {
                group.Prefix = sgPrefix;
            }
            
            group.DisplayNameSameAsName = fDisplayNameSameAsName;
            group.EmailSameAsName = fEmailSameAsName;
            group.MinimumNameLength = minLength;
            
            return group;
        }

        /// <summary>
        /// This function will find if the groupname is among the recently deleted groups.  It
        /// will sid lookup the groupname to capture the sid and all text cases.
        /// </summary>
        /// <param name="recentlyDeletedGroups">Upper case group account names mapped to comma separated sids.</param>
        /// <param name="groupAccountName">The account name of the group to be compared.</param>
        /// <param name="groupSid">The sid of the group, or null if the group is new.</param>
        /// <returns>True if the group was deleted, false otherwise.</returns>
        static public bool IsGroupDeleted(NameValueCollection recentlyDeletedGroups,
                                          string groupAccountName,
                                          string groupSid)
        {
            // The lookup key is the upper-cased account name, so the collection must be keyed in
            // upper case, for example "CORP\SALES".
            string deletedSids = recentlyDeletedGroups.Get(groupAccountName.ToUpper());
            if (null == deletedSids)
            {
                return false;
            }
            
            string sid;
            if (null == groupSid)
            {  // we did not have a sid for the group being created (its new)
               // With no SID given, the name is resolved now. A name that no longer resolves
               // counts as deleted.
               sid = GetGroupTextualSidFromAccountName(groupAccountName);
            }
            else
            {
                sid = groupSid;
            }

            // The sid did not exist, so the account is just deleted
            if (null == sid)
            {
                return true;
            }
          
            string arystr = ",";
            char[] array = arystr.ToCharArray();
            string[] split = null;
            // The entries are compared case-insensitively with the SID, so they must be in the
            // same form, which for resolved names is "DOMAIN\sid". For entries "A,B" and sid "b",
            // the second comparison matches and true is returned.
            split = deletedSids.Split(array);

            for (int i = 0; i < split.Length; i++)
            {
                if (sid.Equals(split[i], System.StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;           
        }
        
        // Return true if we have been to the domain and found the answer.  fMixedDomain is actually an inout
        public static bool IsDomainMixedMode(string domain, out bool fMixedDomain)
        {
            // Reads nTMixedDomain from the domain object found by its DN. A true return means the
            // lookup succeeded, and fMixedDomain is true only when the value is 1; on every
            // failure path the flag stays false.
            fMixedDomain = false;

            DirectoryEntry root = GetDirectoryEntryFromDomainFlatName(domain);
            string dom = UnsafeUtilities.GetFQDNDomainName(domain);
            string filter = "(&(objectClass=domain)(distinguishedName=" + EscapeLdapFilterValue(dom) + "))";
            DirectorySearcher ds = new DirectorySearcher(root, filter);
            SearchResult result = null;
            try
            {
                result = ds.FindOne();
            }
            catch (COMException e)
            {
                // we could not bind to the domain, this usually happens because of 
                // a DNS problem where you cant get to the domain via its FQDN and have
                // not setup the ip and such in hosts.  IE, youre on a subnet so you 
                // can always get to the domain by its netbios name.
                ErrorLog.AddErrorLog(e);
                // Both branches end the same way, returning false with the flag false: another
                // code returns at once, and this code falls through with a null result. The
                // exception is logged in either case.
                if (-2147504128L != e.ErrorCode)
                {
                    return false;
                }
            }
            if (result != null)
            {
                // The first value of the attribute is unboxed as int.
                int nTMode = (int) result.GetDirectoryEntry().Properties["nTMixedDomain"][0];
                if (1 == nTMode)
                {
                    fMixedDomain = true;
                }
                return true;
            }
            // says if you fail, put native.  We dont know the domain we are working with
            // though it seems.
            return false;
        }

        /// <summary>
        /// A WindowsIdentity is used directly. For any other identity type, the cast throws and a
        /// new WindowsIdentity is built from identity.Name, which that constructor takes as a user
        /// principal name, so the name must be in that form.
        /// </summary>
        public static bool IsUserAppAdmin(IIdentity identity)
        {
            WindowsIdentity myWI = null;
            try
            {
                myWI = (WindowsIdentity)identity;
            }
            catch (Exception)
            {
                // Not all operations (asking if user is member of role) in a ws service 
                // get windowsident, so we have to make them by name.
                myWI = new WindowsIdentity(identity.Name);
            }
            return UnsafeUtilities.IsUserMachineAdmin(myWI);
        }
      
        public static void DeleteDomainConfig(string domain)
        {
            GMPDBConnection conn = new GMPDBConnection("DeleteDomainConfig");
            string DeleteValue;
            // Apostrophes in the domain name are doubled to fit the quoted SQL literal.
            DeleteValue = "DELETE FROM dbo.DomainConfig WHERE DomainName = '" + domain.Replace("'", "''") + "'";
            SqlCommand cmd = new SqlCommand(DeleteValue, conn.Connection);
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        /// <summary>
        /// Reads one DomainConfig row. Every output gets a default first: DLGlobal and SGGlobal
        /// types, minName 1, and null, 0 or false for the rest. A missing row returns 30 with those
        /// defaults, and a found row returns 0.
        /// </summary>
        public static int GetDomainInfo(string domain, 
                                         out string dlOrgUnit, 
                                         out int dlMax, 
                                         out GroupType dlGroupType, 
                                         out string dlPrefix, 
                                         out string sgOrgUnit, 
                                         out int sgMax,
                                         out GroupType sgGroupType,
                                         out string sgPrefix,
                                         out bool displayNameSameAsName,
                                         out bool emailSameAsName,
                                         out int minName,
                                         out string mailSuffix,
                                         out int domainFlags)
        {
            int retVal = 0;

            dlOrgUnit = null;
            dlMax = 0;
            dlGroupType = GroupType.DLGlobal;
            dlPrefix = null;

            sgOrgUnit = null;
            sgMax = 0;
            sgGroupType = GroupType.SGGlobal;
            sgPrefix = null;

            displayNameSameAsName = false;
            emailSameAsName = false;
            minName = 1;

            mailSuffix = null;
            domainFlags = 0;

            string getVal;
            GMPDBConnection conn = new GMPDBConnection("GetDomainInfo");
            
            string tmpDomain = domain.Replace("'", "''");

            getVal = "SELECT DLOrgUnit, DLMax, SGOrgUnit, SGMax, DLDefaultType, UseDLPrefix, DLPrefix, SGDefaultType, UseSGPrefix, SGPrefix, EmailSuffix, Flags, DisplayNameSameAsName, EmailSameAsName, NameMin FROM dbo.DomainConfig WHERE (DomainName = '" + tmpDomain + "')";

            SqlCommand cmd = new SqlCommand(getVal, conn.Connection);
            SqlDataReader rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                dlOrgUnit = rdr.GetString(0);
                dlMax = rdr.GetInt32(1);
                sgOrgUnit = rdr.GetString(2);
                sgMax = rdr.GetInt32(3);
                // The default-type columns are read with GetInt64, so they must be bigint. The
                // string columns must be non-NULL, since GetString throws on NULL.
                dlGroupType = (GroupType)rdr.GetInt64(4);
                bool useDLPrefix = rdr.GetBoolean(5);
                // A prefix is returned only when its Use flag is set. SaveDomainInfo sets that
                // flag from whether the prefix is null, so a null prefix comes back as null.
                if (useDLPrefix)
                {
                    dlPrefix = rdr.GetString(6);
                }
                sgGroupType = (GroupType)rdr.GetInt64(7);
                bool useSGPrefix = rdr.GetBoolean(8);
                if (useSGPrefix)
                {
                    sgPrefix = rdr.GetString(9);
                }
                mailSuffix = rdr.GetString(10);
                domainFlags = rdr.GetInt32(11);

                displayNameSameAsName = rdr.GetBoolean(12);
                emailSameAsName = rdr.GetBoolean(13);
                minName = rdr.GetInt32(14);
            }
            else
            {
                retVal = 30;
            }

            conn.Close();
            return retVal;
        }

        /// <summary>
        /// Inserts (create) or updates a DomainConfig row. In a mixed-mode domain, a universal DL
        /// or SG type returns 57 before any SQL runs. Insert returns 23 on success, 64 for a
        /// SqlException with code -2146232060 and 39 for any other SQL error. Update returns 24,
        /// even when no row matches, and lets exceptions propagate.
        /// </summary>
        public static int SaveDomainInfo(bool create, 
                                         string domain, 
                                         string dlOrgUnit, 
                                         string dlMax, 
                                         GroupType dlGroupType, 
                                         string dlPrefix, 
                                         string sgOrgUnit, 
                                         string sgMax,
                                         GroupType sgGroupType,
                                         string sgPrefix,
                                         bool displayNameSameAsName,
                                         bool emailSameAsName,
                                         int minName,
                                         string mailSuffix,
                                         int domainFlags)
        {
            int retVal = 0;
            string tmpDomain = domain.Replace("'", "''");
            string newOrgUnit  = "''";
            string newDLMax = "0";
            
            int useDLPrefix = 0;
            string newDLPrefix = "";

            int useSGPrefix = 0;
            string newSGPrefix = "";
            int nDisplayName = 0;
            int nEmail = 0;

            bool fMixedDomain = false;
            // Only the flag is used; the bool result is ignored, so an unreachable domain counts
            // as not mixed.
            Utilities.IsDomainMixedMode(domain, out fMixedDomain);
            if (fMixedDomain)
            {
                if (dlGroupType == GroupType.DLUniversal ||
                    sgGroupType == GroupType.SGUniversal)
                {
                    retVal = 57;
                    return retVal;
                }
            }

            // Example: dlOrgUnit "" with dlMax "50" stores '' and "0", while dlOrgUnit "OU=Lists"
            // stores 'OU=Lists' and "50". The max values travel as parameters, and a null max is
            // sent as DBNull.
            if (dlOrgUnit != "")
            {
                newOrgUnit = "'" + dlOrgUnit.Replace("'", "''") + "'";
                newDLMax = dlMax;
            }

            string newSgOrgUnit = "''";
            string newSgMax = "0";

            if (sgOrgUnit != "")
            {
                newSgOrgUnit = "'" + sgOrgUnit.Replace("'", "''") + "'";
                newSgMax = sgMax;
            }

            // The enum values are cast to int and then widened to long for the statement text.
            long intDistType = (int)dlGroupType;
            long intSecType = (int)sgGroupType;
            string newMailSuffix = mailSuffix.Replace("'", "''");
            
            // A null prefix is stored as an empty string with its Use flag set to 0.
            if (dlPrefix != null)
            {
                useDLPrefix = 1;
                newDLPrefix = dlPrefix.Replace("'", "''");
            }
            if (sgPrefix != null)
            {
                useSGPrefix = 1;
                newSGPrefix = sgPrefix.Replace("'", "''");
            }
            if (displayNameSameAsName)
            {
                nDisplayName = 1;
            }
            if (emailSameAsName)
            {
                nEmail = 1;
            }
            GMPDBConnection conn = new GMPDBConnection("SaveDomainInfo");
            string UpdateValue;
            SqlCommand cmd;

            if (create)
            {
                UpdateValue = "INSERT dbo.DomainConfig (DomainName, DLOrgUnit, DLMax, DLDefaultType, UseDLPrefix, DLPrefix, SGOrgUnit, SGMax, SGDefaultType, UseSGPrefix, SGPrefix, EmailSuffix, Flags, DisplayNameSameAsName, EmailSameAsName, NameMin) VALUES ('" +

                                tmpDomain + "', " +

                                newOrgUnit + ", " +

                                "@DLMax, " +

                                intDistType + ", " +

                                useDLPrefix + ", '" +

                                newDLPrefix + "', " +

                                newSgOrgUnit + ", " +

                                "@SGMax, " +

                                intSecType + ", " +

                                useSGPrefix + ", '" +

                                newSGPrefix + "', '" +

                                newMailSuffix + "', " +

                                domainFlags + ", " +

                                nDisplayName + ", " +

                                nEmail + ", " +

                                minName + ")";

                // The two max values are the only bound parameters; everything else is
                // concatenated into the statement.
                cmd = new SqlCommand(UpdateValue, conn.Connection);
                cmd.Parameters.AddWithValue("@DLMax", (object)newDLMax ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@SGMax", (object)newSgMax ?? DBNull.Value);
                try
                {
                    cmd.ExecuteNonQuery();
                    retVal = 23;
                }
                catch (SqlException e)
                {
                    ErrorLog.AddErrorLog(e);

                    //-2146232060 is what we get from SQL server 2000
                    //0x80131904 is what we get from SQL server 2005
                    if (-2146232060 == e.ErrorCode)
                    {
                        retVal = 64;
                    }
                    else
                    {
                        retVal = 39;
                    }
                }
            }
            else
            {

                UpdateValue = "UPDATE dbo.DomainConfig SET DLOrgUnit = " + newOrgUnit + ", DLMax = " +

                                "@DLMax, SGOrgUnit = " +

                                newSgOrgUnit + ", SGMax = " +

                                "@SGMax, DLDefaultType = " +

                                intDistType + ", SGDefaultType = " +

                                intSecType + ", UseDLPrefix = " +

                                useDLPrefix + ", DLPrefix = '" +

                                newDLPrefix + "', UseSGPrefix = " +

                                useSGPrefix + ", SGPrefix = '" +

                                newSGPrefix + "', EmailSuffix = '" +

                                newMailSuffix + "', Flags = " +

                                domainFlags + ", DisplayNameSameAsName = " +

                                nDisplayName + ", EmailSameAsName = " +

                                nEmail + ", NameMin = " +

                                minName + " WHERE (DomainName = '" +

                                tmpDomain + "')";

                cmd = new SqlCommand(UpdateValue, conn.Connection);
                cmd.Parameters.AddWithValue("@DLMax", (object)newDLMax ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@SGMax", (object)newSgMax ?? DBNull.Value);
                cmd.ExecuteNonQuery();
                retVal = 24;
            }

            conn.Close();
            return retVal;
        }

        /// <summary>
        /// Wrapper over GetDomainInfo that keeps only the fields needed to create a group and
        /// discards org units, maxima, mail suffix and flags. Its return value is GetDomainInfo's,
        /// 0 or 30.
        /// </summary>
        public static int GetDomainCreateInfo(string domain, 
                                                out GroupType dlGroupType, 
                                                out string dlPrefix, 
                                                out GroupType sgGroupType, 
                                                out string sgPrefix,
                                                out bool displayNameSameAsName,
                                                out bool emailSameAsName,
                                                out int minName)
        {
            string tmpOrgUnit = null;
            int tmpDLMax = 0;
            string tmpSecOrgUnit = null;
            int tmpSecMax = 0;
            string mailSuffix = null;
            int domainFlags = 0;
            int retVal = GetDomainInfo(domain, 
                                        out tmpOrgUnit, 
                                        out tmpDLMax, 
                                        out dlGroupType, 
                                        out dlPrefix, 
                                        out tmpSecOrgUnit, 
                                        out tmpSecMax, 
                                        out sgGroupType, 
                                        out sgPrefix, 
                                        out displayNameSameAsName,
                                        out emailSameAsName,
                                        out minName,
                                        out mailSuffix, 
                                        out domainFlags);
            return retVal;

        }

        /// <summary>
        /// Emits a script block defining functionName(), which focuses the control through
        /// document.all and returns true. Registration is keyed by page type and function name, so
        /// a later call with the same name on the same page type keeps the first control. The false
        /// argument means the block already carries its own script tags.
        /// </summary>
        public static void SetFocusToControl(Page page, 
            String functionName, 
            Control controlToReceiveFocus)
        {
            Type thePageType = page.GetType();
            ClientScriptManager classScriptObj = page.ClientScript;             
            if(!classScriptObj.IsClientScriptBlockRegistered(thePageType, functionName))
            {
                // Create the oBlock of code.  The Single quote is escape character + '(apostrophe).
                // We are creating this in output of this asp page.
                string codeBlock = "<script type=\"text/javascript\"> function " 
                                        + functionName + "() {";

                codeBlock += "document.all('[ControlID]').focus();" 
                              + "return true;}</script>";

                // Add the control's ID (changes every time)
                codeBlock=  codeBlock.Replace("[ControlID]", controlToReceiveFocus.ClientID);

                classScriptObj.RegisterClientScriptBlock(thePageType, 
                                                            functionName, 
                                                            codeBlock,
                                                            false);
            }
        }

        public static void TextboxSetDefaultButton(Page page, TextBox textbox, Control button)
        {
            // Enter (key code 13) clicks the given button and returns false to cancel the
            // browser's default action; other keys return true. Both event.which and event.keyCode
            // are checked to cover both event models.
            string codeBlock = "if(event.which || event.keyCode){if ((event.which == 13) || (event.keyCode == 13)){document.getElementById('" + button.ClientID + "').click();return false;}} else {return true}; ";
            textbox.Attributes.Add("onkeydown", codeBlock);
            return;
        }
        
        /// <summary>
        /// Percent-encodes only '#' and '&amp;', so "R&amp;D#1" becomes "R%26D%231". Other reserved
        /// characters, including '%', pass through unchanged.
        /// </summary>
        public static string EncodeGroupSamName(string groupSamName)
        {
            string temp;
            // IIS doesnt seem to handle the # properly, it gets dropped.
            // .Net never does due to a rule in normalization, too risky
            // to support.
            temp = groupSamName.Replace("#", "%23");
            // IIS doesnt seem to handle the & properly, it gets dropped.
            return temp.Replace("&", "%26");
        }

        /// <summary>
        /// Prefixes each '#' with a backslash, so "Team#2" becomes "Team\#2". No other character
        /// changes.
        /// </summary>
        public static string EscapeGroupName(string groupName)
        {
            string temp = null;
            // IIS eats '#' as the start of a reference.. .Net disallows it
            // in a group's sAMAccountName for security reasons. 
            // Both VS codes ignore a single backwhack as part of the name,
            // so dont make it part of the name.  The fix is that you need
            // to not be generating URL's with the group name in it, but 
            // instead the SID's.  For now this prevents us from having 
            // file not found errors on valid group names.
            temp = groupName.Replace("#", "\\#");
            return temp;
        }

        /// <summary>
        /// Escapes the five characters that are special in an LDAP filter value as a backslash plus
        /// two hex digits, so "a*(b)" becomes "a\2a\28b\29". Each input character is handled once,
        /// so an escape's own backslash is not escaped again. Null is returned unchanged and
        /// appears as empty text when concatenated into a filter.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Binds serverless through the domain's FQDN. DirectoryEntry does not contact the server
        /// until first use, so errors from a bad or unreachable domain appear later at FindOne or
        /// at property reads.
        /// </summary>
        public static DirectoryEntry GetDirectoryEntryFromDomainFlatName(string flatName)
        {
            string dom = UnsafeUtilities.GetFQDNDomainName(flatName);
            string ldapPath = "LDAP://" + dom;
            DirectoryEntry root = new DirectoryEntry(ldapPath);
            return root;
        }
        
        // see if the app admin wants extra logging.
        public static bool CheckIfWeShouldLog(string accountName)
        {
            // Returns true only when the LogFilter value under HKLM Software\Alvoza\GMP equals
            // accountName, ignoring case. CreateSubKey opens each key for writing and creates it
            // if missing, so this needs write access to HKLM. A missing value leaves defUser null,
            // Equals then throws, and the catch returns false, as it does for any other failure.
            try
            {
                RegistryKey softwareKey = Registry.LocalMachine.CreateSubKey("Software");
                RegistryKey alvozaKey = softwareKey.CreateSubKey("Alvoza");
                RegistryKey gmpKey = alvozaKey.CreateSubKey("GMP");

                string defUser = (string)gmpKey.GetValue("LogFilter");
                if (defUser.Equals(accountName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the INSTALL string read-only. A missing key gives tick zero, while a missing or
        /// unparsable value lets DateTime.Parse throw to the caller. Parse uses the current
        /// culture's formats.
        /// </summary>
        static private DateTime GetInstallationTime()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Alvoza\GMP",
                                                               RegistryKeyPermissionCheck.ReadSubTree);

            if (key == null)
            {
                return new DateTime(0);
            }
            string installationTime = (string)key.GetValue("INSTALL");
            DateTime retr = DateTime.Parse(installationTime);
            return retr;
        }

        public static bool IsEvaluationOver()
        {
            DateTime installDate = Utilities.GetInstallationTime();          


            // The evaluation period is 90 days from the recorded installation time.
            installDate = installDate.AddDays(90.0);

            DateTime now = DateTime.UtcNow;


            // DateTime comparison looks only at ticks and ignores Kind, so the parsed time is
            // compared with UTC now as if it were UTC. With no registry key, the start is tick
            // zero and the period counts as over.
            if (now > installDate)
            {
                return true;
            }

            return false;
        }

        // for debugging
        public static void ShowRolesForUserInErrorLog(string userName)
        {
            
            // Writes one log entry listing the roles from S4URoleProvider: roles "A" and "B" for
            // user "x" give "user = x\nRole 0 - A\nRole 1 - B". A null roles array throws at
            // Length.
            string[] roles = null;
            string message = "user = " + userName;

            S4URoleProvider theRoleProvider = new S4URoleProvider();

            roles = theRoleProvider.GetRolesForUser(userName);

            for (int i = 0; i < roles.Length; i++)
            {
                message = message + "\nRole " + i + " - " + roles[i];
            }

            ErrorLog.AddErrorLog("ShowRolesForUserInErrorLog", message);
        }

    }
}
