/*
 * Builds notification text from a fixed table of templates. Callers pass one of the integer ids,
 * and GetMessage takes the template at that index and fills in its placeholders. The ids come in
 * Subject/Body pairs for notifications, plus single prompts that ask for a business justification
 * or a reason for denial. Each id is simply a position in the messages array, so the constants and
 * the array order must stay in step.
 */
using System;

namespace Alvoza
{
    public class NotificationMessages
    {
        /// <summary>
        /// Placeholders filled by GetMessage. A template may use each one more than once, and every
        /// occurrence is replaced.
        /// </summary>
        public const string GroupNameIndicator = "<groupname>";
        public const string UserNameIndicator = "<username>";
        public const string LinkIndicator = "<link>";

        /// <summary>
        /// Each constant is an index into messages, from 0 to 31, matching its 32 entries.
        /// Inserting a template in the array shifts every later id.
        /// </summary>
        public const int NoMessage = 0;
        public const int JoinRequestSubmittedSubject = 1;
        public const int JoinRequestSubmittedBody = 2;
        public const int MemberAddedSubject = 3;
        public const int MemberAddedBody = 4;
        public const int RemoveRequestSubmittedSubject = 5;
        public const int RemoveRequestSubmittedBody = 6;
        public const int MemberRemovedSubject = 7;
        public const int MemberRemovedBody = 8;
        public const int CoOwnerAdditionSubject = 9;
        public const int CoOwnerAdditionBody = 10;
        public const int CoOwnerRemovalSubject = 11;
        public const int CoOwnerRemovalBody = 12;
        public const int GroupDeletionSubject = 13;
        public const int GroupDeletionBody = 14;
        public const int OwnerChangedSubject = 15;
        public const int OwnerChangedBody = 16;
        /// <summary>
        /// Ids 17 to 20 and id 27 are single prompt texts, not subject/body pairs.
        /// </summary>
        public const int JoinBusinessJustificationMessage = 17;
        public const int LeaveBusinessJustificationMessage = 18;
        public const int DenyJoinRequestMessage = 19;
        public const int DenyLeaveRequestMessage = 20;
        /// <summary>
        /// For ids 21 and 22, the &lt;username&gt; slot carries the source group's name, not a
        /// user.
        /// </summary>
        public const int AddedMembersFromGroupSubject = 21;
        public const int AddedMembersFromGroupBody = 22;
        public const int MultipleMembersAddedSubject = 23;
        public const int MultipleMembersAddedBody = 24;
        public const int MultipleMembersRemovedSubject = 25;
        public const int MultipleMembersRemovedBody = 26;
        /// <summary>
        /// In this prompt, the &lt;username&gt; slot carries the resource name.
        /// </summary>
        public const int RequestResourceAccessBusinessJustificationMessage = 27;
        public const int JoinRequestApprovedSubject = 28;
        public const int JoinRequestApprovedBody = 29;
        public const int RemoveRequestApprovedSubject = 30;
        public const int RemoveRequestApprovedBody = 31;

        /// <summary>
        /// An id outside 0 to 31 throws IndexOutOfRangeException, and a null argument leaves its
        /// placeholder in the text. Replacement runs in the order group name, user name, link, so
        /// text inserted earlier is scanned by the later replacements. For example, GetMessage(3,
        /// "Sales", "user1", null) returns "Member added to group - Sales by user1."
        /// </summary>
        public static string GetMessage(int messageId, string groupAccountName, string userAccountName, string link)
        {
            string message = messages[messageId];

            if (groupAccountName != null)
                message = message.Replace(GroupNameIndicator, groupAccountName);

            if (userAccountName != null)
                message = message.Replace(UserNameIndicator, userAccountName);

            if (link != null)
                message = message.Replace(LinkIndicator, link);

            return message;
        }

        /// <summary>
        /// The entry order defines the ids. Each entry is one template, and those split over
        /// several lines are joined with +. The bodies for ids 22, 24 and 26 end in
        /// "&lt;link&gt;.", so a period follows the inserted link.
        /// </summary>
        static string[] messages = { "No message.",
            "Request submitted to join - <groupname> by <username>.",
            "A request has been submitted to join the group, <groupname>.\n\n" +
            "The user requesting membership is <username>.\n\n" +
            "To view the request you may click on the link below.\n\n" +
            "<link>",
            "Member added to group - <groupname> by <username>.",
            "The user, <username>, has been added as a member of the group, <groupname>.\n\n" +
            "To view the details of the action adding this member click on the link below.\n\n" +
            "<link>",
            "Request submitted to leave group - <groupname> by <username>.",
            "A request has been submitted to leave the group, <groupname>.\n\n" +
            "The user requesting to be removed is <username>.\n\n" +
            "To view the request you may click on the link below.\n\n" +
            "<link>",
            "Member, <username>, removed from group, <groupname>.",
            "The user, <username>, has been removed as a member of the group, <groupname>.\n\n" +
            "To view the details of the action removing this member click on the link below.\n\n" +
            "<link>",
            "Owner added to group - <groupname>, <username>.",
            "A new co-owner, <username>, has been added to the group, <groupname>.\n\n" +
            "To view the details of the action click on the link below.\n\n" +
            "<link>",
            "Owner removed from group - <groupname>, <username>.",
            "A co-owner, <username>, has been removed from the group, <groupname>.\n\n" +
            "To view the details of the action click on the link below.\n\n" +
            "<link>",
            "Group deleted - <groupname>.",
            "The group, <groupname>, has been deleted.\n\n" +
            "To view details of the deletion click on the link below.\n\n" +
            "<link>",
            "The owner of the group, <groupname>, has been changed.",
            "The owner of the group, <groupname>, has been changed.\n" +
            "The new owner is <username>.\n\n" +
            "To view details of the change click on the link below.\n\n" +
            "<link>",
            "Please provide a business justification to join the group, <groupname>.",
            "Please provide a business justification for leaving the group, <groupname>.",
            "Please provide an explanation why the request by <username> to join " +
            "<groupname> is being denied.",
            "Please provide an explanation why the request by <username> to leave " +
            "<groupname> is being denied.",
            "Members from <username> were added to <groupname>.",
            "Members from source group, <username>, were added to <groupname>.\n\n" +
            "To view details of the change click on the link below.\n\n" +
            "<link>.",
            "Members were added to <groupname>.",
            "Members were added to <groupname>.\n\n" +
            "To view details of the change click on the link below.\n\n" +
            "<link>.",
            "Members were removed from <groupname>.",
            "Members were removed from <groupname>.\n\n" +
            "To view details of the change click on the link below.\n\n" +
            "<link>.",
            "Access to the resource, <username>, is provided through membership in the " +
            "group, <groupname>. Please provide a business justification indicating why " +
            "you need access.",
            "Join request approved for group - <groupname> by <username>.",
            "The join request by the user, <username>, has been approved and the user added " +
            "as a member of the group, <groupname>.\n\n" +
            "To view the details of the approval click on the link below.\n\n" +
            "<link>",
            "Remove request approved for, <username>, from group, <groupname>.",
            "The remove request by the user, <username>, has been approved and user removed " +
            "as a member of the group, <groupname>.\n\n" +
            "To view the details of the approval click on the link below.\n\n" +
            "<link>" };
    }
}
