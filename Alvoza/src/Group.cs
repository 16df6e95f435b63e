/*
 * Represents one directory group and its rows in the management database, and creates, loads,
 * edits, renames, deletes and changes membership for it on behalf of one user. The loading
 * constructors find the group with an LDAP search in InitEntry, then read or seed its dbo.Groups
 * row and take a text snapshot that later serves as the "before" image in the change log. The
 * creating constructors take their defaults from the global config and mark the caller as owner,
 * and Save then writes the new object. Before most changes the caller's rights are resolved once
 * by CheckUserForOwnership and cached in the _UserChecked and _Is* fields. Edits to an existing
 * group's attributes and ACL bind through GetFreshEntry to the domain controller held in
 * dbo.GroupDCCache. Changes are logged through LogEntry and mailed to the owner and co-owners, and
 * dbo.Groups and dbo.CoOwners rows are looked up by _Domain + "\" + _GroupSid.
 */
using System;
using System.Text;
using System.DirectoryServices;
using System.Web;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Web.Security;
using System.Security.Principal;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Alvoza
{
	public class Group
	{
		public const string SecurityGroupString = "Security Group";
		public const string DistributionListString = "Distribution List";
		public const string SecurityGroupNoOwnerString = "Security Group";
		/// <summary>
		/// Holds the group type. InitEntry casts it from the directory's groupType value, Save
		/// writes it back on creation, and IsDL and the message choices branch on it.
		/// </summary>
		private GroupType _Type = GroupType.SGUniversal;
		/// <summary>
		/// Chooses Save's branch: true creates a new directory object, false updates the loaded one
		/// after an owner check.
		/// </summary>
		private bool _GroupToBeCreated = false;
		#region GroupAttribs
		private string _Name;
		/// <summary>
		/// The name held before the most recent Name assignment. Save replaces it in the DN to
		/// build the renamed DN, and restores it when the new name fails validation.
		/// </summary>
		private string _OldName;
		/// <summary>
		/// Set by the Name setter. IsNameOK validates only when this is set, and Save renames only
		/// when it is set.
		/// </summary>
		private bool _fNameDirty = false;
		private bool _EmailEnabled = false;
		private string _Email;
		/// <summary>
		/// Holds the domain part of the address including its leading '@'. The full address is
		/// always _Email + _EmailSuffix.
		/// </summary>
		private string _EmailSuffix;
		/// <summary>
		/// Set by the Email setter or when the email follows the name. IsEmailOK validates, and
		/// Save writes mail and mailNickname, only when it is set.
		/// </summary>
		private bool _fEmailDirty = false;
		private string _Owner;
		private string _DN;
		private string _Domain;
		private string _SamName;
		private string _AccountName;
		private string _DisplayName;
		private string _Description;
		/// <summary>
		/// Textual SID without a domain. The database key is formed as _Domain + "\" + _GroupSid.
		/// </summary>
		private string _GroupSid;
		/// <summary>
		/// The entry returned by InitEntry's search. It is read for attributes and for managedBy in
		/// the ownership check, while writes bind a new entry through GetFreshEntry.
		/// </summary>
		private DirectoryEntry _Entry;
		private bool _fAllowMembersToRemove = true;
		private bool _fNotifyOwnersOfMembershipChanges = true;
		private MembershipEditMode _EditMode = MembershipEditMode.SelfService;
		#endregion
		/// <summary>
		/// Text image of the group taken when it is loaded, with quotes already doubled. Save logs
		/// it as the state before a change.
		/// </summary>
		private string _Snapshot;

		/// <summary>
		/// When set, its length is skipped before the minimum length check in IsNameOK.
		/// </summary>
		private string _Prefix = null;
		private bool _DisplayNameSameAsName = false;
		private bool _EmailSameAsName = false;
		private int _MinimumNameLength = 0;
		/// <summary>
		/// Server name used in LDAP paths. InitEntry and each GetFreshEntry call refresh it from
		/// GetDCCache, and the creation path in Save sets it from GetDC.
		/// </summary>
		private string _DomainController;
		private bool _NoGroupsAsMembers = false;
		private bool _DontShowOptionToDisallowRequests = false;
		/// <summary>
		/// When the email follows the name, illegal characters are stripped instead of rejected if
		/// this is true.
		/// </summary>
		private bool _RemoveIllegalEmailChars = false;
		private bool _ShowOutlookModify = false;
		private bool _DefaultOutlookModifyChecked = false;
		private bool _AllowManageWithOutlook = false;
		private bool _DontShowChangeMembershipChoice = false;

		/// <summary>
		/// Exch2007 makes Save call SaveExch2007 and widens the set of characters
		/// CheckEmailForBadChars rejects.
		/// </summary>
		private Config.ExchangeVersion _ExchVer = Config.ExchangeVersion.Exch2003;

		#region Class Attributes
		private UserObject _User;
		/// <summary>
		/// Set once CheckUserForOwnership has reached a result. The _Is* flags below hold meaning
		/// only after it is true, and later checks reuse them without querying again.
		/// </summary>
		private bool _UserChecked = false;
		private bool _IsOwner = false;
		private bool _IsCoOwner = false;
		private bool _IsDomainAdmin = false;
		private bool _IsHelpServices = false;
		/// <summary>
		/// With CoOwnersFullRights a user listed in dbo.CoOwners counts as an owner, otherwise only
		/// as a co-owner.
		/// </summary>
		private CoOwnerRights _CoOwnerRights = CoOwnerRights.CoOwnersFullRights;
		#endregion
		#region Support for Delivery Reports
		private DeliveryReport _DeliveryReport = DeliveryReport.None;
		/// <summary>
		/// Set only when the DeliveryReport setter receives a different value. Save's update path
		/// writes the report attributes only when it is set.
		/// </summary>
		private bool _fDeliveryReportDirty = false;
		#endregion

		/// <summary>
		/// Reads the global configuration but keeps only the Exchange version and the UI switches.
		/// Edit mode, co-owner rights, member removal and delivery report go to discarded
		/// variables, so a loaded group keeps the field defaults until InitGroup reads its database
		/// row.
		/// </summary>
		private void GetDefaultConfig()
		{
			string configDefaultDomain;
			MembershipEditMode dummyEditMode;
			CoOwnerRights dummyCoOwnerRights;
			bool dummyAllowMembersToRemove;
			bool dummyShowReports;
			DeliveryReport dummyDeliveryReport;
			string dummyDefaultDomain;
			string dummyDLDefaultOU;
			string dummyDLDefaultManagedBy;
			Config.GetGlobalConfig(
				out configDefaultDomain,
				out dummyEditMode,
				out dummyCoOwnerRights,
				out dummyAllowMembersToRemove,
				out dummyShowReports,
				out dummyDeliveryReport,
				out _ExchVer,
				out _NoGroupsAsMembers,
				out _DontShowOptionToDisallowRequests,
				out dummyDefaultDomain,
				out dummyDLDefaultOU,
				out _RemoveIllegalEmailChars
				, out dummyDLDefaultManagedBy
				, out _ShowOutlookModify
				, out _DefaultOutlookModifyChecked
				, out _DontShowChangeMembershipChoice
				);
		}
		#region Constructors
		/// <summary>
		/// Builds an instance with configuration only. No group is bound, so Name, DN and GroupSid
		/// stay null.
		/// </summary>
		public Group()
		{
			GetDefaultConfig();
		}

		/// <summary>
		/// Prepares an instance for a group that does not exist yet. Unlike GetDefaultConfig it
		/// keeps the global edit mode, co-owner rights, removal and delivery report settings as the
		/// new group's defaults. The caller fills in name, type and the other attributes, then sets
		/// GroupToBeCreated and calls Save.
		/// </summary>
		private void CreateGroup(string groupDomain, UserObject user)
		{
			// Get the defaults from the configuration database.
			string dummyDefaultDomain;
			bool dummyShowReports = false;
			string dummyDLDefaultOU;
			string dummyDLDefaultManagedBy;
			Config.GetGlobalConfig(
				out dummyDefaultDomain,
				out _EditMode,
				out _CoOwnerRights,
				out _fAllowMembersToRemove,
				out dummyShowReports,
				out _DeliveryReport,
				out _ExchVer,
				out _NoGroupsAsMembers,
				out _DontShowOptionToDisallowRequests,
				out dummyDefaultDomain,
				out dummyDLDefaultOU,
				out _RemoveIllegalEmailChars
				, out dummyDLDefaultManagedBy
				, out _ShowOutlookModify
				, out _DefaultOutlookModifyChecked
				, out _DontShowChangeMembershipChoice
				);
			_Domain = groupDomain;
			// We initialize only these two attributes.
			// The others must be assigned to this class by the calling method.
			_User = user;
			// The creating user's DN becomes the owner that Save writes to managedBy.
			_Owner = _User.DN;
			// Since we've just created a new group, we know that the user is the owner.
			// We can bypass further checks.
			_UserChecked = true;
			_IsOwner = true;
			// A new group starts with the configured default for the Outlook management option.
			_AllowManageWithOutlook = _DefaultOutlookModifyChecked;
		}

		public Group(string groupDomain, UserObject user)
		{
			CreateGroup(groupDomain, user);
		}

		/// <summary>
		/// Resolves the creator from name and domain into a UserObject, then follows the same path
		/// as the constructor above.
		/// </summary>
		public Group(string groupDomain, string userName, string userDomain)
		{
			UserObject user = new UserObject(userName, userDomain);
			CreateGroup(groupDomain, user);
		}

		#region DC Cache
		/// <summary>
		/// Removes cache rows whose expiry is earlier than now. The time is written in the sortable
		/// "s" pattern (yyyy-MM-ddTHH:mm:ss) in UTC, the same form SaveDcCacheEntry stores.
		/// </summary>
		private static void DeleteDCCacheEntries(GMPDBConnection connection)
		{
			DateTime expiration = DateTime.UtcNow;
			string deleteCommand =
				"DELETE FROM dbo.GroupDCCache WHERE Expiration < '" +
				expiration.ToString("s") + "';";
			SqlCommand sqlDeleteCommand = new SqlCommand(deleteCommand, connection.Connection);
			sqlDeleteCommand.ExecuteNonQuery();
		}
		/// <summary>
		/// Returns the domain controller recorded for this group and domain, or a controller from
		/// GetDC when no live row exists. Expired rows are purged first, so a stale row is never
		/// returned. On any exception it returns whatever was found before the failure, which is
		/// null when the lookup had not yet completed.
		/// </summary>
		public static string GetDCCache(string groupName, string groupDomain)
		{
			string cachedDC = null;
			// Delete old entries while we're here
			GMPDBConnection connection = new GMPDBConnection("GetDCCache");
			try
			{
				DeleteDCCacheEntries(connection);
				string query =
					"SELECT DomainController FROM dbo.GroupDCCache WHERE " +
					"(GroupName = @GroupName) AND " +
					"(GroupDomain = @GroupDomain);";
				SqlCommand sqlCommand = new SqlCommand(query, connection.Connection);
				sqlCommand.Parameters.AddWithValue("@GroupName", groupName);
				sqlCommand.Parameters.AddWithValue("@GroupDomain", groupDomain);
				SqlDataReader reader = sqlCommand.ExecuteReader();
				if (reader.Read())
				{
					cachedDC = reader.GetString(0);
				}
				// The connection is closed before the GetDC fallback, so no database connection
				// stays open during the directory lookup.
				connection.Close();
				if (cachedDC == null)
				{
					cachedDC = UnsafeUtilities.GetDC(groupDomain);
				}
			}
			catch (Exception)
			{
				connection.Close();
			}
			return cachedDC;
		}

		/// <summary>
		/// Records which domain controller this group was last written through, so later reads in
		/// GetDCCache go to the same server. fJustCreated is stored as 1 or 0 in JustCreated.
		/// </summary>
		public void SaveDcCacheEntry(bool fJustCreated)
		{
			int numCreated = 0;
			if (fJustCreated)
				numCreated = 1;
			// Converts the owner DN to a SAM-style account name and then to a textual SID. When
			// that fails the OwnerSid column receives an empty string instead of null.
			string ownerName = UnsafeUtilities.GetNewName(_Owner,
				NameType.FullyQualifiedDN,
				NameType.SamCompatible);
			string textualSid = Utilities.GetTextualSidFromAccountName(ownerName);
			DateTime expireTime = UnsafeUtilities.GetCacheExpirationTime();

			GMPDBConnection connection = new GMPDBConnection("SaveDcCacheEntry");
			DeleteDCCacheEntries(connection);

			string insertCommand =
				"INSERT dbo.GroupDCCache (OwnerSid, GroupSid, GroupName, GroupDomain, DomainController, JustCreated, " +
				"Expiration) VALUES (@OwnerSid, @GroupSid, @GroupName, @GroupDomain, @DomainController, " +
				"@JustCreated, @Expiration);";
			SqlCommand sqlInsertCommand = new SqlCommand(insertCommand, connection.Connection);
			sqlInsertCommand.Parameters.AddWithValue("@OwnerSid", (object)textualSid ?? String.Empty);
			// Uses the same "domain\SID" form that the dbo.Groups and dbo.CoOwners lookups use.
			sqlInsertCommand.Parameters.AddWithValue("@GroupSid", _Domain + "\\" + _GroupSid);
			sqlInsertCommand.Parameters.AddWithValue("@GroupName", _Name);
			sqlInsertCommand.Parameters.AddWithValue("@GroupDomain", _Domain);
			sqlInsertCommand.Parameters.AddWithValue("@DomainController", _DomainController);
			sqlInsertCommand.Parameters.AddWithValue("@JustCreated", numCreated);
			// Expiry comes from UnsafeUtilities.GetCacheExpirationTime and is written in the same
			// "s" pattern that DeleteDCCacheEntries compares against.
			sqlInsertCommand.Parameters.AddWithValue("@Expiration", expireTime.ToString("s"));
			sqlInsertCommand.ExecuteNonQuery();
			connection.Close();
		}
		#endregion
		/// <summary>
		/// Escapes the characters that have meaning inside an LDAP filter value, so a name is
		/// matched literally. For example, "Sales(EU)*" becomes "Sales\28EU\29\2a". Null passes
		/// through as null.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (value == null)
				return null;
			StringBuilder escaped = new StringBuilder();
			foreach (char ch in value)
			{
				switch (ch)
				{
					case '\\': escaped.Append("\\5c"); break;
					case '*': escaped.Append("\\2a"); break;
					case '(': escaped.Append("\\28"); break;
					case ')': escaped.Append("\\29"); break;
					case '\0': escaped.Append("\\00"); break;
					default: escaped.Append(ch); break;
				}
			}
			return escaped.ToString();
		}

		/// <summary>
		/// Finds the group in the directory by sAMAccountName or name and loads its core attributes
		/// into the fields. It returns false on a null name or domain, or when the search finds
		/// nothing; a failed search is logged with the DC and the query.
		/// </summary>
		private bool InitEntry(string groupName, string groupDomain, UserObject user)
		{
			if (groupDomain == null || groupName == null)
				return false;
			// The domain name must be assigned before the LDAP string is created
			// when GetDirectoryEntryFromName() method is called.
			_Domain = groupDomain;
			// Assign the user that created the group.
			_User = user;

			string safeGroupName = EscapeLdapFilterValue(groupName);
			// The filter matches either the SAM name or the name attribute, so callers may pass
			// either one.
			string query =
				"(&(objectCategory=group)(objectClass=group)" +
				"(|(sAMAccountName=" + safeGroupName + ")(name=" + safeGroupName + ")))";
			string ldapPath;
			DirectoryEntry adGroup = null;
			DirectorySearcher searcher = null;
			SearchResult result = null;

			// The DC is taken from the cache before searching, so a group that was just created or
			// renamed is looked up on the server it was written to.
			_DomainController = GetDCCache(groupName, _Domain);
			int flags = Config.GetDomainFlags(_Domain);
			// With RestrictManagement the search is confined to the configured group OUs. Groups
			// outside them are not found, so InitEntry returns false for them.
			if ((flags & (int)DomainFlags.RestrictManagement) != 0)
			{
				string sgOU = Config.GetGroupOU(_Domain, GroupType.SGUniversal);
				string dlOU = Config.GetGroupOU(_Domain, GroupType.DLUniversal);
				string ou = null;
				// When the security-group and distribution-list OUs are the same (ignoring case),
				// that one OU is searched once.
				if (sgOU != null && sgOU.Equals(dlOU, StringComparison.InvariantCultureIgnoreCase))
				{
					ou = Utilities.GetObjectDN(sgOU, _Domain, "organizationalUnit");
					ldapPath = "LDAP://" + _DomainController + "/" + ou;
					adGroup = new DirectoryEntry(ldapPath);
					searcher = new DirectorySearcher(adGroup, query);
					result = searcher.FindOne();
				}
				else
				{
					// Otherwise the distribution-list OU is searched first. A null or empty OU is
					// skipped and the result is treated as not found.
					if (dlOU != null && "" != dlOU)
					{
						ou = Utilities.GetObjectDN(dlOU, _Domain, "organizationalUnit");
						ldapPath = "LDAP://" + _DomainController + "/" + ou;
						adGroup = new DirectoryEntry(ldapPath);
						searcher = new DirectorySearcher(adGroup, query);
						result = searcher.FindOne();
					}
					else
						result = null;
					// The security-group OU is searched only when the first search found nothing.
					if (result == null)
					{
						if (sgOU != null && "" != sgOU)
						{
							ou = Utilities.GetObjectDN(sgOU, _Domain, "organizationalUnit");
							ldapPath = "LDAP://" + _DomainController + "/" + ou;
							adGroup = new DirectoryEntry(ldapPath);
							searcher = new DirectorySearcher(adGroup, query);
							result = searcher.FindOne();
						}
					}
				}
			}
			else
			{
				// Without the restriction the search starts from the server's default root and
				// covers the whole domain.
				ldapPath = "LDAP://" + _DomainController;
				adGroup = new DirectoryEntry(ldapPath);
				searcher = new DirectorySearcher(adGroup, query);
				result = searcher.FindOne();
			}
			if (result == null)
			{
				string desc =
					"Group = " + groupDomain + "\\" + groupName + "\n" +
					"DC = " + _DomainController + "\n" +
					"Query = " + query;
				ErrorLog.AddErrorLog("Init Entry No Group", desc);
				return false;
			}
			_Entry = result.GetDirectoryEntry();
			// Now cast the object as an Active Directory group.
			_Name = (string)_Entry.Properties["name"][0];
			_DN = (string)_Entry.Properties["distinguishedName"][0];
			if (_Entry.Properties.Contains("managedBy"))
				_Owner = (string)_Entry.Properties["managedBy"][0];
			// The directory's integer groupType is cast straight to the GroupType enum, so
			// unlisted values show as "Unknown" in the snapshot.
			_Type = (GroupType)_Entry.Properties["groupType"][0];
			_SamName = (string)_Entry.Properties["sAMAccountName"][0];
			// Forms "DOMAIN\samName", which is the account name used in the log entries and the
			// recently deleted table.
			_AccountName = _Domain + "\\" + _SamName;
			// objectSid is read as raw bytes and converted to the textual SID used in the database
			// keys.
			byte[] ba = (byte[])result.GetDirectoryEntry().Properties["objectSid"][0];
			_GroupSid = UnsafeUtilities.GetTextualSid(ba);

			bool toOwner = false;
			if (_Entry.Properties.Contains("reportToOwner"))
				toOwner = (bool)this._Entry.Properties["reportToOwner"][0];
			bool toCreator = false;
			if (_Entry.Properties.Contains("reportToOriginator"))
				toCreator = (bool)this._Entry.Properties["reportToOriginator"][0];
			// reportToOwner takes precedence. When both attributes are true, the report goes to
			// the owner.
			if (toOwner)
				_DeliveryReport = DeliveryReport.ToOwner;
			else if (toCreator)
				_DeliveryReport = DeliveryReport.ToOriginator;
			else
				_DeliveryReport = DeliveryReport.None;
			// The Exchange version is re-read here, so a rename inside Save keeps it current.
			_ExchVer = Config.GetExchangeVersion();

			return true;
		}

		/// <summary>
		/// Loads an existing group. It finds the directory object, then reads its database row or
		/// creates one, splits out the email, records the snapshot and, for a first-time
		/// registration, logs it.
		/// </summary>
		private void InitGroup(
			string groupName,
			string groupDomain,
			UserObject user)
		{
			bool fInserted = false;
			// A failed lookup leaves _Name null, which is how callers of the constructor can tell
			// the group was not loaded.
			if (!InitEntry(groupName, groupDomain, user))
			{
				ErrorLog.AddErrorLog("Init Entry Failed", "Group = " + groupDomain + "\\" + groupName);
				_Name = null;
				return;
			}

			string safeGroupSid;
			safeGroupSid =
				_Domain + "\\" +
				_GroupSid;
			// Single quotes are doubled because the key is embedded in SQL string literals below.
			safeGroupSid = safeGroupSid.Replace("'", "''");

			GMPDBConnection connection = new GMPDBConnection("InitGroup");
			string queryForExtraAttribs =
				"SELECT EditMode, Description, CoOwnerRights, Flags, AllowOutlookModify FROM dbo.Groups " +
				"WHERE (GroupSid = '" + safeGroupSid + "')";
			SqlCommand sqlCommand = new SqlCommand(queryForExtraAttribs, connection.Connection);
			SqlDataReader reader = sqlCommand.ExecuteReader();
			// An existing row overrides the defaults. Flags bit AllowMembersToRemove enables
			// removal requests, and bit TurnOffMembershipChangeNotifications disables owner
			// notification.
			if (reader.Read())
			{
				_EditMode = (MembershipEditMode)reader.GetInt32(0);
				_Description = reader.GetString(1);
				_CoOwnerRights = (CoOwnerRights)reader.GetInt32(2);
				if ((reader.GetInt32(3) & (int)GroupFlags.AllowMembersToRemove) == 0)
					_fAllowMembersToRemove = false;
				else
					_fAllowMembersToRemove = true;
				if ((reader.GetInt32(3) & (int)GroupFlags.TurnOffMembershipChangeNotifications) == 0)
					_fNotifyOwnersOfMembershipChanges = true;
				else
					_fNotifyOwnersOfMembershipChanges = false;
				// The read of AllowOutlookModify is wrapped so that a value GetInt32 cannot read
				// leaves _AllowManageWithOutlook false instead of failing the load.
				try
				{
					_AllowManageWithOutlook = false;
					if (reader.GetInt32(4) != 0) _AllowManageWithOutlook = true;
				}
				catch { }
				reader.Close();
			}
			else
			{
				// The reader must be closed before the INSERT runs on the same connection, since a
				// SqlConnection cannot run a second command while a reader is open on it.
				reader.Close();

				// The new row takes the field defaults, because GetDefaultConfig did not load the
				// global edit mode or rights. With the initializers this gives SelfService,
				// CoOwnersFullRights and flags containing only AllowMembersToRemove.
				int flags = 0;
				if (_fAllowMembersToRemove)
					flags |= (int)GroupFlags.AllowMembersToRemove;
				if (!_fNotifyOwnersOfMembershipChanges)
					flags |= (int)GroupFlags.TurnOffMembershipChangeNotifications;
				int editMode = (int)_EditMode;
				int coOwnerRights = (int)_CoOwnerRights;
				// The insert leaves out AllowOutlookModify, so that column takes whatever the
				// table provides.
				string insertCommand =
					"INSERT dbo.Groups (GroupSid, EditMode, Description, CoOwnerRights, Flags) VALUES ('" +
					safeGroupSid + "', " + editMode.ToString()
					+ ", '', " + coOwnerRights.ToString() + ", " + flags.ToString() + ")";
				sqlCommand = new SqlCommand(insertCommand, connection.Connection);
				sqlCommand.ExecuteNonQuery();
				fInserted = true;
			}
			connection.Close();

			// Add in other attribs, like email...
			// If the admin hasn't enabled the group to be a mail enabled group (value == null or
			// value == "" and there are no display names specified, null them out.
			if (_Entry.Properties.Contains("mail"))
			{
				// mail is present, so the group counts as mail-enabled even if the split below
				// fails.
				_EmailEnabled = true;
				String email = (string)_Entry.Properties["mail"][0];
				// IMPORTANT: Specify that the email address is fully qualified with the
				// suffix.  We will need this information when we actually fill in the
				// textbox.
				char[] ats = "@".ToCharArray();
				// Splits at the first '@' into at most two parts. The local part goes to _Email
				// and "@" plus the remainder goes to _EmailSuffix, so any later '@' stays in the
				// suffix.
				string[] emails = email.Split(ats, 2);
				if (emails.Length == 2)
				{
					_Email = emails[0];
					_EmailSuffix = "@" + emails[1];
				}
				else
				{
					// A value without '@' is logged and _Email becomes null, while _EmailEnabled
					// stays true.
					ErrorLog.AddErrorLog("InitGroup Mail", "mail property = " + email);
					_Email = null;
				}
			}
			else
				_Email = null;

			// A missing displayName becomes an empty string, so the snapshot still prints a
			// Display Name line.
			if (_Entry.Properties.Contains("displayName"))
				_DisplayName = (string)_Entry.Properties["displayName"][0];
			else
				_DisplayName = "";
			// The snapshot must be taken after every field above is set, because Save later logs
			// it as the state before the change.
			this._Snapshot = GetSnapshot();

			// Log the addition
			if (fInserted)
			{
				// Runs only when this load inserted the group's row, that is, the first time the
				// group is registered.
				long id = 0;

				// Clean-out the entry for this group from the recently deleted table
				// if it exists.  We don't want people to be able to up a group
				// that has been deleted within the past X time.
				DeleteRecentlyDeletedEntry(this._AccountName);

				string actionDesc =
					"The group information follows:\n" + _Snapshot;
				LogEntry.AddLogEntry(
					this._AccountName, this._User.Name, this._User.Domain,
					this._User.Name, this._User.Domain, actionDesc,
					LogEntryActionType.AddedExistingGroup, out id);
			}
		}

		/// <summary>
		/// Loads an existing group for the given user. If the group is not found, Name is null
		/// afterwards.
		/// </summary>
		public Group(
			string groupName,
			string groupDomain,
			UserObject user)
		{
			GetDefaultConfig();
			InitGroup(groupName, groupDomain, user);
		}

		/// <summary>
		/// Same as the constructor above, but first builds the UserObject from name and domain.
		/// </summary>
		public Group(
			string groupName,
			string groupDomain,
			string userName,
			string userDomain)
		{
			GetDefaultConfig();
			UserObject user = new UserObject(userName, userDomain);
			InitGroup(groupName, groupDomain, user);
		}
		#endregion

		#region Snapshot
		/// <summary>
		/// Builds a tab-indented, newline-separated description of the group's settings for the
		/// change log. It starts from null, which concatenation treats as empty. Lines for email,
		/// display name, description and owner appear only when those values are present.
		/// </summary>
		private string GetSnapshot()
		{
			string snapshot = null;

			snapshot = snapshot + "\tName             : " + _Name + "\n";
			snapshot = snapshot + "\tDomain           : " + _Domain + "\n";
			snapshot = snapshot + "\tType             : ";
			if (_Type == GroupType.SGBuiltIn)
				snapshot = snapshot + "Built In";
			else if (_Type == GroupType.SGDomainLocal)
				snapshot = snapshot + "Domain Local Security Group";
			else if (_Type == GroupType.SGGlobal)
				snapshot = snapshot + "Global Security Group";
			else if (_Type == GroupType.SGUniversal)
				snapshot = snapshot + "Universal Security Group";
			else if (_Type == GroupType.DLDomainLocal)
				snapshot = snapshot + "Domain Local Distribution List";
			else if (_Type == GroupType.DLGlobal)
				snapshot = snapshot + "Global Distribution List";
			else if (_Type == GroupType.DLUniversal)
				snapshot = snapshot + "Universal Distribution List";
			else
				snapshot = snapshot + "Unknown";
			snapshot = snapshot + "\n";
			if (_Email != null && _EmailEnabled)
				snapshot = snapshot + "\tEmail Address    : " + this._Email + this._EmailSuffix + "\n";
			if (_DisplayName != null)
				snapshot = snapshot + "\tDisplay Name     : " + this._DisplayName + "\n";
			if (_Description != null)
				snapshot = snapshot + "\tDescription      : " + this._Description + "\n";
			// The owner DN is converted to a SAM account name and then to its common name, so the
			// log shows a readable name rather than a DN.
			if (_Owner != null)
			{
				string acctName =
					UnsafeUtilities.GetNewName(_Owner, NameType.FullyQualifiedDN, NameType.SamCompatible);
				string cn = Utilities.GetCommonNameFromAccountName(acctName);
				snapshot = snapshot + "\tOwner            : " + cn + "\n";
			}
			snapshot = snapshot + "\tMember Edit Mode : ";
			if (_EditMode == MembershipEditMode.SelfService)
				snapshot = snapshot + "Self Service";
			else if (_EditMode == MembershipEditMode.OwnerNotified)
				snapshot = snapshot + "Owner Notified";
			else if (_EditMode == MembershipEditMode.OwnerApprovalRequired)
				snapshot = snapshot + "Owner Approval Required";
			else
				snapshot = snapshot + "Unknown";
			snapshot = snapshot + "\n";
			if (_CoOwnerRights == CoOwnerRights.CoOwnersFullRights)
				snapshot = snapshot + "\tCoOwners have full rights to change the group.\n";
			else
				snapshot = snapshot + "\tCoOwners have rights only to change the group membership.\n";
			if (_fAllowMembersToRemove)
				snapshot = snapshot + "\tMembers will be able to request removal from the group.\n";
			else
				snapshot = snapshot + "\tMembers will NOT be able to request removal from the group.\n";
			if (_fNotifyOwnersOfMembershipChanges)
				snapshot = snapshot + "\tOwners and CoOwners will be notified of changes to group membership.\n";
			else
				snapshot = snapshot + "\tOwners and CoOwners will NOT be notified of changes to group membership.\n";
			if (_DeliveryReport == DeliveryReport.ToOwner)
				snapshot = snapshot + "\tDeliver reports to owner.\n";
			else if (_DeliveryReport == DeliveryReport.ToOriginator)
				snapshot = snapshot + "\tDeliver reports to originator.\n";
			else
				snapshot = snapshot + "\tDon't deliver reports.\n";

			// Quotes are doubled, for example "O'Neil" becomes "O''Neil", so the text can go into
			// a SQL literal. Every caller receives the doubled form.
			snapshot = snapshot.Replace("'", "''");
			return snapshot;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Binds a new entry to this group's DN on the cached domain controller and updates
		/// _DomainController as a side effect. It relies on _Name, _Domain and _DN being set.
		/// </summary>
		private System.DirectoryServices.DirectoryEntry GetFreshEntry()
		{
			_DomainController = GetDCCache(_Name, _Domain);
			string ldapString = "LDAP://" + _DomainController + "/" + _DN;
			DirectoryEntry adGroup = new DirectoryEntry(ldapString);
			return adGroup;
		}
		#endregion
		#region Public Properties
		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				// Each assignment marks the name dirty and moves the current name into _OldName.
				// After "A" is set to "B" and then to "C", _OldName holds "B".
				_fNameDirty = true;
				// Save the old Name
				if (_Name != null)
					_OldName = _Name;
				_Name = value;
			}
		}

		public bool NameIsDirty { get { return _fNameDirty; } }

		public string DN
		{
			get { return _DN; }
		}
		public string SamName
		{
			get { return _SamName; }
		}
		public string AccountName
		{
			get { return _AccountName; }
		}
		private string Snapshot
		{
			get { return _Snapshot; }
			set { _Snapshot = value; }
		}
		public string Email
		{
			get
			{
				return _Email;
			}
			set
			{
				// Ignore case to allow updating case for group name to email address
				if (_Email == null || !_Email.Equals(value, StringComparison.InvariantCultureIgnoreCase))
				{
					// Only a value that differs from the current one ignoring case is stored and
					// marked dirty. A change of letter case alone, such as "sales" to "Sales",
					// leaves both _Email and the dirty flag unchanged.
					_fEmailDirty = true;
					_Email = value;
				}
			}
		}
		public DirectoryEntry Entry { get { return _Entry; } }
		public bool EmailEnabled
		{
			get { return _EmailEnabled; }
			set { _EmailEnabled = value; }
		}
		#region Get/Set COOwnerRights, AllowMembersToRemove, NotifyOwnersOfMembership Changes
		public string Owner
		{
			get { return _Owner; }
			set { _Owner = value; }
		}
		public CoOwnerRights CoOwnerRights
		{
			get { return _CoOwnerRights; }
			set { _CoOwnerRights = value; }
		}
		public bool AllowMembersToRemove
		{
			get { return _fAllowMembersToRemove; }
			set { _fAllowMembersToRemove = value; }
		}
		public bool NotifyOwnersOfMembershipChanges
		{
			get { return this._fNotifyOwnersOfMembershipChanges; }
			set { this._fNotifyOwnersOfMembershipChanges = value; }
		}
		public DeliveryReport DeliveryReport
		{
			get { return _DeliveryReport; }
			set
			{
				// Assigning the value it already holds does not mark it dirty, so Save rewrites
				// the report attributes only on a real change.
				if (_DeliveryReport != value)
				{
					_DeliveryReport = value;
					_fDeliveryReportDirty = true;
				}
			}
		}
		#endregion
		public bool GroupToBeCreated
		{
			get { return _GroupToBeCreated; }
			set { _GroupToBeCreated = value; }
		}

		public GroupType Type
		{
			get { return _Type; }
			set { _Type = value; }
		}
		public MembershipEditMode EditMode
		{
			get { return _EditMode; }
			set { _EditMode = value; }
		}
		public string DisplayName
		{
			get { return _DisplayName; }
			set { _DisplayName = value; }
		}
		public string EmailSuffix
		{
			get { return _EmailSuffix; }
			set { _EmailSuffix = value; }
		}
		public string Description
		{
			get { return _Description; }
			set { _Description = value; }
		}
		public string Domain
		{
			get
			{
				// A null domain is returned as an empty string.
				if (String.IsNullOrEmpty(_Domain))
					return String.Empty;
				else
					return _Domain;
			}
			set { _Domain = value; }
		}
		public string GroupSid { get { return _GroupSid; } }
		#region Get/Set Prefix, DisplayNameSameAsNameAbove, EmailAddressSameAsNameAbove, MinimumNameLength, DomainController
		public string Prefix
		{
			get { return _Prefix; }
			set { _Prefix = value; }
		}
		/// <summary>
		/// Minimum number of characters the name must have after the prefix is removed, as checked
		/// by IsNameOK. The default of 0 accepts any length.
		/// </summary>
		public int MinimumNameLength
		{
			get { return _MinimumNameLength; }
			set { _MinimumNameLength = value; }
		}
		public bool DisplayNameSameAsName
		{
			get { return _DisplayNameSameAsName; }
			set { _DisplayNameSameAsName = value; }
		}
		public bool EmailSameAsName
		{
			get { return _EmailSameAsName; }
			set { _EmailSameAsName = value; }
		}
		public string DomainController
		{
			// Read-only outside the class. It is set by InitEntry, GetFreshEntry and Save's
			// creation path.
			get { return _DomainController; }
		}
		#endregion
		public bool NoGroupsAsMembers { get { return _NoGroupsAsMembers; } }
		public bool DontShowOptionToDisallowRequests { get { return _DontShowOptionToDisallowRequests; } }
		#region Get/Set ShowOutlookModify, DefaultOutlookModifyChecked
		public bool ShowOutlookModify { get { return _ShowOutlookModify; } }
		public bool DefaultOutlookModifyChecked { get { return _DefaultOutlookModifyChecked; } }
		public bool AllowManageWithOutlook { get { return _AllowManageWithOutlook; } set { _AllowManageWithOutlook = value; } }
		#endregion
		public bool DontShowChangeMembershipChoice { get { return _DontShowChangeMembershipChoice; } }
		#endregion
		#region Public Utility Methods
		/// <summary>
		/// True only for the three distribution list types, and false for every security type
		/// including built-in.
		/// </summary>
		public bool IsDL()
		{
			if (_Type == GroupType.DLDomainLocal ||
				_Type == GroupType.DLGlobal ||
				_Type == GroupType.DLUniversal)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Returns true when managedBy equals, ignoring case, any DN in the user's expanded DN list
		/// for this domain.
		/// </summary>
		private bool IsManagedByOwner(string managedBy)
		{
			bool fIsOwner = false;
			StringCollection dns = _User.GetExpandedDNs(_Domain);
			foreach (String dn in dns)
			{
				if (managedBy.Equals(dn, StringComparison.InvariantCultureIgnoreCase))
				{
					fIsOwner = true;
					break;
				}
			}
			return fIsOwner;
		}

		/// <summary>
		/// Checks the user's SIDs against the members of the GMPGroupAdmins group on the local
		/// machine, that is, the machine running this code. SIDs are compared exactly.
		/// </summary>
		private bool IsMemberOfGMPGroupAdmins(
			StringCollection userSIDs)
		{
			StringCollection adminSIDs =
				Utilities.GetMemberTextualSidsFromAccountNameForLocalMachineGroup
				(System.Environment.MachineName + "\\GMPGroupAdmins");
			foreach (string userSid in userSIDs)
			{
				foreach (string adminSid in adminSIDs)
				{
					if (userSid.Equals(adminSid))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Decides, once per instance, whether the user is owner, co-owner, domain admin or help
		/// services. The checks run in this order and the first match wins: membership of Domain
		/// Admins or HelpServicesGroup, the local GMPGroupAdmins group, the group's managedBy, and
		/// finally a dbo.CoOwners row for any of the user's SIDs.
		/// </summary>
		private void CheckUserForOwnership()
		{
			if (!_UserChecked)
			{
				string userAccountName = _User.Domain + "\\" + _User.Name;
				string userSID = Utilities.GetTextualSidFromAccountName(userAccountName);
				// If the user's SID cannot be resolved, the method returns without setting
				// _UserChecked, so every flag stays false and the next call tries again.
				if (userSID == null)
					return;
				userSID = userSID.Replace("'", "''");

				// The expanded SIDs are compared against the two admin group SIDs and also added
				// as alternatives to the CoOwners query.
				StringCollection userSIDs = _User.GetExpandedSIDs(_Domain);

				string domainName = this._Domain;
				string domainAdmins = Utilities.GetTextualSidFromAccountName(domainName + "\\Domain Admins");
				string helpServicesGroup = Utilities.GetTextualSidFromAccountName(domainName + "\\HelpServicesGroup");
				// We always want to check our membership in any of the following groups:
				//   GMPGroupAdmins
				//   Domain Admins
				//   HelpServicesGroup
				string query =
					"SELECT OwnerType FROM dbo.CoOwners WHERE ((OwnerSid = '" + userSID + "')";
				// One pass does both jobs: it returns as soon as a SID matches an admin group, and
				// otherwise appends "OR (OwnerSid = '...')" with quotes doubled for that SID.
				foreach (String currentUserSID in userSIDs)
				{
					// A member of Domain Admins is treated as owner and the method returns without
					// checking the remaining SIDs.
					if (currentUserSID.Equals(domainAdmins))
					{
						_UserChecked = true;
						_IsOwner = true;
						_IsDomainAdmin = true;
						return;
					}
					if (currentUserSID.Equals(helpServicesGroup))
					{
						_UserChecked = true;
						_IsOwner = true;
						_IsHelpServices = true;
						return;
					}
					string currentSafeUserSID = currentUserSID.Replace("'", "''");
					query = query + " OR " +
						"(OwnerSid = '" + currentSafeUserSID + "')";
				}
				// Check to see if the user is in the local GMPGroupAdmins group
				if (IsMemberOfGMPGroupAdmins(userSIDs))
				{
					// Make the user an owner.
					_UserChecked = true;
					// Members of the local admin group are treated as owners without being
					// recorded as domain admins or help services.
					_IsOwner = true;
					return;
				}
				// Check to see if user is listed in the managedBy in Active Directory
				// and that the managedBy is expanded.
				if (_Entry.Properties.Contains("managedBy") &&
					IsManagedByOwner((string)_Entry.Properties["managedBy"][0]))
				{
					_UserChecked = true;
					_IsOwner = true;
					return;
				}
				else
				{
					// Now close the where clause, add the groupdomain and sid, and execute.
					// We don't know if the current SID is an owner or a coowner, and in fact,
					// it could be both.  So, we will first find out if the second is true, and
					// if it's not, then we'll check the first.
					string queryGroup =
						_Domain + "\\" + this._GroupSid.Replace("'", "''");

					// Closes the OR list and restricts the query to this group. For SIDs A and B
					// the WHERE clause becomes ((OwnerSid = 'A') OR (OwnerSid = 'B')) AND
					// (GroupSid = 'DOM\S').
					query = query + ") AND (GroupSid = '" + queryGroup + "')";
					// Note: We must have called Initialize Entry prior to any InitGroup() issues.
					// This obtains the _GroupSid.
					GMPDBConnection connection = new GMPDBConnection("CheckUserForOwnership");
					SqlCommand sqlGroupCommand = new SqlCommand(query, connection.Connection);
					SqlDataReader sqlReader = sqlGroupCommand.ExecuteReader();
					// Any matching row is enough. It means full owner under CoOwnersFullRights and
					// co-owner otherwise.
					if (sqlReader.Read())
					{
						// Find out if the user is more rights than Co-Owner rights in this group.
						if (_CoOwnerRights == CoOwnerRights.CoOwnersFullRights)
						{
							_IsOwner = true;
						}
						else
						{
							_IsCoOwner = true;
						}
					}
					connection.Close();
					// The result is cached even when no row matched, so a user found to have no
					// rights is not queried again.
					_UserChecked = true;
				}
			}
		}
		/// <summary>
		/// Both of these, and the similar checks below, run the ownership check on first use and
		/// then return a cached flag.
		/// </summary>
		public bool IsUserOwnerOrCoOwner()
		{
			CheckUserForOwnership();
			return (_IsOwner || _IsCoOwner);
		}
		public bool IsUserOwner()
		{
			CheckUserForOwnership();
			return (_IsOwner);
		}
		public bool IsUserDomainAdmin()
		{
			CheckUserForOwnership();
			return (_IsDomainAdmin);
		}
		public bool IsUserHelpServices()
		{
			CheckUserForOwnership();
			return (_IsHelpServices);
		}
		#endregion
		#region Save Implementations
		/// <summary>
		/// Pushes the address and display name through the management shell's Set-DistributionGroup
		/// cmdlet. It returns true without doing anything when the email is not dirty or is null.
		/// Any exception is logged and turns into a false return.
		/// </summary>
		public bool SaveExch2007()
		{
			bool fRetVal = false;
			try
			{
				if (this._fEmailDirty && this.Email != null)
				{
					RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
					PSSnapInException warning = null;
					// The snap-in is added to the runspace configuration before the runspace is
					// created, so the cmdlet can be resolved when the pipeline runs.
					rsConfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
					Runspace rs = RunspaceFactory.CreateRunspace(rsConfig);
					rs.Open();
					Pipeline pipeline = rs.CreatePipeline();
					Command cmd = new Command("Set-DistributionGroup");
					pipeline.Commands.Add(cmd);
					CommandParameter param1 = new CommandParameter("Identity", _Name);
					cmd.Parameters.Add(param1);
					CommandParameter param2 = new CommandParameter("WindowsEmailAddress", this.Email + this._EmailSuffix);
					cmd.Parameters.Add(param2);
					CommandParameter param3 = new CommandParameter("DisplayName", this._DisplayName);
					cmd.Parameters.Add(param3);
					// Turns "DOMAIN\DC$", the controller's computer account, into its canonical
					// name, so the cmdlet runs against the same controller as the LDAP writes.
					// When that fails the parameter is left out.
					string dc =
						UnsafeUtilities.GetNewName(
									_Domain + "\\" + _DomainController + "$",
						NameType.SamCompatible,
						NameType.NameCanonical);
					if (dc != null)
					{
						char[] sep1 = "/".ToCharArray();
						string[] parts = null;
						parts = dc.Split(sep1, 3);
						// Given a canonical name in the form domain/container/host, the parts are
						// reordered to host.domain; for example "ad.test/Servers/DC1" becomes
						// "DC1.ad.test".
						string fqNameOfMachine = parts[2] + "." + parts[0];
						CommandParameter param4 = new CommandParameter("DomainController",
							fqNameOfMachine);
						cmd.Parameters.Add(param4);
					}
					pipeline.Invoke();
					fRetVal = true;
				}
				else
					fRetVal = true;
			}
			catch (Exception e)
			{
				ErrorLog.AddErrorLog(e);
				fRetVal = false;
			}

			return fRetVal;
		}

		/// <summary>
		/// Creates the group or writes the changes to an existing one, and returns true on success
		/// with messageId set to a result or error message. On the update path the caller must be
		/// an owner, otherwise it returns false with AttemptedUpdateNotOwner. Some failures
		/// redirect the response instead of returning.
		/// </summary>
		public bool Save(
			HttpResponse response,
			out int messageId)
		{
			bool fRetVal = false;
			messageId = 0;

			if (_GroupToBeCreated)
			{
				string groupOU = null;
				string ldapGroupOU = null;
				string adOUName = null;
				string baseName = null;

				// Get a "Dom\name" version of it.
				groupOU = Config.GetGroupOU(_Domain, _Type);
				// Without a configured OU the group goes into the Users container, which
				// GetObjectDN is told to look up as a container rather than an organizational
				// unit.
				if (groupOU == null)
				{
					groupOU = "Users";
					baseName = "container";
				}
				else
					baseName = "organizationalUnit";
				try
				{
					// A COM error or a null result while resolving the OU means the target does
					// not exist, and GroupOUNoExist is returned before anything is written.
					adOUName = Utilities.GetObjectDN(groupOU, _Domain, baseName);
				}
				catch (System.Runtime.InteropServices.COMException)
				{
					messageId = (int)MessageId.GroupOUNoExist;
					return fRetVal;
				}
				if (adOUName == null)
				{
					messageId = (int)MessageId.GroupOUNoExist;
					return fRetVal;
				}
				// Get the DC name based on the DC flat name that the administrator
				// set up in the configuration page.
				_DomainController = UnsafeUtilities.GetDC(_Domain);
				ldapGroupOU = "LDAP://" + _DomainController + "/" + adOUName;
				DirectoryEntry adUsers = new DirectoryEntry(ldapGroupOU);

				// The name is validated before the object is added, so a rejected name leaves
				// nothing in the directory. Validation runs only if the name was set through the
				// Name setter.
				if (!IsNameOK(out messageId))
					return fRetVal;

				// Create the group.
				DirectoryEntry adGroup = adUsers.Children.Add("CN=" + _Name, "group");
				adGroup.Properties["sAMAccountName"].Value = _Name;
				_SamName = _Name;
				_AccountName = _Domain + "\\" + _Name;
				adGroup.Properties["managedBy"].Value = _Owner;
				if (_DisplayNameSameAsName)
					_DisplayName = _Name;
				if (_DisplayName != null)
					adGroup.Properties["displayName"].Value = _DisplayName;

				adGroup.Properties["groupType"].Value = _Type;

				// When the email follows the name, the name becomes the local part and is marked
				// dirty, so IsEmailOK checks it.
				if (_EmailEnabled && _EmailSameAsName)
				{
					_Email = _Name;
					_fEmailDirty = true;
				}
				if (!IsEmailOK(out messageId))
					return fRetVal;

				if (_fEmailDirty && _Email != null)
				{
					adGroup.Properties["mail"].Value = _Email + _EmailSuffix;
					adGroup.Properties["mailNickname"].Value = _Email;
					// reportToOriginator is set here only for the case where the block below does
					// not change it; the delivery report block always overwrites both attributes.
					adGroup.Properties["reportToOriginator"].Value = true;
				}
				if (_DeliveryReport == DeliveryReport.ToOwner)
				{
					adGroup.Properties["reportToOwner"].Value = true;
					adGroup.Properties["reportToOriginator"].Value = false;
				}
				else if (_DeliveryReport == DeliveryReport.ToOriginator)
				{
					adGroup.Properties["reportToOwner"].Value = false;
					adGroup.Properties["reportToOriginator"].Value = true;
				}
				else
				{
					adGroup.Properties["reportToOwner"].Value = false;
					adGroup.Properties["reportToOriginator"].Value = false;
				}
				// The object and all its attributes are created in one commit.
				adGroup.CommitChanges();

				// The cmdlet identifies the group by _Name, so it can run only after the commit
				// has created the object. A failure redirects to the error page.
				if (_ExchVer == Config.ExchangeVersion.Exch2007)
				{
					if (!SaveExch2007())
					{
						int m = (int)MessageId.ExchangeUpdateFailed;
						string redir = "~/GroupManager/ErrorPage.aspx?Mess=" + m.ToString();
						response.Redirect(redir);
					}
				}
				// The DN assigned by the directory is read back from the committed entry.
				_DN = (string)adGroup.Properties["distinguishedName"][0];
				// The SID is resolved on the same DC the group was just written to. A null SID is
				// logged and redirects to the error page.
				_GroupSid = Utilities.GetTextualSidFromAccountName(_Domain + "\\" +
																																				_Name, _DomainController);
				if (_GroupSid == null)
				{
					ErrorLog.AddErrorLog(
						"Unable to created group SID",
						_Domain + "\\" + _Name);
					int m = (int)MessageId.CreateGroup;
					string redir = "~/GroupManager/ErrorPage.aspx?Mess=" + m.ToString();
					response.Redirect(redir);
				}

				string groupSidKey = _Domain + "\\" + _GroupSid;
				GMPDBConnection connection = new GMPDBConnection("Save 1");
				int editMode = (int)_EditMode;
				int coOwnerRights = (int)_CoOwnerRights;
				int flags = 0;
				if (_fAllowMembersToRemove)
					flags |= (int)GroupFlags.AllowMembersToRemove;
				if (!_fNotifyOwnersOfMembershipChanges)
					flags |= (int)GroupFlags.TurnOffMembershipChangeNotifications;
				int allowOutlook = 0;
				if (_AllowManageWithOutlook)
					allowOutlook = 1;
				string insertCommand =
					"INSERT dbo.Groups (GroupSid, EditMode, Description, CoOwnerRights, Flags, AllowOutlookModify) VALUES (" +
					"@GroupSid, @EditMode, @Description, @CoOwnerRights, @Flags, @AllowOutlookModify)";
				SqlCommand sqlInsertCommand = new SqlCommand(insertCommand, connection.Connection);
				sqlInsertCommand.Parameters.AddWithValue("@GroupSid", groupSidKey);
				sqlInsertCommand.Parameters.AddWithValue("@EditMode", editMode);
				// A null description is stored as an empty string.
				sqlInsertCommand.Parameters.AddWithValue("@Description", _Description ?? String.Empty);
				sqlInsertCommand.Parameters.AddWithValue("@CoOwnerRights", coOwnerRights);
				sqlInsertCommand.Parameters.AddWithValue("@Flags", flags);
				sqlInsertCommand.Parameters.AddWithValue("@AllowOutlookModify", allowOutlook);
				sqlInsertCommand.ExecuteNonQuery();
				connection.Close();
				// Records the creating DC with JustCreated = 1, so later loads of this group use
				// that server.
				SaveDcCacheEntry(true);

				string actionDesc =
					GetSnapshot();
				string actionDescLog =
					"The group information follows:\n" + actionDesc;
				// The creator is added as a member. This messageId is replaced a few lines down by
				// DLCreate or SGCreate.
				messageId = Utilities.AddOwnerToGroup(_User.DN, "user", adGroup);
				// We use the username which exists in the session because we are
				// still allowed to redirect (and error out) if something goes
				// wrong (such as exceeding the SACL for the current user).
				long Id = 0;
				LogEntry.AddLogEntry(
					this._AccountName, this._User.Name, this._User.Domain,
					this._User.Name, this._User.Domain, actionDescLog,
					LogEntryActionType.CreateGroup, out Id);
				// The new snapshot becomes the baseline that a later Save compares against.
				this._Snapshot = actionDesc;
				if (_Type == GroupType.DLDomainLocal ||
					_Type == GroupType.DLGlobal ||
					_Type == GroupType.DLUniversal)
					messageId = (int)MessageId.DLCreate;
				else
					messageId = (int)MessageId.SGCreate;
				fRetVal = true;
			}	// end if (_GroupToBeCreated)
			else if (IsUserOwner())
			{
				// Update path. The owner check above ran first, and the entry is freshly bound to
				// the cached DC.
				DirectoryEntry adGroup = GetFreshEntry();

				// When the email follows the name it is recomputed on every save, but it is marked
				// dirty only if the name changed.
				if (_EmailEnabled && _EmailSameAsName)
				{
					_Email = _Name;
					if (_fNameDirty)
						_fEmailDirty = true;
				}
				// A rejected name is rolled back to _OldName and the dirty flag is cleared, so the
				// instance keeps its stored name.
				if (!IsNameOK(out messageId))
				{
					_Name = _OldName;
					_OldName = null;
					_fNameDirty = false;
					return fRetVal;
				}
				if (!IsEmailOK(out messageId))
					return fRetVal;
				bool fModified = false;
				if (_fNameDirty)
				{
					// Rename the group.
					string oldDN = Utilities.EscapeGroupName(_OldName);
					string newDN = Utilities.EscapeGroupName(_Name);
					// The escaped old name is swapped for the escaped new one inside the DN. For
					// example, "CN=Sales,OU=Groups,DC=ad,DC=test" with "Sales" to "Ops" becomes
					// "CN=Ops,OU=Groups,DC=ad,DC=test".
					string renameDN = _DN.Replace(oldDN, newDN);
					try
					{
						adGroup.Rename(renameDN);
					}
					catch (System.DirectoryServices.DirectoryServicesCOMException DSE)
					{
						// One directory error code is tolerated and the save continues; any other
						// is logged and rethrown.
						if (-2147016656 != DSE.ErrorCode)
						{
							ErrorLog.AddErrorLog(DSE);
							throw;
						}
					}
					this._OldName = null;
					this._fNameDirty = false;
					SaveDcCacheEntry(false);
					// InitEntry re-reads the name, DN, SID and entry from the directory, and the
					// delivery report too, which is kept to be saved below.
					// GetFreshEntry then binds to the renamed DN instead of the old one.
					DeliveryReport deliveryReport = _DeliveryReport;
					InitEntry(_Name, _Domain, this._User);

					// Get a fresh copy of the entry once we've renamed it
					// We can't reuse the old one we got from being enrolled in a group.
					adGroup = GetFreshEntry();

					// Update the sAMAccountName Property to match the group name.
					if (Config.ChangeSAMNameOnNameChange())
					{
						// The SAM name is changed to the escaped new name only when the
						// configuration asks for it, and is committed at once on the rebound
						// entry.
						adGroup.Properties["sAMAccountName"].Value = newDN;
						adGroup.CommitChanges();
					}
					SaveDcCacheEntry(false);
					InitEntry(_Name, _Domain, this._User);
					_DeliveryReport = deliveryReport;

					// Get a fresh copy of the entry once we've renamed it
					// We can't reuse the old one we got from being enrolled in a group.
					adGroup = GetFreshEntry();
				}
				// A dirty email marks the entry as modified. A null email clears mail when it is
				// present, and mailNickname is left as it is.
				if (_fEmailDirty)
				{
					fModified = true;
					if (_Email != null)
					{
						adGroup.Properties["mail"].Value = _Email + _EmailSuffix;
						adGroup.Properties["mailNickname"].Value = _Email;
						fModified = true;
					}
					else if (adGroup.Properties.Contains("mail"))
					{
						// Assigning null to a property value clears the attribute on commit.
						adGroup.Properties["mail"].Value = null;
					}
				}
				// The delivery report attributes are written as a pair, so exactly one or neither
				// ends up true.
				if (_fDeliveryReportDirty)
				{
					if (_DeliveryReport == DeliveryReport.ToOwner)
					{
						adGroup.Properties["reportToOwner"].Value = true;
						adGroup.Properties["reportToOriginator"].Value = false;
					}
					else if (_DeliveryReport == DeliveryReport.ToOriginator)
					{
						adGroup.Properties["reportToOwner"].Value = false;
						adGroup.Properties["reportToOriginator"].Value = true;
					}
					else
					{
						adGroup.Properties["reportToOwner"].Value = false;
						adGroup.Properties["reportToOriginator"].Value = false;
					}
				}
				// A non-null display name is always written, so fModified is true whenever a
				// display name exists, even if nothing else changed.
				if (_DisplayNameSameAsName)
					_DisplayName = _Name;
				if (_DisplayName != null)
				{
					adGroup.Properties["displayName"].Value = _DisplayName;
					fModified = true;
				}

				if (fModified)
				{
					try
					{
						// Lack of directory rights redirects to the error page with UpdateGroup.
						adGroup.CommitChanges();
					}
					catch (System.UnauthorizedAccessException)
					{
						int m = (int)MessageId.UpdateGroup;
						string redir = "~/GroupManager/ErrorPage.aspx?Mess=" + m.ToString();
						response.Redirect(redir);
					}

					if (_ExchVer == Config.ExchangeVersion.Exch2007)
					{
						if (!SaveExch2007())
						{
							int m = (int)MessageId.ExchangeUpdateFailed;
							string redir = "~/GroupManager/ErrorPage.aspx?Mess=" + m.ToString();
							response.Redirect(redir);
						}
					}
					// The email dirty flag is cleared only after the commit and the optional
					// cmdlet run.
					_fEmailDirty = false;
				}

				// Database settings are written on every owner save, whether or not directory
				// attributes changed.
				GMPDBConnection connection = new GMPDBConnection("Save 2");
				string groupSidKey =
					_Domain + "\\" +
					_GroupSid;
				int editMode = (int)_EditMode;
				int coOwnerRights = (int)_CoOwnerRights;
				int flags = 0;
				if (_fAllowMembersToRemove)
					flags |= (int)GroupFlags.AllowMembersToRemove;
				if (!_fNotifyOwnersOfMembershipChanges)
					flags |= (int)GroupFlags.TurnOffMembershipChangeNotifications;
				int allowOutlook = 0;
				if (_AllowManageWithOutlook)
					allowOutlook = 1;
				string query =
					"UPDATE dbo.Groups SET EditMode = @EditMode"
					+ ", Description = @Description"
					+ ", CoOwnerRights = @CoOwnerRights"
					+ ", Flags = @Flags"
					+ ", AllowOutlookModify = @AllowOutlookModify"
					+ " WHERE GroupSid = @GroupSid";
				SqlCommand sqlCommand = new SqlCommand(query, connection.Connection);
				sqlCommand.Parameters.AddWithValue("@EditMode", editMode);
				sqlCommand.Parameters.AddWithValue("@Description", this._Description ?? String.Empty);
				sqlCommand.Parameters.AddWithValue("@CoOwnerRights", coOwnerRights);
				sqlCommand.Parameters.AddWithValue("@Flags", flags);
				sqlCommand.Parameters.AddWithValue("@AllowOutlookModify", allowOutlook);
				sqlCommand.Parameters.AddWithValue("@GroupSid", groupSidKey);
				sqlCommand.ExecuteNonQuery();
				connection.Close();

				// The log holds both snapshots so that a reader can compare the state before and
				// after the change.
				string actionDesc = "The basic group information was changed.  The difference may be determined by " +
					"comparing the group information before and after the change.\n\n" +
					"The group information after the change follows:\n" +
					GetSnapshot() +
					"\n\nThe group information prior to the change follows:\n" +
					this._Snapshot + "\n";
				long Id = 0;
				LogEntry.AddLogEntry(
					this._AccountName, this._User.Name, this._User.Domain,
					this._User.Name, this._User.Domain, actionDesc,
					LogEntryActionType.UpdateGroupInformation, out Id);
				if (_Type == GroupType.DLDomainLocal ||
					_Type == GroupType.DLGlobal ||
					_Type == GroupType.DLUniversal)
					messageId = (int)MessageId.DLUpdate;
				else
					messageId = (int)MessageId.SGUpdate;
				// Records the DC again with JustCreated = 0 so its cache entry gets a new expiry.
				SaveDcCacheEntry(false);
				fRetVal = true;
			}
			else
			{
				// A user who is neither creating the group nor its owner gets only this message.
				// Nothing is written and fRetVal stays false.
				messageId = (int)MessageId.AttemptedUpdateNotOwner;
			}

			// The Outlook ACL update runs only after a save that succeeded. It uses the current
			// AllowManageWithOutlook value to grant or revoke.
			if (fRetVal)
				UpdateGroupACL(_AllowManageWithOutlook);

			return fRetVal;
		}
		#endregion

		#region Change Owner
		/// <summary>
		/// Moves managedBy to another account, moves the Outlook write permission from the old
		/// owner to the new one, logs the change and notifies the owner list. It returns false when
		/// the new owner's DN cannot be found; a non-owner caller or a failed commit redirects to
		/// the error page.
		/// </summary>
		public bool ChangeOwner(HttpRequest request, HttpResponse response,
			string newOwnerName, string newOwnerDomain)
		{
			string redir = null;
			if (!IsUserOwner())
			{
				int m = (int)MessageId.AttemptedUpdateNotOwner;
				redir = "~/GroupManager/ErrorPage.aspx?Mess=" + m.ToString();
				response.Redirect(redir);
			}

			// Get the old owner.
			string oldOwner = _Owner;
			// The old owner's account name is captured before _Owner is overwritten, because it is
			// needed to revoke that account's permission.
			string oldAcctName = Utilities.GetAccountNameFromDN(oldOwner);

			// Find our the DN of the new owner.
			_Owner = Utilities.GetObjectDNFromSAMName(newOwnerName, newOwnerDomain, null);
			if (_Owner == null)
				return false;
			DirectoryEntry adGroup = GetFreshEntry();
			adGroup.Properties["managedBy"].Value = _Owner;

			try
			{
				adGroup.CommitChanges();
			}
			catch (System.UnauthorizedAccessException)
			{
				int m = (int)MessageId.UpdateGroup;
				redir = "~/GroupManager/ErrorPage.aspx?Mess=" + m.ToString();
				response.Redirect(redir);
			}

			// Update the ACLs.
			UpdateGroupACLForOneOwnerOrCoOwner(oldAcctName, false);
			UpdateGroupACLForOneOwnerOrCoOwner(newOwnerDomain + "\\" + newOwnerName, true);

			// The cached rights are cleared because the caller may no longer be the owner, so the
			// next check queries again.
			_UserChecked = false;
			_IsOwner = false;
			_IsCoOwner = false;

			string sidNewOwner = Utilities.GetTextualSidFromAccountName(newOwnerDomain + "\\" + newOwnerName);
			long logEntryID = 0;
			LogEntry.AddLogEntry(
				this._Domain + "\\" + this._GroupSid, sidNewOwner, this._User.SID,
				"", LogEntryActionType.ChangedOwner, out logEntryID);
			string link =
				"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
				"/GroupManager/LogDetails.aspx?Id=" + logEntryID.ToString();
			string cn = Utilities.GetCommonNameFromAccountName(newOwnerDomain + "\\" + newOwnerName);
			// _Owner now holds the new owner, so the mail goes to the new owner and the co-owners.
			NotifyOwnerAndCoOwners((int)MessageId.ChangedOwnerSubject,
				(int)MessageId.ChangedOwnerBody, newOwnerDomain + "\\" + cn, link);

			return true;
		}
		#endregion
		#region Notification Sending
		/// <summary>
		/// Returns the owner followed by each co-owner listed in dbo.CoOwners, as email addresses
		/// when asEmail is true and as account names otherwise. Co-owner emails that cannot be
		/// found are skipped.
		/// </summary>
		public StringCollection GetOwnerAndCoOwnersList(bool asEmail)
		{
			StringCollection emailCollection = new StringCollection();

			if (this._Owner != null)
			{
				if (asEmail)
				{
					// The owner's email is added without a null check, unlike the co-owner emails
					// below.
					string ownerEmail = Utilities.GetObjectEmailFromDN(_Owner);
					emailCollection.Add(ownerEmail);
				}
				else
				{
					string acctName = Utilities.GetAccountNameFromDN(_Owner);
					emailCollection.Add(acctName);
				}
			}

			string safeGroupSid =
				_Domain + "\\" +
				this._GroupSid;
			safeGroupSid = safeGroupSid.Replace("'", "''");
			GMPDBConnection connection = new GMPDBConnection("GetOwnerAndCoOwnersList");
			string query =
				"SELECT OwnerSid FROM dbo.CoOwners WHERE (GroupSid = '" +
				safeGroupSid + "')";
			SqlCommand sqlCommand = new SqlCommand(query, connection.Connection);
			SqlDataReader reader = sqlCommand.ExecuteReader();
			// Each OwnerSid is a textual SID and is translated to an email address or an account
			// name.
			while (reader.Read())
			{
				if (asEmail)
				{
					string email = Utilities.GetObjectEmailFromTextualSid(reader.GetString(0));
					if (email != null)
						emailCollection.Add(email);
				}
				else
				{
					string acctName = Utilities.GetAccountNameFromTextualSid(reader.GetString(0));
					emailCollection.Add(acctName);
				}
			}
			reader.Close();
			connection.Close();

			return emailCollection;
		}

		// This ends up being a list of email addresses separated by the separator
		// character.
		public string GetOwnerAndCoOwnersEmail()
		{
			// Joins the addresses with commas and no spaces; for example, owner a and co-owner b
			// give "a,b".
			string retVal = null;

			StringCollection emails = this.GetOwnerAndCoOwnersList(true);
			for (int i = 0; i < emails.Count; i++)
			{
				if (retVal != null)
					retVal = retVal + ",";
				retVal = retVal + emails[i];
			}
			// The email address couldn't be found for the owner DN or for the
			// domain admins account.
			if (retVal == null)
			{
				// One last try -- let's use the default setup.
				retVal = Utilities.GetObjectEmail(_Domain + "\\Domain Admins");
				// With no addresses found, it falls back to the Domain Admins and
				// HelpServicesGroup addresses joined by a comma. When only one of them is found,
				// that one is returned alone.
				string helpServicesGroupEmail = Utilities.GetObjectEmail(_Domain + "\\HelpServicesGroup");
				if (retVal != null)
				{
					retVal = retVal + "," + helpServicesGroupEmail;
				}
				else
				{
					retVal = helpServicesGroupEmail;
				}
			}

			return retVal;
		}

		public void SendMailToOwnersCoOwners(string subject, string body)
		{
			string email = GetOwnerAndCoOwnersEmail();
			// With no recipient at all, the message body is written to the error log so its
			// content is kept.
			if (email == null)
			{
				string logEntry = ErrorLog.GetErrorMessage(
					ErrorLog.NoEmailForOwnerAndCoOwner,
					this._Domain + "\\" + this._Name);
				logEntry = logEntry + "\n\n" + body;
				ErrorLog.AddErrorLog("No Email", logEntry);
				return;
			}
			Utilities.SendMail(email, subject, body);
		}

		/// <summary>
		/// Builds the subject and body from message IDs, both naming this group and the given
		/// account. Only the body receives the link, and extraData, when not null, is appended to
		/// the body.
		/// </summary>
		public void NotifyOwnerAndCoOwners(
			int subjectId,
			int bodyId,
			string userAccountName,
			string link,
			string extraData)
		{
			string subject = NotificationMessages.GetMessage(
				subjectId,
				_Domain + "\\" + _Name,
				userAccountName, null);
			string body = NotificationMessages.GetMessage(
				bodyId,
				_Domain + "\\" + _Name,
				userAccountName, link);
			if (extraData != null)
			{
				body = body + extraData;
			}

			SendMailToOwnersCoOwners(subject, body);
		}

		public void NotifyOwnerAndCoOwners(
			int subjectId,
			int bodyId,
			string userAccountName,
			string link)
		{
			NotifyOwnerAndCoOwners(subjectId, bodyId, userAccountName, link, null);
		}
		#endregion

		/// <summary>
		/// Grants (add true) or revokes a write permission on the member attribute for one account,
		/// so that account can edit membership outside the web pages. It returns true without
		/// changing anything when the group is not mail-enabled or the Outlook option is hidden,
		/// and it commits the ACL on a freshly bound entry.
		/// </summary>
		public bool UpdateGroupACLForOneOwnerOrCoOwner(string accountName, bool add)
		{
			if (!_EmailEnabled) return true;
			if (!ShowOutlookModify) return true;

			// GUID of the 'member' attribute.
			Guid guid = new Guid("bf9679c0-0de6-11d0-a285-00aa003049e2");

			DirectoryEntry adGroup = GetFreshEntry();

			// Create a new NTAccount for the owner or co-owner.
			NTAccount acct = new NTAccount(accountName);
			// The account is translated to an NTAccount identity for the access rule.
			IdentityReference sid = acct.Translate(typeof(NTAccount));

			// Create new authorization rule.
			ActiveDirectoryAccessRule accessRule =
				new PropertySetAccessRule(
					sid, //user
					System.Security.AccessControl.AccessControlType.Allow,
					PropertyAccess.Write, //Access Mask
					guid); //Property ID
			// RemoveAccessRuleSpecific removes only a rule that matches this one exactly: same
			// identity, Allow, Write and property GUID.
			if (add)
				adGroup.ObjectSecurity.AddAccessRule(accessRule); //Apply rule to ACL list.
			else
				adGroup.ObjectSecurity.RemoveAccessRuleSpecific(accessRule); //Apply rule to ACL list.

			adGroup.CommitChanges();
			return true;
		}

		/// <summary>
		/// Applies the same grant or revoke to the owner and to every co-owner listed in the
		/// database. It always returns true.
		/// </summary>
		public bool UpdateGroupACL(bool add)
		{
			if (!_EmailEnabled) return true;
			if (!ShowOutlookModify) return true;

			StringCollection accountNames = this.GetOwnerAndCoOwnersList(false);
			for (int i = 0; i < accountNames.Count; i++)
			{
				UpdateGroupACLForOneOwnerOrCoOwner(accountNames[i], add);
			}
			return true;
		}

		#region Public Membership Modifiers
		public int AddJoinRequest(
			HttpRequest request,
			string requestorName,
			string requestorDomain,
			string memberNameToBeAdded,
			string memberDomainToBeAdded,
			string businessJustification)
		{
			long requestId = 0;
			int messageId = 0;
			// The request is recorded by Utilities.AddRequest. Logging and notification follow
			// only when it reports JoinRequestAdded, and every result code is returned to the
			// caller.
			messageId = Utilities.AddRequest(
				memberNameToBeAdded, memberDomainToBeAdded, this._AccountName, this._Type,
				requestorName, requestorDomain, businessJustification,
				RequestType.Join, out requestId);
			if (messageId == (int)MessageId.JoinRequestAdded)
			{
				long logEntryID = 0;
				LogEntry.AddLogEntry(
					this._AccountName, memberNameToBeAdded, memberDomainToBeAdded,
					requestorName, requestorDomain, businessJustification,
					LogEntryActionType.AddRequestToJoin, out logEntryID);
				// The link points at the request details page in the owner's list, so the mail
				// leads straight to the pending request.
				string link =
					"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
					"/GroupManager/RequestDetails.aspx?Id=" + requestId.ToString() + "&List=owner";
				string cn = Utilities.GetCommonNameFromAccountName(memberDomainToBeAdded + "\\" + memberNameToBeAdded);
				NotifyOwnerAndCoOwners((int)MessageId.JoinRequestSubject,
					(int)MessageId.JoinRequestBody, memberDomainToBeAdded + "\\" + cn, link);
			}
			return messageId;
		}

		/// <summary>
		/// The same flow as AddJoinRequest for leaving the group, which succeeds only when
		/// AddRequest reports RemoveRequestAdded.
		/// </summary>
		public int AddRemoveRequest(
			HttpRequest request,
			string requestorName,
			string requestorDomain,
			string memberNameToBeRemoved,
			string memberDomainToBeRemoved,
			string businessJustification)
		{
			long requestId = 0;
			int messageId = 0;
			messageId = Utilities.AddRequest(
				memberNameToBeRemoved, memberDomainToBeRemoved, this._AccountName, this._Type,
				requestorName, requestorDomain, businessJustification,
				RequestType.Remove, out requestId);
			if (messageId == (int)MessageId.RemoveRequestAdded)
			{
				long logEntryID = 0;
				LogEntry.AddLogEntry(
					this._AccountName, memberNameToBeRemoved, memberDomainToBeRemoved,
					requestorName, requestorDomain, businessJustification,
					LogEntryActionType.AddRequestToLeave, out logEntryID);
				string link =
					"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
					"/GroupManager/RequestDetails.aspx?Id=" + requestId.ToString() + "&List=owner";
				string cn = Utilities.GetCommonNameFromAccountName(memberDomainToBeRemoved + "\\" + memberNameToBeRemoved);
				NotifyOwnerAndCoOwners((int)MessageId.RemoveRequestSubject,
					(int)MessageId.RemoveRequestBody, memberDomainToBeRemoved + "\\" + cn, link);
			}
			return messageId;
		}

		/// <summary>
		/// Adds several members in one pass and builds a summary of what succeeded and what failed.
		/// Only owners and co-owners may do this; anyone else gets AttemptedUpdateNotOwner and
		/// nothing changes. It returns MembersAdded, or SomeMembersNotAdded when any add failed.
		/// </summary>
		public int AddMembers(
			HttpRequest request,
			HttpResponse response,
			string returnUrl,
			NameValueCollection membersToBeAdded)
		{
			bool fFailures = false;
			int messageId = 0;
			string addedSummary =
				"This is a summary of the members which were able to be added to the group\n" +
				"as well as the members who could not be added.\n\n" +
				"The following members were added to the group:\n";
			string notAddedSummary =
				"\n\nThe following members were not able to be added to the group:\n";
			if (!IsUserOwnerOrCoOwner())
				return (int)MessageId.AttemptedUpdateNotOwner;

			// Each key is a member name and its value is the member type. Public folders and
			// contacts are keyed by their DN, and all other types by an account name that is
			// resolved to a DN.
			for (int i = 0; i < membersToBeAdded.Count; i++)
			{
				string memberName = membersToBeAdded.GetKey(i);
				string memberType = membersToBeAdded.Get(i);
				string memberDN = null;
				string memberDisplayName = null;
				if (memberType.Equals("publicFolder"))
				{
					memberDN = memberName;
					memberDisplayName = "Public Folder : " + memberDN;
				}
				else if (memberType.Equals("contact"))
				{
					memberDN = memberName;
					memberDisplayName = "Contact : " + memberDN;
				}
				else
				{
					memberDN = Utilities.GetObjectDNFromSAMName(memberName, memberType);
					memberDisplayName = Utilities.GetCommonNameFromAccountName(memberName);
				}
				try
				{
					messageId = Utilities.AddMemberToGroup(memberDN, memberType, this);
					// Four result codes count as success. Any other code puts the member on the
					// not-added list.
					if ((int)MessageId.MemberAdded == messageId ||
						(int)MessageId.GroupMemberAdded == messageId ||
						(int)MessageId.PublicFolderAdded == messageId ||
						(int)MessageId.ContactAdded == messageId)
					{
						addedSummary = addedSummary + memberDisplayName + "\n";
					}
					else
					{
						notAddedSummary = notAddedSummary + memberDisplayName + "\n";
						fFailures = true;
					}
				}
				catch (System.UnauthorizedAccessException)
				{
					// Lack of directory rights redirects to the error page instead of recording a
					// failure.
					messageId = (int)MessageId.UpdateGroup;
					string redir = "~/GroupManager/ErrorPage.aspx?Mess=" + messageId.ToString();
					response.Redirect(redir);
				}
			}
			// Refreshes the DC cache entry once after all the adds.
			SaveDcCacheEntry(false);
			// The not-added section is appended only when there were failures, so a clean run logs
			// only the added list.
			if (fFailures)
			{
				addedSummary = addedSummary + notAddedSummary;
				messageId = (int)MessageId.SomeMembersNotAdded;
			}
			else
				messageId = (int)MessageId.MembersAdded;

			// Quotes are doubled before the summary goes to the log.
			string actionDesc = addedSummary.Replace("'", "''");
			long logEntryID = 0;
			LogEntry.AddLogEntry(
				this._AccountName, this._User.Name, this._User.Domain,
				this._User.Name, this._User.Domain, actionDesc,
				LogEntryActionType.AddMultipleMembers, out logEntryID);
			string link =
				"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
				"/GroupManager/LogDetails.aspx?Id=" + logEntryID.ToString();
			// Owners are notified only when membership change notifications are on, and the full
			// summary is appended to the mail.
			if (_fNotifyOwnersOfMembershipChanges)
				NotifyOwnerAndCoOwners((int)MessageId.AddedMembersSubject,
					(int)MessageId.AddedMembersBody, null, link, "\n" + addedSummary);
			return messageId;
		}

		/// <summary>
		/// Adds one member right away when the edit mode is SelfService or OwnerNotified, or when
		/// the user is an owner or co-owner. Otherwise it redirects to the join confirmation page
		/// carrying returnUrl and, when given, resourceName.
		/// </summary>
		public int AddMember(
			HttpRequest request,
			HttpResponse response,
			string returnUrl,
			string memberNameToBeAdded,
			string memberDomainToBeAdded,
			string memberType,
			string resourceName)
		{
			int messageId = 0;
			// Because of short-circuit evaluation the ownership lookup runs only when the edit
			// mode requires owner approval.
			if (_EditMode == MembershipEditMode.SelfService ||
				_EditMode == MembershipEditMode.OwnerNotified ||
				IsUserOwnerOrCoOwner())
			{
				string memberDN = null;
				memberDN = Utilities.GetObjectDNFromSAMName(memberNameToBeAdded, memberDomainToBeAdded, memberType);
				try
				{
					messageId = Utilities.AddMemberToGroup(memberDN, memberType, this);
				}
				catch (System.UnauthorizedAccessException)
				{
					int m = (int)MessageId.UpdateGroup;
					string redir = "~/GroupManager/ErrorPage.aspx?Mess=" + m.ToString();
					response.Redirect(redir);
				}
				// The DC cache is refreshed even when the add did not succeed.
				SaveDcCacheEntry(false);
				if ((int)MessageId.MemberAdded == messageId || (int)MessageId.GroupMemberAdded == messageId)
				{
					string cn = Utilities.GetCommonNameFromAccountName(memberDomainToBeAdded + "\\" + memberNameToBeAdded);
					// Only an ordinary member (MemberAdded) is mailed. A group added as a member
					// (GroupMemberAdded) is logged but not mailed.
					if ((int)MessageId.MemberAdded == messageId)
					{
						string email = Utilities.GetObjectEmail(memberDomainToBeAdded + "\\" + memberNameToBeAdded);
						if (email != null)
						{
							string subject = "You have been added to group - " + this._Domain + "\\" + this._Name + ".";
							string body =
								"The user, " + memberDomainToBeAdded + "\\" + cn +
								", has been added to the group, " + this._Domain + "\\" + this._Name + ".";
							Utilities.SendMail(email, subject, body);
						}
					}
					string actionDesc =
						"The member " + memberDomainToBeAdded + "\\" + cn +
						" was added to the group, " + this._Domain + "\\" + this._Name +
						", by " + this._User.Domain + "\\" + this._User.Name + ".";
					string safeActionDesc = actionDesc.Replace("'", "''");
					long logEntryID = 0;
					LogEntry.AddLogEntry(
						this._AccountName, memberNameToBeAdded, memberDomainToBeAdded,
						this._User.Name, this._User.Domain, safeActionDesc,
						LogEntryActionType.AddMember, out logEntryID);
					// Owners are mailed only outside SelfService and only when notifications are
					// enabled.
					if (_EditMode != MembershipEditMode.SelfService)
					{
						string link =
							"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
							"/GroupManager/LogDetails.aspx?Id=" + logEntryID.ToString();
						if (_fNotifyOwnersOfMembershipChanges)
							NotifyOwnerAndCoOwners((int)MessageId.AddedMemberSubject,
								(int)MessageId.AddedMemberBody, memberDomainToBeAdded + "\\" + cn, link);
					}
				}
			}
			else
			{
				string redir =
					"~/GroupManager/JoinConfirm.aspx?GroupName=" +
					Utilities.EncodeGroupSamName(this._Domain + "\\" + this._Name) +
					"&Ret=" + returnUrl;
				if (resourceName != null)
					redir = redir + "&Res=" + resourceName;
				response.Redirect(redir);
			}
			return messageId;
		}

		/// <summary>
		/// Copies every member of a source group, found by SAM name in its domain, into this group
		/// one at a time, and records which members were added and which failed. Nothing here
		/// checks the caller's rights first.
		/// </summary>
		public void AddMembersOfAnotherGroup(
			HttpRequest request,
			HttpResponse response,
			string sourceGroupName,
			string sourceGroupDomain)
		{
			string addedSummary =
				"This is a summary of the members which were able to be added to the new group\n" +
				"from the source group as well as those members who could not be added.\n\n" +
				"The following members were added to the group:\n";
			string notAddedSummary =
				"\n\nThe following members were not able to be added to the group:\n";
			DirectoryEntry sourceDomain = Utilities.GetDirectoryEntryFromDomainFlatName(sourceGroupDomain);
			string query =
				"(&(objectClass=group)(sAMAccountName=" + EscapeLdapFilterValue(sourceGroupName) + "))";
			DirectorySearcher searcher = new DirectorySearcher(sourceDomain, query);
			SearchResult result = searcher.FindOne();
			// Members are read from the source group's member attribute as DNs.
			foreach (string memberDN in result.GetDirectoryEntry().Properties["member"])
			{
				string memberAccountName =
					UnsafeUtilities.GetNewName(memberDN, NameType.FullyQualifiedDN, NameType.SamCompatible);
				// A new entry is bound for each member, so a member that fails to commit does not
				// carry its pending change into the next commit.
				DirectoryEntry adGroup = GetFreshEntry();
				adGroup.Properties["member"].Add(memberDN);
				string cn = Utilities.GetCommonNameFromAccountName(memberAccountName);
				try
				{
					try
					{
						adGroup.CommitChanges();
					}
					catch (System.UnauthorizedAccessException)
					{
						int m = (int)MessageId.UpdateGroup;
						string redir = "~/GroupManager/ErrorPage.aspx?Mess=" + m.ToString();
						response.Redirect(redir);
					}
				}
				catch (System.DirectoryServices.DirectoryServicesCOMException)
				{
					// A directory error puts that member on the not-added list and the loop
					// continues with the next one.
					notAddedSummary = notAddedSummary + cn + "\n";
					continue;
				}
				addedSummary = addedSummary + cn + "\n";
			}
			SaveDcCacheEntry(false);

			// The not-added heading is always included here, even when every member was copied.
			string summary = addedSummary + notAddedSummary;
			string actionDesc = summary.Replace("'", "''");
			long logEntryID = 0;
			LogEntry.AddLogEntry(
				this._AccountName, sourceGroupName, sourceGroupDomain,
				this._User.Name, this._User.Domain, actionDesc,
				LogEntryActionType.AddMembersFromAnotherGroup, out logEntryID);
			string link =
				"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
				"/GroupManager/LogDetails.aspx?Id=" + logEntryID.ToString();
			if (_fNotifyOwnersOfMembershipChanges)
				NotifyOwnerAndCoOwners((int)MessageId.AddedMembersFromGroupSubject,
					(int)MessageId.AddedMembersFromGroupBody,
					sourceGroupDomain + "\\" + sourceGroupName, link, "\n" + summary);
		}

		/// <summary>
		/// Removes several members and builds a summary of the result. Only owners and co-owners
		/// may do this. It returns MembersRemoved, or SomeMembersNotRemoved when any removal
		/// failed.
		/// </summary>
		public int RemoveMembers(
			HttpRequest request,
			HttpResponse response,
			StringCollection membersToBeRemoved)
		{
			bool fFailures = false;
			int messageId = 0;
			string removedSummary =
				"This is a summary of the members which were able to be removed from the group\n" +
				"as well as the members who could not be removed.\n\n" +
				"The following members were removed from the group:\n";
			string notRemovedSummary =
				"\n\nThe following members were not able to be removed from the group:\n";
			if (!IsUserOwnerOrCoOwner())
				return (int)MessageId.AttemptedUpdateNotOwner;

			for (int i = 0; i < membersToBeRemoved.Count; i++)
			{
				string member = membersToBeRemoved[i];
				string memberDN = null;
				string memberDisplayName = null;
				// Contacts and public folders arrive as DNs behind a five-character marker: a
				// backslash pair, the letter c or p, and a second backslash pair. For example,
				// \\c\\CN=Ann,OU=Contacts becomes the DN CN=Ann,OU=Contacts.
				if (member.StartsWith("\\\\c\\\\"))
				{
					memberDN = member.Substring(5, member.Length - 5);
					memberDisplayName = "Contact - " + memberDN;
				}
				else if (member.StartsWith("\\\\p\\\\"))
				{
					memberDN = member.Substring(5, member.Length - 5);
					memberDisplayName = "Public Folder - " + memberDN;
				}
				else
				{
					// Any other entry is treated as an account name and resolved to a DN.
					memberDN = Utilities.GetObjectDNFromSAMName(member, null);
					memberDisplayName = Utilities.GetCommonNameFromAccountName(member);
				}
				try
				{
					// Only MemberRemoved counts as success.
					messageId = Utilities.RemoveMemberFromGroup(memberDN, this);
					if ((int)MessageId.MemberRemoved == messageId)
					{
						removedSummary = removedSummary + memberDisplayName + "\n";
					}
					else
					{
						notRemovedSummary = notRemovedSummary + memberDisplayName + "\n";
						fFailures = true;
					}
				}
				catch (System.UnauthorizedAccessException)
				{
					messageId = (int)MessageId.UpdateGroup;
					string redir = "~/GroupManager/ErrorPage.aspx?Mess=" + messageId.ToString();
					response.Redirect(redir);
				}
			}
			SaveDcCacheEntry(false);
			if (fFailures)
			{
				removedSummary = removedSummary + notRemovedSummary;
				messageId = (int)MessageId.SomeMembersNotRemoved;
			}
			else
				messageId = (int)MessageId.MembersRemoved;

			string actionDesc = removedSummary.Replace("'", "''");
			long logEntryID = 0;
			LogEntry.AddLogEntry(
				this._AccountName, this._User.Name, this._User.Domain,
				this._User.Name, this._User.Domain, actionDesc,
				LogEntryActionType.RemoveMultipleMembers, out logEntryID);
			string link =
				"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
				"/GroupManager/LogDetails.aspx?Id=" + logEntryID.ToString();
			if (_fNotifyOwnersOfMembershipChanges)
				NotifyOwnerAndCoOwners((int)MessageId.RemovedMembersSubject,
					(int)MessageId.RemovedMembersBody, null, link, "\n" + removedSummary);
			return messageId;
		}

		/// <summary>
		/// Removes one member under the same edit mode rules as AddMember, redirecting to the
		/// removal confirmation page otherwise. Caching, mail, log and notification happen only on
		/// MemberRemoved.
		/// </summary>
		public int RemoveMember(
			HttpRequest request,
			HttpResponse response,
			string memberNameToBeRemoved,
			string memberDomainToBeRemoved,
			string memberType)
		{
			int messageId = 0;
			if (_EditMode == MembershipEditMode.SelfService ||
				_EditMode == MembershipEditMode.OwnerNotified ||
				IsUserOwnerOrCoOwner())
			{
				string memberDN = null;
				memberDN = Utilities.GetObjectDNFromSAMName(memberNameToBeRemoved, memberDomainToBeRemoved, memberType);
				messageId = Utilities.RemoveMemberFromGroup(memberDN, this);
				if ((int)MessageId.MemberRemoved == messageId)
				{
					SaveDcCacheEntry(false);
					// Only members of type "user" are mailed about their removal.
					if (memberType.Equals("user"))
					{
						string email = Utilities.GetObjectEmail(memberDomainToBeRemoved + "\\" + memberNameToBeRemoved);
						string userCn = Utilities.GetCommonNameFromAccountName(memberDomainToBeRemoved + "\\" + memberNameToBeRemoved);
						if (email != null)
						{
							string subject = "You have been removed from group - " + this._Domain + "\\" + this._Name + ".";
							string body =
								"The user, " + memberDomainToBeRemoved + "\\" + userCn +
								", has been removed from the group, " + this._Domain + "\\" + this._Name + ".";
							Utilities.SendMail(email, subject, body);
						}
					}
					string cn = Utilities.GetCommonNameFromAccountName(memberDomainToBeRemoved + "\\" + memberNameToBeRemoved);
					string actionDesc =
						"The member " + memberDomainToBeRemoved + "\\" + cn +
						" was removed from the group, " + this._Domain + "\\" + this._Name +
						", by " + this._User.Domain + "\\" + this._User.Name + ".";
					string safeActionDesc = actionDesc.Replace("'", "''");
					long logEntryID = 0;
					LogEntry.AddLogEntry(
						this._AccountName, memberNameToBeRemoved, memberDomainToBeRemoved,
						this._User.Name, this._User.Domain, safeActionDesc,
						LogEntryActionType.RemoveMember, out logEntryID);
					if (_EditMode != MembershipEditMode.SelfService)
					{
						string link =
							"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
							"/GroupManager/LogDetails.aspx?Id=" + logEntryID.ToString();
						if (_fNotifyOwnersOfMembershipChanges)
							NotifyOwnerAndCoOwners((int)MessageId.RemovedMemberSubject,
								(int)MessageId.RemovedMemberBody, memberDomainToBeRemoved + "\\" + cn, link);
					}
				}
				else if (messageId == (int)MessageId.MemberNotRemoved &&
					memberNameToBeRemoved.Equals("administrator", StringComparison.InvariantCultureIgnoreCase) &&
					_Type == GroupType.SGBuiltIn)
				{
					// A failed removal of "administrator" (ignoring case) from a built-in group is
					// reported with a specific message instead of the generic one.
					messageId = (int)MessageId.CannotRemoveAdministrator;
				}
			}
			else
			{
				string redir =
					"~/GroupManager/RemoveConfirm.aspx?GroupName=" +
					Utilities.EncodeGroupSamName(this._Domain + "\\" + this._Name);
				response.Redirect(redir);
			}
			return messageId;
		}
		#endregion

		#region Membership Modification Routines (non-notifiers)
		/// <summary>
		/// Returns 0 when _Email has no disallowed characters, and otherwise returns a message ID
		/// that depends on the Exchange version and on whether the email follows the name. When it
		/// follows the name and stripping is enabled, every found character is removed from _Email
		/// and 0 is returned; for example, "Sales Team" becomes "SalesTeam".
		/// </summary>
		private int CheckEmailForBadChars()
		{
			bool fFoundBadChars = false;
			int msgId = 0;
			char[] chars = this._Email.ToCharArray();
			StringCollection badChars = new StringCollection();
			foreach (char ch in chars)
			{
				char[] disallowed = null;
				// Exch2007 rejects fifteen characters, including space, '&' and the brackets.
				// Other versions reject only '@', '[', ']', '"' and space.
				if (Config.ExchangeVersion.Exch2007 == _ExchVer)
				{
					disallowed = new char[15];
					{
						disallowed[0] = '\\';
						disallowed[1] = '/';
						disallowed[2] = '[';
						disallowed[3] = ']';
						disallowed[4] = ':';
						disallowed[5] = ';';
						disallowed[6] = '"';
						disallowed[7] = '@';
						disallowed[8] = ',';
						disallowed[9] = '<';
						disallowed[10] = '>';
						disallowed[11] = '(';
						disallowed[12] = ')';
						disallowed[13] = ' ';
						disallowed[14] = '&';
					}
				}
				else
				{
					disallowed = new char[5];
					{
						disallowed[0] = '@';
						disallowed[1] = '[';
						disallowed[2] = ']';
						disallowed[3] = '"';
						disallowed[4] = ' ';
					}
				}
				// A character found more than once is added once per occurrence. Replace removes
				// every occurrence on its first pass, so the repeats have no further effect.
				for (int i = 0; i < disallowed.Length; i++)
				{
					if (ch == disallowed[i])
					{
						string badChar = new string(ch, 1);
						badChars.Add(badChar);
						fFoundBadChars = true;
					}
				}
			}
			if (fFoundBadChars)
			{
				if (this._EmailSameAsName)
				{
					if (this._RemoveIllegalEmailChars)
					{
						foreach (string str in badChars)
							_Email = _Email.Replace(str, "");
					}
					else if (Config.ExchangeVersion.Exch2007 == _ExchVer)
					{
						msgId = (int)MessageId.IllegalCharsInEmailAddress2007NameEmailSame;
					}
					else
					{
						msgId = (int)MessageId.IllegalCharsInEmailAddressNameEmailSame;
					}
				}
				else if (Config.ExchangeVersion.Exch2007 == _ExchVer)
					msgId = (int)MessageId.IllegalCharsInEmailAddress2007NameEmailDiffer;
				else
					msgId = (int)MessageId.IllegalCharsInEmailAddress;
			}
			return msgId;
		}

		/// <summary>
		/// Returns true unless the group needs an address and a changed address is empty, has
		/// disallowed characters, or is already used by another object's mail attribute. An
		/// unchanged address is not checked again.
		/// </summary>
		private bool IsEmailOK(out int messageId)
		{
			messageId = 0;
			// The check applies to every distribution list and to mail-enabled security groups.
			if (GroupType.DLDomainLocal == _Type ||
				GroupType.DLGlobal == _Type ||
				GroupType.DLUniversal == _Type ||
				_EmailEnabled)
			{
				if (_fEmailDirty)
				{
					if (_Email == null || _Email.Equals(""))
					{
						messageId = (int)MessageId.DLNoEmailName;
						return false;
					}
					messageId = CheckEmailForBadChars();
					if (messageId != 0)
						return false;
					// Uniqueness is tested on the full address, local part plus suffix.
					if (Utilities.DoesAttributeExist("mail", (_Email + _EmailSuffix)))
					{
						if (this._EmailSameAsName)
							messageId = (int)MessageId.DLEmailInUseNameSame;
						else
							messageId = (int)MessageId.DLEmailInUse;
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Validates a changed name and trims trailing spaces from _Name first. It rejects names
		/// with characters from the list below, names shorter than MinimumNameLength once the
		/// prefix is removed, and names already used by another object. An unchanged name is not
		/// checked.
		/// </summary>
		private bool IsNameOK(out int messageId)
		{
			messageId = 0;
			if (_fNameDirty)
			{
				this._Name = this._Name.TrimEnd(' ');
				int length = this._Name.Length;
				// The prefix's length is removed from the front of the name before measuring. For
				// example, with prefix "GM-" the name "GM-Sales" counts as 5 characters. The name
				// must be at least as long as the prefix for Remove to succeed.
				if (this._Prefix != null)
				{
					string nameMinusPrefix = this._Name.Remove(0, _Prefix.Length);
					length = nameMinusPrefix.Length;
				}

				char[] badNameChars = new char[16];
				{
					badNameChars[0] = '\\';
					badNameChars[1] = '/';
					badNameChars[2] = '[';
					badNameChars[3] = ']';
					badNameChars[4] = ':';
					badNameChars[5] = ';';
					badNameChars[6] = '|';
					badNameChars[7] = '=';
					badNameChars[8] = ',';
					badNameChars[9] = '+';
					badNameChars[10] = '*';
					badNameChars[11] = '?';
					badNameChars[12] = '<';
					badNameChars[13] = '>';
					badNameChars[14] = '"';
					badNameChars[15] = '@';
				}
				// A name with any of these sixteen characters is rejected. When the name also
				// becomes the email of a group that has one, the email-specific message is
				// returned, since the same text will serve as the address.
				if (-1 != _Name.IndexOfAny(badNameChars))
				{
					if (GroupType.DLDomainLocal == _Type ||
						GroupType.DLGlobal == _Type ||
						GroupType.DLUniversal == _Type ||
						_EmailEnabled)
					{
						if (_EmailSameAsName)
						{
							if (Config.ExchangeVersion.Exch2007 == _ExchVer)
								messageId = (int)MessageId.IllegalCharsInEmailAddress2007NameEmailSame;
							else
								messageId = (int)MessageId.IllegalCharsInEmailAddressNameEmailSame;
						}
						else
							messageId = (int)MessageId.IllegalCharsInGroupName;
						return false;
					}
					// It's dependent on the mail and no matter what, '@' chars can
					// neither show up as the name or as the email address.
					messageId = (int)MessageId.IllegalCharsInGroupName;
					return false;
				}
				// For example, a minimum of 4 rejects "Ops", which has 3 characters.
				if (_MinimumNameLength > length)
				{
					messageId = (int)MessageId.MinimumNameLength;
					return false;
				}
				// Another object with the same name attribute blocks the name with GroupExists.
				if (Utilities.DoesAttributeExist("name", _Name))
				{
					messageId = (int)MessageId.GroupExists;
					return false;
				}
			}
			return true;
		}
		#endregion
		#region Recently Deleted List
		/// <summary>
		/// Purges entries whose expiry is earlier than now, comparing against UTC time in the
		/// sortable "s" pattern.
		/// </summary>
		private static void DeleteExpiredRecentlyDeletedEntries(GMPDBConnection connection)
		{
			DateTime expiration = DateTime.UtcNow;
			string deleteCommand =
				"DELETE FROM dbo.RecentlyDeleted WHERE Expiration < '" +
				expiration.ToString("s") + "';";
			SqlCommand sqlDeleteCommand = new SqlCommand(deleteCommand, connection.Connection);
			sqlDeleteCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Removes the entry for a group name that is registered again. After purging expired rows
		/// it scans rows with a nonzero DeletedId and takes the first whose account name matches
		/// ignoring case. When none matches, Id stays 0 and the delete targets DeletedId 0.
		/// </summary>
		private static void DeleteRecentlyDeletedEntry(string accountName)
		{
			long Id = 0;
			GMPDBConnection connection = new GMPDBConnection("DeleteRecentlyDeletedEntry");
			DeleteExpiredRecentlyDeletedEntries(connection);
			string query =
				"SELECT GroupAccountName, DeletedId FROM dbo.RecentlyDeleted WHERE (DeletedId != 0);";
			SqlCommand sqlCommand = new SqlCommand(query, connection.Connection);
			SqlDataReader reader = sqlCommand.ExecuteReader();
			// The rows are matched in code rather than in SQL because SaveRecentlyDeletedEntry
			// stores names in upper case, while the name passed in may use any case.
			while (reader.Read())
			{
				string nameAccount = reader.GetString(0);
				if (accountName.Equals(nameAccount, StringComparison.InvariantCultureIgnoreCase))
				{
					Id = reader.GetInt64(1);
					break;
				}
			}
			reader.Close();
			string deleteCommand =
				"DELETE FROM dbo.RecentlyDeleted WHERE DeletedId = " +
				Id.ToString() + ";";
			SqlCommand sqlDeleteCommand = new SqlCommand(deleteCommand, connection.Connection);
			sqlDeleteCommand.ExecuteNonQuery();
			connection.Close();
		}

		/// <summary>
		/// Returns the live recently deleted groups as account name to "DOMAIN\SID" pairs.
		/// NameValueCollection merges repeated account names into one comma-separated value.
		/// </summary>
		public static NameValueCollection GetRecentlyDeletedGroups()
		{
			NameValueCollection deletedGroups = new NameValueCollection();

			GMPDBConnection connection = new GMPDBConnection("GetRecentlyDeletedGroups");
			DeleteExpiredRecentlyDeletedEntries(connection);
			string query =
				"SELECT GroupAccountName, GroupSid FROM dbo.RecentlyDeleted WHERE (DeletedId != 0);";
			SqlCommand sqlCommand = new SqlCommand(query, connection.Connection);
			SqlDataReader reader = sqlCommand.ExecuteReader();
			while (reader.Read())
			{
				string groupAccountName = reader.GetString(0);
				string groupSid = reader.GetString(1);
				deletedGroups.Add(groupAccountName, groupSid);
			}
			connection.Close();
			return deletedGroups;
		}

		/// <summary>
		/// Records this group as recently deleted until the cache expiry time. The SID key and the
		/// account name are stored in upper case.
		/// </summary>
		public void SaveRecentlyDeletedEntry()
		{
			DateTime expiration = UnsafeUtilities.GetCacheExpirationTime();

			GMPDBConnection connection = new GMPDBConnection("SaveRecentlyDeletedEntry");
			DeleteExpiredRecentlyDeletedEntries(connection);

			string insertCommand =
				"INSERT dbo.RecentlyDeleted (GroupSid, GroupAccountName, Expiration) VALUES (" +
				"@GroupSid, @GroupAccountName, @Expiration);";
			SqlCommand sqlInsertCommand = new SqlCommand(insertCommand, connection.Connection);
			sqlInsertCommand.Parameters.AddWithValue("@GroupSid", _Domain.ToUpper() + "\\" + _GroupSid.ToUpper());
			sqlInsertCommand.Parameters.AddWithValue("@GroupAccountName", this._AccountName.ToUpper());
			sqlInsertCommand.Parameters.AddWithValue("@Expiration", expiration.ToString("s"));
			sqlInsertCommand.ExecuteNonQuery();
			connection.Close();
		}
		#endregion

		#region Other Methods
		/// <summary>
		/// Deletes the group for an owner and returns false for anyone else. The steps run in this
		/// order: delete the directory subtree, record it as recently deleted, log, notify the
		/// owners, then remove the database rows.
		/// </summary>
		public bool Delete(HttpRequest request)
		{
			if (!IsUserOwner())
				return false;
			string sidSubject = Utilities.GetTextualSidFromAccountName(_User.Domain + "\\" + _User.Name);
			// The key is taken from the account name, and the SID is resolved before the directory
			// object is deleted below.
			string safeSid =
				Utilities.GetGroupTextualSidFromAccountName(this._AccountName);

			// The path has no server, so the delete goes to whichever DC the default binding picks
			// rather than the cached one.
			string ldapGroupDeleteString = "LDAP://" + _DN;
			DirectoryEntry adGroupToDelete = new DirectoryEntry(ldapGroupDeleteString);
			adGroupToDelete.DeleteTree();
			this.SaveRecentlyDeletedEntry();

			long logEntryID = 0;
			LogEntry.AddGroupDeleteLogEntry(
				safeSid, this._Domain + "\\" + this._Name, sidSubject,
				sidSubject, "", LogEntryActionType.DeleteGroup, out logEntryID);
			string link =
				"http://" + UnsafeUtilities.GetAuthorityForUrl() + request.ApplicationPath +
				"/GroupManager/LogDetails.aspx?Id=" + logEntryID.ToString();
			// The notification must be sent before the CoOwners rows are deleted, because it
			// builds its recipient list from them.
			NotifyOwnerAndCoOwners((int)MessageId.DeleteGroupSubject,
				(int)MessageId.DeleteGroupBody, null, link);

			GMPDBConnection connection = null;
			SqlCommand sqlCommand = null;

			// Before we can delete the row for this group from the Group table,
			// we need to get rid of all the entries in the CoOwners table with
			// this group SID.
			string safeGroupSid = safeSid.Replace("'", "''");

			connection = new GMPDBConnection("Delete");
			sqlCommand = null;

			// Rows are deleted in the order CoOwners, Requests, then Groups, all keyed by the same
			// quoted SID.
			string deleteCoOwnerEntries =
				"DELETE FROM dbo.CoOwners WHERE GroupSid = '" +
				safeGroupSid + "'";
			sqlCommand =
				new SqlCommand(deleteCoOwnerEntries, connection.Connection);
			sqlCommand.ExecuteNonQuery();

			string deleteRequestEntries =
				"DELETE FROM dbo.Requests WHERE GroupSid = '" +
				safeGroupSid + "'";
			sqlCommand =
				new SqlCommand(deleteRequestEntries, connection.Connection);
			sqlCommand.ExecuteNonQuery();

			string deleteGroupEntry =
				"DELETE FROM dbo.Groups WHERE GroupSid = '" +
				safeGroupSid + "'";
			sqlCommand =
				new SqlCommand(deleteGroupEntry, connection.Connection);
			sqlCommand.ExecuteNonQuery();
			connection.Close();

			return true;
		}

		#region IsOwnerOverGroupMax()
		/// <summary>
		/// Returns true when the owner manages more groups of this kind (distribution lists or
		/// security groups) than the configured maximum for the user's domain. Domain admins and
		/// help services members are never over the limit.
		/// </summary>
		public bool IsOwnerOverGroupMax()
		{
			if (IsUserDomainAdmin() || IsUserHelpServices())
				return false;
			string ldapSearch = null;
			int max = 0;
			string safeOwner = EscapeLdapFilterValue(_Owner);
			// For a distribution list the search counts groups of the three DL types managed by
			// this owner. Otherwise it counts managed groups of any other type.
			if (_Type == GroupType.DLDomainLocal ||
							_Type == GroupType.DLGlobal ||
							_Type == GroupType.DLUniversal)
			{
				int dlUni = (int)GroupType.DLUniversal;
				int dlGl = (int)GroupType.DLGlobal;
				int dlDoLo = (int)GroupType.DLDomainLocal;
				ldapSearch =
					"(&(objectClass=group)" +
					"(|(groupType=" + dlUni + ")(groupType=" + dlGl + ")(groupType=" + dlDoLo + "))" +
					"(managedBy=" + safeOwner + "))";
				max = Config.GetDLMax(_User.Domain);
			}
			else
			{
				int dlUni = (int)GroupType.DLUniversal;
				int dlGl = (int)GroupType.DLGlobal;
				int dlDoLo = (int)GroupType.DLDomainLocal;
				ldapSearch =
					"(&(objectClass=group)" +
					"(!(groupType=" + dlDoLo + "))(!(groupType=" + dlGl + "))(!(groupType=" + dlUni + "))" +
					"(managedBy=" + safeOwner + "))";
				max = Config.GetSGMax(_User.Domain);
			}

			// The count is summed over every configured domain, so groups owned in other domains
			// count toward the limit.
			StringCollection allDomains = Config.GetConfiguredDomains();
			int countOwned = 0;
			foreach (string name in allDomains)
			{
				DirectoryEntry adGroup =
					Utilities.GetDirectoryEntryFromDomainFlatName(name);
				DirectorySearcher searcher =
					new DirectorySearcher(adGroup, ldapSearch);
				SearchResultCollection results = null;
				try
				{
					results = searcher.FindAll();
				}
				catch (System.Runtime.InteropServices.COMException COMe)
				{
					ErrorLog.AddErrorLog(
						"Exception on LDAP (Check Quota) to " + name,
						COMe.ToString());
					// One COM error code skips that domain after it is logged, and any other code
					// is rethrown.
					if (-2147016646 == COMe.ErrorCode)
						continue;
					else
						throw (COMe);
				}
				countOwned += results.Count;
			}
			// Reaching the maximum is allowed and only exceeding it is reported. With max 5, five
			// owned groups give false and six give true; with max 0, any owned group gives true.
			if (max >= countOwned)
				return false;
			else
				return true;
		}
		#endregion

		/// <summary>
		/// Reads the Flags column for a group given by account name. It returns false with flags 0
		/// when the SID cannot be resolved or no row exists.
		/// </summary>
		public static bool GetGroupFlags(string accountName, out int flags)
		{
			bool fSuccess = false;
			flags = 0;
			string groupSid = Utilities.GetGroupTextualSidFromAccountName(accountName);
			if (groupSid == null)
				return false;
			string safeGroupSid = groupSid.Replace("'", "''");
			GMPDBConnection connection = new GMPDBConnection("GetGroupFlags");
			string query =
				"SELECT Flags FROM dbo.Groups WHERE (GroupSid = '" + safeGroupSid + "');";
			SqlCommand sqlCommand = new SqlCommand(query, connection.Connection);
			SqlDataReader reader = sqlCommand.ExecuteReader();
			if (reader.Read())
			{
				flags = reader.GetInt32(0);
				fSuccess = true;
			}
			connection.Close();
			return fSuccess;
		}
		#endregion
	}
}
