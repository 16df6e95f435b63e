/*
 * Checks, against fixed directory data, that SIDs convert between text and binary, that account,
 * domain and distinguished names translate between forms, and that password logon accepts one user
 * under several name forms; unknown inputs must give null or false.
 */
using Alvoza;
using Xunit;

namespace Tests
{
    // The SID and name calls of UnsafeUtilities and Utilities through the native helpers and the
    // Windows API stand-in, on the seed directory.
    public class WindowsApiTests
    {
        /// <summary>
        /// A domain SID with five subauthorities, used as input and as the expected result of the
        /// conversions below.
        /// </summary>
        const string JDoeSid = "S-1-5-21-1004336348-1177238915-682003330-1110";

        [Fact]
        public void SidsConvertBothWaysAndResolveAccounts()
        {
            byte[] binary = UnsafeUtilities.GetBinarySid(JDoeSid);
            // A binary SID is 8 header bytes plus 4 per subauthority, so five give 8 + 20 = 28.
            Assert.Equal(28, binary.Length);
            Assert.Equal(JDoeSid, UnsafeUtilities.GetTextualSid(binary));

            Assert.Equal(JDoeSid, Utilities.GetTextualSidFromAccountName("CORP\\jdoe"));
            Assert.Equal("CORP\\jdoe", Utilities.GetAccountNameFromTextualSid(JDoeSid));
            // The group SID is not fixed here; the check is only that name to SID and back returns
            // the same name.
            string groupSid = Utilities.GetTextualSidFromAccountName("CORP\\Sales Team");
            Assert.Equal("CORP\\Sales Team", Utilities.GetAccountNameFromTextualSid(groupSid));
            // Unknown names and SIDs give null rather than throwing.
            Assert.Null(Utilities.GetTextualSidFromAccountName("CORP\\nobody"));
            Assert.Null(Utilities.GetAccountNameFromTextualSid("S-1-5-21-1004336348-1177238915-682003330-9999"));
        }

        [Fact]
        public void DomainAndAccountNamesTranslate()
        {
            Assert.Equal("CORP", UnsafeUtilities.GetMachineDomainName());
            Assert.Equal("corp.example.com", UnsafeUtilities.GetDomainNameAsDNS("CORP"));
            Assert.Equal("CORP", UnsafeUtilities.GetDomainNameAsFlat("corp.example.com"));
            Assert.Equal("DC=corp,DC=example,DC=com", UnsafeUtilities.GetFQDNDomainName("CORP"));
            Assert.Equal("dc1.corp.example.com", UnsafeUtilities.GetDC("CORP"));

            // The escaped comma is part of the common name; the display name asserted next comes
            // back unescaped.
            Assert.Equal("CORP\\jsmith", Utilities.GetAccountNameFromDN("CN=Smith\\, John,OU=Staff,DC=corp,DC=example,DC=com"));
            Assert.Equal("Smith, John", Utilities.GetDisplayNameFromDN("CN=Smith\\, John,OU=Staff,DC=corp,DC=example,DC=com"));
            Assert.Equal("Smith, John", Utilities.GetCommonNameFromAccountName("CORP\\jsmith"));
            Assert.Equal("jdoe", Utilities.GetSamNameFromAnyName("John Doe"));
            // A machine account name with its trailing dollar sign, turned into the canonical
            // domain/container/name form.
            Assert.Equal("corp.example.com/Domain Controllers/DC1",
                UnsafeUtilities.GetNewName("CORP\\DC1$", NameType.SamCompatible, NameType.NameCanonical));
            Assert.Null(Utilities.GetAccountNameFromDN("CN=Nobody,OU=Staff,DC=corp,DC=example,DC=com"));
        }

        [Fact]
        public void UserLogonChecksThePasswordInEveryNameForm()
        {
            Assert.True(UnsafeUtilities.UserLogon("CORP\\jdoe", "John-Doe-1"));
            Assert.True(UnsafeUtilities.UserLogon("jdoe@corp.example.com", "John-Doe-1"));
            Assert.True(UnsafeUtilities.UserLogon("jdoe", "John-Doe-1"));
            // A wrong password, an unknown user and a null password each return false.
            Assert.False(UnsafeUtilities.UserLogon("CORP\\jdoe", "wrong"));
            Assert.False(UnsafeUtilities.UserLogon("CORP\\nobody", "John-Doe-1"));
            Assert.False(UnsafeUtilities.UserLogon("CORP\\jdoe", null));
        }
    }
}
