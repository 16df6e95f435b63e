using System;
using System.Web; //for SendMail 
using System.Management.Automation.Runspaces;
using System.Management.Automation;


namespace Alvoza
{
	public class ExchUtilities
    {
		public static void ExchSendMail(string to, string subject, string body)
		{
			string from = Config.GetServiceAccountEmail();
			string exchSvr = Config.GetExchangeServer();

			try {
				// With no service account address configured, nothing is sent and nothing is
				// logged.
				if (from != null) {
					System.Web.Mail.MailMessage msg = new System.Web.Mail.MailMessage();
					msg.To = to;
					msg.From = from;
					msg.Subject = subject;
					msg.Body = body;
					msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", "2"); // turn on authentication for SMTP
					// SmtpServer is static, so this setting applies to every send in the process.
					System.Web.Mail.SmtpMail.SmtpServer = exchSvr;
					System.Web.Mail.SmtpMail.Send(msg);
				}
			} catch (Exception e) {
				// Send failures are logged, never thrown, so callers cannot tell whether mail went
				// out. The log entry holds the full message body.
				ErrorLog.AddErrorLog("ExchSendMail", "Exchange Server - " + exchSvr + "\nFrom - " + from + "\nTo - " + to
					+ "\nSubject - " + subject + "\nBody - " + body + "\n\n" + e.ToString());
			}
		}
        public static bool IsExch2007MgmtShellAvailable()
        {
            bool retval = false;
            try
            {
                //create a runspace (configuration for Exchange 2007 Management Shell)
                RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();

                //add the Exchange 2007 management shell snap-in
                PSSnapInException warning = null;
                // A missing snap-in throws, which makes this report false; warnings are ignored.
                rsConfig.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);

                //create the runspace with the rs configuration
                Runspace runspace = RunspaceFactory.CreateRunspace(rsConfig);
                // Opening succeeds only when the snap-in loaded. The runspace is closed again at
                // once.
                runspace.Open();
                runspace.Close();
                retval=true;

            }
            catch(Exception)
            {
                retval = false;
            }
            return retval;
        }
         

	}
}
