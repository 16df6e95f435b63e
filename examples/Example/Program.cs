using System;
using System.Data;
using System.IO;
using System.Web;
using Alvoza;

namespace Example
{
    /// <summary>
    /// What the portal's administrator and then a user first do, through the library as the
    /// portal's pages call it: global settings, the domain's configuration, a new distribution
    /// list, a member, a co-owner and the list of co-owners. Run as the service account.
    /// </summary>
    class Program
    {
        static HttpResponse Page(string query)
        {
            HttpResponse response = new HttpResponse(new StringWriter());
            HttpContext.Current = new HttpContext(new HttpRequest("Default.aspx", "http://localhost/GMP/Default.aspx", query), response);
            return response;
        }

        static int Main(string[] args)
        {
            // The evaluation check comes first, as on every page of the portal.
            if (Utilities.IsEvaluationOver())
            {
                Console.WriteLine("The evaluation period of the Group Management Portal is over.");
                return 1;
            }
            AppDomain.CurrentDomain.SetData(".appVPath", "/GMP");
            HttpResponse response = Page("");
            string groupName = args.Length > 0 ? args[0] : "Example Team";

            // The administrator: global settings, then the domain.
            Config.SetGlobalConfig("localhost", MembershipEditMode.OwnerApprovalRequired,
                CoOwnerRights.CoOwnersEditMembershipOnly, true, true, DeliveryReport.ToOriginator,
                Config.ExchangeVersion.Exch2003, false, false, null, null, true,
                "Group Management Portal", false, false, false);
            Console.WriteLine("Global settings saved: mail server " + Config.GetExchangeServer() +
                ", title \"" + Config.GetTitle(false) + "\"");
            int saved = Utilities.SaveDomainInfo(!Config.IsConfiguredDomain("CORP"), "CORP",
                "Distribution Lists", "10", GroupType.DLUniversal, null,
                "Security Groups", "10", GroupType.SGGlobal, null,
                true, false, 3, "corp.example.com", (int)DomainFlags.None);
            Console.WriteLine("Domain CORP configured (status " + saved + "), e-mail suffix " + Config.GetEmailSuffix("CORP"));

            // A user, CORP\jdoe, creates a distribution list.
            UserObject user = new UserObject("CORP\\jdoe");
            Group group = Utilities.GetCurrentGroup(HttpContext.Current.Request, response, user, true, false);
            group.Name = groupName;
            group.EmailEnabled = true;
            group.EmailSuffix = Config.GetEmailSuffix("CORP");
            group.Email = groupName.Replace(" ", "-").ToLowerInvariant();
            group.Description = "Created by the example";
            int messageId;
            bool created = group.Save(response, out messageId);
            Console.WriteLine("Created " + group.AccountName + ": " + created + " (message " + (MessageId)messageId + "), " + group.Email + group.EmailSuffix);
            if (!created)
            {
                return 1;
            }

            // The owner adds a member and a co-owner, then lists the co-owners.
            int added = group.AddMember(HttpContext.Current.Request, response, "~/Default.aspx", "asmith", "CORP", "user", null);
            Console.WriteLine("Added CORP\\asmith: status " + added + (added == (int)MessageId.MemberAdded ? ", member added" : ""));
            long logId = Utilities.AddCoOwnerToGroup(false, "CORP\\bwong", "CORP\\" + group.GroupSid, "CORP\\jdoe");
            Console.WriteLine("Added co-owner CORP\\bwong (log entry " + logId + ")");
            DataTable coOwners = new CoOwnershipDataSource().GetCoOwnershipList(group.AccountName).Tables[0];
            Console.WriteLine("Co-owners of " + group.AccountName + ":");
            foreach (DataRow row in coOwners.Rows)
            {
                Console.WriteLine("    " + row["Domain"] + "\\" + row["SamName"] + " (" + row["Name"] + ", " + row["Type"] + ")");
            }
            return 0;
        }
    }
}
