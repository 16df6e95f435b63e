/*
 * Checks pure string helpers of the library: message templates with tokens such as <groupname>,
 * error texts, account-name and DN splitting, and group-name escaping for URLs. Each test calls a
 * static method directly and compares exact strings.
 */
using System;
using Alvoza;
using Xunit;

namespace Tests
{
    // Rules of the library that need no directory, database or Windows API.
    public class RuleTests
    {
        [Fact]
        public void GetMessageFillsEveryTokenAndIndexesById()
        {
            string body = NotificationMessages.GetMessage(NotificationMessages.MemberAddedBody,
                "CORP\\Sales", "CORP\\jdoe", "http://host/GMP");
            // Arguments go in the order group, user, link, each filling its own token; here the
            // link ends the body.
            Assert.StartsWith("The user, CORP\\jdoe, has been added as a member of the group, CORP\\Sales.", body);
            Assert.EndsWith("http://host/GMP", body);

            // A null argument leaves its token in place.
            Assert.Equal("Group deleted - <groupname>.",
                NotificationMessages.GetMessage(NotificationMessages.GroupDeletionSubject, null, null, null));
            // Tokens are filled independently: with a user but no group or link, only the user
            // token changes.
            Assert.StartsWith("Remove request approved for, u,",
                NotificationMessages.GetMessage(NotificationMessages.RemoveRequestApprovedSubject, "g", "u", null));
            // Message IDs index an array; 32 is past its end, so the call throws.
            Assert.Throws<IndexOutOfRangeException>(() => NotificationMessages.GetMessage(32, "g", "u", "l"));
        }

        [Fact]
        public void MessageIdNotificationsPointAtTheirTexts()
        {
            Assert.StartsWith("Request submitted to join",
                NotificationMessages.GetMessage((int)MessageId.JoinRequestSubject, "g", "u", null));
            Assert.StartsWith("Members were removed from g.\n",
                NotificationMessages.GetMessage((int)MessageId.RemovedMembersBody, "g", "u", null));
        }

        [Fact]
        public void GetErrorMessageReplacesTheGroupToken()
        {
            Assert.Equal("An email notification was unable to be sent to the owners and co-owners of the group, CORP\\Sales, because no email addresses were found.",
                ErrorLog.GetErrorMessage(ErrorLog.NoEmailForOwnerAndCoOwner, "CORP\\Sales"));
            // With a null group, the template comes back unchanged, token and all.
            Assert.Equal(ErrorLog.NoEmailForOwnerAndCoOwner, ErrorLog.GetErrorMessage(ErrorLog.NoEmailForOwnerAndCoOwner, null));
        }

        [Fact]
        public void ParseAccountNameSplitsAtTheFirstBackslash()
        {
            string name;
            string domain;
            // Only the first backslash splits, so the rest, backslash included, is kept as the
            // account name.
            Utilities.ParseAccountName("CORP\\jdoe\\x", out name, out domain);
            Assert.Equal("CORP", domain);
            Assert.Equal("jdoe\\x", name);
        }

        [Fact]
        public void GroupNamesAreEscapedForUrls()
        {
            // EscapeGroupName backslash-escapes #, while EncodeGroupSamName percent-encodes # as
            // %23 and & as %26.
            Assert.Equal("a\\#b", Utilities.EscapeGroupName("a#b"));
            Assert.Equal("a%23b%26c", Utilities.EncodeGroupSamName("a#b&c"));
        }

        [Fact]
        public void GetNameFromDNTakesTheFirstRdnValue()
        {
            // Returns the value of the first RDN without its attribute type.
            Assert.Equal("Sales Team", Utilities.GetNameFromDN("CN=Sales Team,OU=Lists,DC=corp,DC=example,DC=com"));
            // The split is at the first comma, escaped or not.
            Assert.Equal("Smith\\", Utilities.GetNameFromDN("CN=Smith\\, John,OU=Users,DC=corp"));
        }
    }
}
