/*
 * Walks one list through the whole request cycle under owner approval. A join request is recorded
 * and then approved; a leave request is denied, filed again and approved. A last leave by someone
 * no longer a member fails. Each step is checked against the Requests table, the mail captured by
 * Env.Mail, the log entries and, after approvals, the list's membership in the directory. A fresh
 * web request is set up with Env.WebRequest(null) before each approval.
 */
using System.Web;
using Alvoza;
using Xunit;

namespace Tests
{
    // Requests to join and to leave, approved or denied by the owner.
    public class RequestTests
    {
        [Fact]
        public void RequestsAreRecordedThenApprovedOrDenied()
        {
            // Mail and domain settings come first; the notifications checked below are captured
            // through them.
            Env.ConfigureMail("localhost", Config.ExchangeVersion.Exch2003);
            Env.ConfigureDomain();
            const string list = "CORP\\Request Test List";
            // The group is keyed by domain plus SID, the form every Requests and log query below
            // uses.
            string key = "CORP\\" + Env.CreateList("CORP\\bwong", "Request Test List").GroupSid;
            // With owner approval a join or leave is stored as a pending request instead of
            // changing membership at once.
            Env.SetEditMode(list, "CORP\\bwong", MembershipEditMode.OwnerApprovalRequired);

            Group group = Env.OpenGroup(list, "CORP\\jdoe");
            Assert.Equal((int)MessageId.JoinRequestAdded, group.AddJoinRequest(HttpContext.Current.Request, "jdoe", "CORP", "jdoe", "CORP", "For the project"));
            // A second join by the same user while the first is pending returns 33 and adds no
            // row, as the Single check on the next line confirms.
            Assert.Equal(33, group.AddJoinRequest(HttpContext.Current.Request, "jdoe", "CORP", "jdoe", "CORP", "Again"));
            // Assert.Single checks that there is exactly one pending row and returns it; the ID
            // column comes back as a long.
            long joinId = (long)Assert.Single(Env.Query("SELECT RequestId FROM dbo.Requests WHERE GroupSid = @p0", key))[0];
            // The request type is recovered from the ID alone.
            Assert.Equal(RequestType.Join, Utilities.GetRequestTypeFromRequestId(joinId));
            string memberName, memberDomain, memberDN, groupName, groupDomain;
            Utilities.GetRequestInfo(joinId, out memberName, out memberDomain, out memberDN, out groupName, out groupDomain);
            Assert.Equal(new[] { "jdoe", "CORP", Env.Dn("John Doe", "Staff"), "Request Test List", "CORP" },
                new[] { memberName, memberDomain, memberDN, groupName, groupDomain });
            Assert.Contains("The user requesting membership is CORP\\John Doe.", Assert.Single(Env.Mail("Subject: Request submitted to join - " + list)));
            Assert.Single(Env.Logs(key, LogEntryActionType.AddRequestToJoin));

            Env.WebRequest(null);
            // Approval adds the requester to the list, mails the requester and the owners, logs
            // AddMember and deletes the pending row.
            Assert.Equal((int)MessageId.MemberAdded, Utilities.ApproveRequest(HttpContext.Current.Request, joinId, RequestType.Join, "CORP\\bwong"));
            Assert.True(Env.Members("Request Test List", Env.DLOU).Contains(Env.Dn("John Doe", "Staff")));
            Assert.Contains("X-Envelope-To: jdoe@corp.example.com", Assert.Single(Env.Mail("Subject: Request to join group - " + list + " approved.")));
            Assert.Single(Env.Mail("Subject: Join request approved for group - " + list));
            Assert.Single(Env.Logs(key, LogEntryActionType.AddMember));
            Assert.Empty(Env.Query("SELECT RequestId FROM dbo.Requests WHERE GroupSid = @p0", key));

            group = Env.OpenGroup(list, "CORP\\jdoe");
            // The Group is reopened, and a leave request is filed by the user who is now a member.
            Assert.Equal((int)MessageId.RemoveRequestAdded, group.AddRemoveRequest(HttpContext.Current.Request, "jdoe", "CORP", "jdoe", "CORP", "Done"));
            long leaveId = (long)Env.Query("SELECT RequestId FROM dbo.Requests WHERE GroupSid = @p0", key)[0][0];
            Assert.Equal(RequestType.Remove, Utilities.GetRequestTypeFromRequestId(leaveId));
            // DenyRequest returns true, mails the requester with the reason at the end of the
            // body, logs the denial and deletes the row.
            Assert.True(Utilities.DenyRequest(leaveId, "CORP\\bwong", "Still needed"));
            Assert.EndsWith("The reason for the denial follows:\r\n\r\nStill needed\r\n",
                Assert.Single(Env.Mail("Subject: Request to leave group - " + list + " denied.")));
            Assert.Single(Env.Logs(key, LogEntryActionType.DenyLeaveRequest));
            Assert.Empty(Env.Query("SELECT RequestId FROM dbo.Requests WHERE GroupSid = @p0", key));
            // Denying an ID that no longer exists returns false.
            Assert.False(Utilities.DenyRequest(leaveId, "CORP\\bwong", "Gone"));

            // The same Group object files the next leave request without being reopened.
            group.AddRemoveRequest(HttpContext.Current.Request, "jdoe", "CORP", "jdoe", "CORP", "Done now");
            leaveId = (long)Env.Query("SELECT RequestId FROM dbo.Requests WHERE GroupSid = @p0", key)[0][0];
            Env.WebRequest(null);
            Assert.Equal((int)MessageId.MemberRemoved, Utilities.ApproveRequest(HttpContext.Current.Request, leaveId, RequestType.Remove, "CORP\\bwong"));
            Assert.False(Env.Members("Request Test List", Env.DLOU).Contains(Env.Dn("John Doe", "Staff")));
            Assert.Single(Env.Logs(key, LogEntryActionType.RemoveMember));

            // A member who could not be removed is not told that the request was approved, and it
            // stays.
            group.AddRemoveRequest(HttpContext.Current.Request, "jdoe", "CORP", "jdoe", "CORP", "Not a member");
            leaveId = (long)Env.Query("SELECT RequestId FROM dbo.Requests WHERE GroupSid = @p0", key)[0][0];
            Env.WebRequest(null);
            // The user is already gone, so approval reports MemberNotRemoved. The single approved
            // mail is the one from the earlier removal, and the pending row is kept.
            Assert.Equal((int)MessageId.MemberNotRemoved, Utilities.ApproveRequest(HttpContext.Current.Request, leaveId, RequestType.Remove, "CORP\\bwong"));
            Assert.Single(Env.Mail("Subject: Request to leave group - " + list + " approved."));
            Assert.Single(Env.Query("SELECT RequestId FROM dbo.Requests WHERE RequestId = @p0", leaveId));
        }
    }
}
