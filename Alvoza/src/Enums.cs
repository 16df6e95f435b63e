namespace Alvoza
{
    public enum LogEntryActionType
    {
        /// <summary>
        /// These numbers identify audit log entries, so existing values keep their meaning and
        /// should not be renumbered.
        /// </summary>
        AddMember = 1,                     // User Added to group
        RemoveMember = 2,                  // User Removed from group
        DenyAddRequest = 3,                // Add Request Denied
        DenyLeaveRequest = 4,              // Leave Request Denied
        AddCoOwner = 5,                    // Coowner Added
        RemoveCoOwner = 6,                 // Coowner Removed
        ChangedOwner = 7,                  // Group Owner Changed
        CreateGroup = 8,                   // Group Created
        UpdateGroupInformation = 9,        // Information about group updated
        DeleteGroup = 10,                  // Group deleted
        AddRequestToJoin = 11,             // User added request to join group
        AddRequestToLeave = 12,            // User added request to leave group
        AddMembersFromAnotherGroup = 13,   // All members of a group added as individuals
        AddedExistingGroup = 14,           // Existing single group added
        AddMultipleMembers = 15,           // Multiple members added at once
        RemoveMultipleMembers = 16,        // Multiple members removed at once
    }

    public enum MembershipEditMode
    {
        SelfService = 1,              // Self Service
        OwnerNotified = 2,            // Open but Owner Notified
        OwnerApprovalRequired = 3,    // Owner Approval Required
    }

    public enum DomainFlags
    {
        None = 0,
        RestrictManagement = 1,
    }

    public enum CoOwnerRights
    {
        CoOwnersFullRights = 0,
        CoOwnersEditMembershipOnly = 1,
    }

    public enum GroupFlags
    {
        None = 0,
        /// <summary>
        /// Bit values that can be combined: 3 means both flags are set.
        /// </summary>
        AllowMembersToRemove = 1,    // Allow Members to Remove warning only
        TurnOffMembershipChangeNotifications = 2,    // Turn off Membership Change notifications to Owner(s) / CoOwner(s)
    }

    public enum GroupType
    {
        /// <summary>
        /// Distribution group types carry only the scope bit; security group types also set the top
        /// bit, which makes them negative as an int.
        /// </summary>
        DLDomainLocal = 4,
        DLGlobal = 2,
        DLUniversal = 8,
        /// <summary>
        /// Built-in (1) and domain local (4) scope bits together with the security bit.
        /// </summary>
        SGBuiltIn = -2147483643,
        SGDomainLocal = -2147483644,
        SGGlobal = -2147483646,
        SGUniversal = -2147483640,
    }

    public enum DeliveryReport
    {
        None = 0,    // None
        ToOwner = 1,    // Notify only group Owner(s) when request is not approved
        ToOriginator = 2,    // Notify only the originator when request is not approved
    }

    public enum RequestType
    {
        Join = 1,    // Request to Join
        Remove = 2,    // Request to Leave
    }

    public enum NameType
    {
        UnknownName = 0,
        FullyQualifiedDN = 1,
        SamCompatible = 2,
        DisplayName = 3,
        /// <summary>
        /// These values are not consecutive; they match the name format codes passed to the name
        /// translation service, so they must not be renumbered.
        /// </summary>
        UniqueId = 6,
        NameCanonical = 7,
        UPN = 8,
        NameDNSDomain = 12,
    }

    public enum RequestState
    {
        ApprovalRequired = 1,
    }

    public enum CoOwnerType
    {
        Unknown = 0,
        User = 1,
        Group = 2,
    }

    /// <summary>
    /// Bit flags that can be combined, so every new member needs its own distinct bit.
    /// </summary>
    public enum GlobalAdditionalFlags : int
    {
        NO_GROUPS_AS_MEMBERS_BIT = 0x00000001,    // Do not display local/hidden/built-in groups as members
        DONT_SHOW_OPTION_TO_DISALLOW_REQUESTS_BIT = 0x00000002,    // SENSITIVE-DO NOT CHANGE THIS VALUE
    }

    /// <summary>
    /// Status numbers returned by the membership and request calls, the notification ids passed to
    /// NotifyOwnerAndCoOwners (these index NotificationMessages and take its ids), and the page
    /// message numbers, which are kept apart from every status number the code returns.
    /// </summary>
    public enum MessageId
    {
        // Notification subject and body ids, as in NotificationMessages.
        JoinRequestSubject = NotificationMessages.JoinRequestSubmittedSubject,
        JoinRequestBody = NotificationMessages.JoinRequestSubmittedBody,
        AddedMemberSubject = NotificationMessages.MemberAddedSubject,
        AddedMemberBody = NotificationMessages.MemberAddedBody,
        RemoveRequestSubject = NotificationMessages.RemoveRequestSubmittedSubject,
        RemoveRequestBody = NotificationMessages.RemoveRequestSubmittedBody,
        RemovedMemberSubject = NotificationMessages.MemberRemovedSubject,
        RemovedMemberBody = NotificationMessages.MemberRemovedBody,
        DeleteGroupSubject = NotificationMessages.GroupDeletionSubject,
        DeleteGroupBody = NotificationMessages.GroupDeletionBody,
        ChangedOwnerSubject = NotificationMessages.OwnerChangedSubject,
        ChangedOwnerBody = NotificationMessages.OwnerChangedBody,
        AddedMembersFromGroupSubject = NotificationMessages.AddedMembersFromGroupSubject,
        AddedMembersFromGroupBody = NotificationMessages.AddedMembersFromGroupBody,
        AddedMembersSubject = NotificationMessages.MultipleMembersAddedSubject,
        AddedMembersBody = NotificationMessages.MultipleMembersAddedBody,
        RemovedMembersSubject = NotificationMessages.MultipleMembersRemovedSubject,
        RemovedMembersBody = NotificationMessages.MultipleMembersRemovedBody,

        // Status numbers returned by Utilities.
        MemberAdded = 3,
        JoinRequestAdded = 14,
        RemoveRequestAdded = 15,
        MemberRemoved = 18,
        GroupMemberAdded = 25,
        PublicFolderAdded = 26,
        ContactAdded = 27,
        MemberNotRemoved = 32,

        // Page messages.
        GroupOUNoExist = 41,
        DLCreate = 42,
        SGCreate = 43,
        DLUpdate = 44,
        SGUpdate = 45,
        AttemptedUpdateNotOwner = 46,
        UpdateGroup = 47,
        CreateGroup = 48,
        ExchangeUpdateFailed = 49,
        GroupExists = 50,
        MinimumNameLength = 51,
        IllegalCharsInGroupName = 52,
        IllegalCharsInEmailAddress = 53,
        IllegalCharsInEmailAddressNameEmailSame = 54,
        IllegalCharsInEmailAddress2007NameEmailSame = 55,
        IllegalCharsInEmailAddress2007NameEmailDiffer = 56,
        DLEmailInUse = 58,
        DLEmailInUseNameSame = 59,
        DLNoEmailName = 60,
        MembersAdded = 61,
        SomeMembersNotAdded = 62,
        MembersRemoved = 63,
        SomeMembersNotRemoved = 65,
        CannotRemoveAdministrator = 66,
    }
}
