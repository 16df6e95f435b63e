/*
 * Maps a user to the portal's roles for ASP.NET role management. GetRolesForUser gathers the
 * user's own SID, the SIDs that UserObject.GetExpandedSIDs returns for the user's domain, and the
 * Authenticated Users SID. Then, for each name in GMPRoles, it reads the member SIDs of the local
 * group of that name and keeps the role when any member SID is in the gathered set. Each call
 * reads the groups anew, and every other member of the provider throws NotSupportedException.
 */
using System;
using System.Collections.Specialized;
using System.Web.Security;

namespace Alvoza
{
    /// <summary>
    /// Role provider for the portal: the roles of a user are the GMP local groups of this machine
    /// that hold the user, one of the groups the user belongs to, or Authenticated Users.
    /// </summary>
    public class S4URoleProvider : RoleProvider
    {
        private const string AuthenticatedUsersSid = "S-1-5-11";

        /// <summary>
        /// The result lists roles in this order, since roles are added while walking this array.
        /// </summary>
        private static readonly string[] GMPRoles = { "GMPAdmins", "GMPManageDLs",
            "GMPDLMembers", "GMPManageSGs", "GMPSGMembers", "GMPGroupAdmins" };

        public override string[] GetRolesForUser(string username)
        {
            UserObject user = new UserObject(username);
            StringCollection userSids = new StringCollection();
            // Added so that a role group that holds Authenticated Users grants its role to every
            // user.
            userSids.Add(AuthenticatedUsersSid);
            userSids.Add(user.SID);
            foreach (string sid in user.GetExpandedSIDs(user.Domain))
            {
                userSids.Add(sid);
            }

            StringCollection roles = new StringCollection();
            foreach (string role in GMPRoles)
            {
                StringCollection memberSids =
                    Utilities.GetMemberTextualSidsFromAccountNameForLocalMachineGroup("localhost\\" + role);
                foreach (string memberSid in memberSids)
                {
                    if (userSids.Contains(memberSid))
                    {
                        roles.Add(role);
                        // One matching SID is enough, and the break keeps a role from being added
                        // twice even when several of the user's SIDs are members.
                        break;
                    }
                }
            }

            // An empty array, not null, comes back when the user is in none of the groups.
            string[] result = new string[roles.Count];
            roles.CopyTo(result, 0);
            return result;
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            throw new NotSupportedException();
        }

        public override string ApplicationName
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            throw new NotSupportedException();
        }

        public override void CreateRole(string roleName)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            throw new NotSupportedException();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotSupportedException();
        }

        public override string[] GetAllRoles()
        {
            throw new NotSupportedException();
        }

        public override string[] GetUsersInRole(string roleName)
        {
            throw new NotSupportedException();
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            throw new NotSupportedException();
        }

        public override bool RoleExists(string roleName)
        {
            throw new NotSupportedException();
        }
    }
}
