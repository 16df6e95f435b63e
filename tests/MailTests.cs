/*
 * Sends mail through Utilities.SendMail under each Exchange setting and finds the saved message by
 * a GUID subject, so older messages never match. The envelope headers in each saved file show the
 * sender and recipient. The 2007 test also saves a group through the Exchange 2007 shell path and
 * checks its address and display name in the directory. The last test points at a server with
 * nothing listening and expects an error row instead of an exception.
 */
using System;
using System.DirectoryServices;
using Alvoza;
using Xunit;

namespace Tests
{
    // Mail through the SMTP stand-in on both Exchange paths, and the Exchange 2007 shell.
    public class MailTests
    {
        [Fact]
        public void SendMailOnExchange2003GoesFromTheServiceAccount()
        {
            Env.ConfigureMail("localhost", Config.ExchangeVersion.Exch2003);
            string subject = "Test 2003 " + Guid.NewGuid();
            Utilities.SendMail("jdoe@corp.example.com", subject, "Hello");

            // Assert.Single also fails if the subject was saved more than once.
            string message = Assert.Single(Env.Mail(subject));
            Assert.Contains("X-Envelope-From: gmpsvc@corp.example.com", message);
            Assert.Contains("X-Envelope-To: jdoe@corp.example.com", message);
            Assert.Contains("Hello", message);
        }

        [Fact]
        public void Exchange2007SendsMailAndSetsTheGroupThroughTheShell()
        {
            Env.ConfigureMail("localhost", Config.ExchangeVersion.Exch2007);
            Assert.True(ExchUtilities.IsExch2007MgmtShellAvailable());
            string subject = "Test 2007 " + Guid.NewGuid();
            Utilities.SendMail("asmith@corp.example.com", subject, "Hello 2007");
            Assert.Contains("X-Envelope-From: gmpsvc@corp.example.com", Assert.Single(Env.Mail(subject)));

            // The group is built directly for an existing directory group, acting as the service
            // account, without a page request.
            Group group = new Group("Newsletter", "CORP", new UserObject("CORP\\gmpsvc"));
            group.Email = "company-news";
            group.DisplayName = "Company News";
            Assert.True(group.SaveExch2007());
            Assert.Equal("company-news@corp.example.com", Utilities.GetObjectEmail("CORP\\Newsletter"));
            DirectoryEntry entry = new DirectoryEntry("LDAP://CN=Newsletter,OU=Distribution Lists,DC=corp,DC=example,DC=com");
            Assert.Equal("Company News", entry.Properties["displayName"].Value);
        }

        [Fact]
        public void AFailedSendIsLoggedNotThrown()
        {
            // No mail server listens on this loopback address.
            Env.ConfigureMail("127.0.0.2", Config.ExchangeVersion.Exch2003);
            string subject = "Unsent " + Guid.NewGuid();
            Utilities.SendMail("jdoe@corp.example.com", subject, "Hello");

            Assert.Empty(Env.Mail(subject));
            Assert.Single(Env.Query("SELECT ErrorId FROM dbo.Errors WHERE ErrorType = 'SendMail' AND ErrorText LIKE @p0", "%" + subject + "%"));
        }
    }
}
