using System;
using System.Data.SqlClient;

namespace Alvoza
{
    /// <summary>
    /// This class writes the action log, one row of dbo.Logs per action.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Logs the approval or denial of a request; the request's row gives the group, the
        /// member and the kind of request.
        /// </summary>
        public static void AddLogEntry(long requestId, string requestorAccountName,
            string information, bool denied, out long logId)
        {
            logId = 0;
            string groupSid = null;
            string memberSid = null;
            RequestType requestType = RequestType.Join;

            GMPDBConnection conn = new GMPDBConnection("AddLogEntry");
            string command = "SELECT GroupSid, MemberSid, RequestType FROM dbo.Requests " +
                "WHERE (RequestId = @RequestId)";
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            sqlComm.Parameters.AddWithValue("@RequestId", requestId);
            SqlDataReader sqlReader = sqlComm.ExecuteReader();
            bool found = sqlReader.Read();
            if (found)
            {
                groupSid = sqlReader.GetString(0);
                memberSid = sqlReader.GetString(1);
                requestType = (RequestType)sqlReader.GetInt32(2);
            }
            conn.Close();

            if (!found)
            {
                return;
            }

            LogEntryActionType type;
            if (requestType == RequestType.Join)
            {
                type = denied ? LogEntryActionType.DenyAddRequest : LogEntryActionType.AddMember;
            }
            else
            {
                type = denied ? LogEntryActionType.DenyLeaveRequest : LogEntryActionType.RemoveMember;
            }

            string requestorSid = Utilities.GetTextualSidFromAccountName(requestorAccountName);
            AddLogEntry(groupSid, memberSid, requestorSid, information, type, out logId);
        }

        /// <summary>
        /// Logs an action given the account names of the group, the member and the requestor.
        /// </summary>
        public static void AddLogEntry(string groupAccountName, string memberName,
            string memberDomain, string requestorName, string requestorDomain,
            string information, LogEntryActionType type, out long logId)
        {
            string groupSid = Utilities.GetGroupTextualSidFromAccountName(groupAccountName);
            string memberSid = Utilities.GetTextualSidFromAccountName(memberDomain + "\\" + memberName);
            string requestorSid = Utilities.GetTextualSidFromAccountName(requestorDomain + "\\" + requestorName);
            AddLogEntry(groupSid, memberSid, requestorSid, information, type, out logId);
        }

        /// <summary>
        /// Logs the deletion of a group, whose SID no longer resolves; the information keeps the
        /// group's account name.
        /// </summary>
        public static void AddGroupDeleteLogEntry(string groupSid, string groupAccountName,
            string memberSid, string requestorSid, string information, LogEntryActionType type,
            out long logId)
        {
            AddLogEntry(groupSid, memberSid, requestorSid,
                "Group - " + groupAccountName + "\n" + information, type, out logId);
        }

        /// <summary>
        /// Logs an action given the textual SIDs of the group, the member and the requestor.
        /// </summary>
        public static void AddLogEntry(string groupSid, string memberSid, string requestorSid,
            string information, LogEntryActionType type, out long logId)
        {
            logId = 0;
            GMPDBConnection conn = new GMPDBConnection("AddLogEntry");

            string command = "INSERT dbo.Logs (GroupSid, MemberSid, RequestorSid, ActionType, " +
                "Information) VALUES (@GroupSid, @MemberSid, @RequestorSid, @ActionType, " +
                "@Information); SELECT LogId FROM dbo.Logs WHERE LogId = @@Identity;";
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            sqlComm.Parameters.AddWithValue("@GroupSid", groupSid ?? "");
            sqlComm.Parameters.AddWithValue("@MemberSid", memberSid ?? "");
            sqlComm.Parameters.AddWithValue("@RequestorSid", (object)requestorSid ?? DBNull.Value);
            sqlComm.Parameters.AddWithValue("@ActionType", (int)type);
            sqlComm.Parameters.AddWithValue("@Information", information ?? "");
            SqlDataReader sqlReader = sqlComm.ExecuteReader();
            if (sqlReader.Read())
            {
                logId = sqlReader.GetInt64(0);
            }

            conn.Close();
        }
    }
}
