/*
 * Tests the global settings and the per-domain configuration kept by `Config` and `Utilities`. A
 * domain's settings are deleted, saved, refused when saved again under the same name, read back
 * through the full getter and the thin getters, and then replaced by `Env.ConfigureDomain`. The
 * tests also check that an unconfigured domain falls back to defaults, and that mixed mode is read
 * from the directory root, which is put back to native mode afterwards.
 */
using System.DirectoryServices;
using Alvoza;
using Xunit;

namespace Tests
{
    // The global settings and the configuration of a domain.
    public class ConfigurationTests
    {
        [Fact]
        public void ThinGettersReadTheGlobalSettings()
        {
            Env.WebRequest(null);
            // The contact OUs are one semicolon-separated string, so two OUs give a count of 2,
            // and the empty exclusion string gives an empty list.
            Config.SetGlobalConfig("localhost", MembershipEditMode.OwnerNotified, CoOwnerRights.CoOwnersFullRights,
                true, true, DeliveryReport.ToOriginator, Config.ExchangeVersion.Exch2007, false, false,
                "OU=Contacts,DC=corp,DC=example,DC=com;OU=Staff,DC=corp,DC=example,DC=com", "", true, "GMP", false, false, false);
            Assert.Equal("localhost", Config.GetExchangeServer());
            Assert.True(Config.GetShowDeliveryReport());
            Assert.Equal(Config.ExchangeVersion.Exch2007, Config.GetExchangeVersion());
            Assert.Equal(2, Config.GetOUsForContactSearches().Count);
            Assert.Empty(Config.GetSearchExclusionOUs());
            Assert.Equal("GMP", Config.GetTitle(false));
            // No NoSAMNameChange value in the registry: the SAM name follows the name.
            Assert.True(Config.ChangeSAMNameOnNameChange());
            // Puts the mail settings back to localhost with Exchange 2003 after this test switched
            // them to 2007.
            Env.ConfigureMail("localhost", Config.ExchangeVersion.Exch2003);
        }

        [Fact]
        public void ADomainIsConfiguredUpdatedReadAndDeleted()
        {
            // Deleting first makes the insert below succeed on every run.
            Utilities.DeleteDomainConfig("CORP");
            Assert.False(Config.IsConfiguredDomain("CORP"));
            // A first argument of true saves a new domain and returns 23; the maximums are passed
            // as strings and read back as ints, and `RestrictManagement` comes back as flags 1.
            Assert.Equal(23, Utilities.SaveDomainInfo(true, "CORP", Env.DLOU, "5", GroupType.DLGlobal, "DL-",
                Env.SGOU, "7", GroupType.SGUniversal, null, true, true, 4, "corp.example.com", (int)DomainFlags.RestrictManagement));
            // The domain name is unique.
            Assert.Equal(64, Utilities.SaveDomainInfo(true, "CORP", Env.DLOU, "5", GroupType.DLGlobal, null,
                Env.SGOU, "7", GroupType.SGGlobal, null, false, false, 1, "corp.example.com", 0));

            string dlOU, dlPrefix, sgOU, sgPrefix, suffix;
            int dlMax, sgMax, minName, flags;
            GroupType dlType, sgType;
            bool displaySame, emailSame;
            Assert.Equal(0, Utilities.GetDomainInfo("CORP", out dlOU, out dlMax, out dlType, out dlPrefix, out sgOU,
                out sgMax, out sgType, out sgPrefix, out displaySame, out emailSame, out minName, out suffix, out flags));
            // The null SG prefix is stored and returned as null, not as an empty string.
            Assert.Equal(new object[] { Env.DLOU, 5, GroupType.DLGlobal, "DL-", Env.SGOU, 7, GroupType.SGUniversal, null, true, true, 4, "corp.example.com", 1 },
                new object[] { dlOU, dlMax, dlType, dlPrefix, sgOU, sgMax, sgType, sgPrefix, displaySame, emailSame, minName, suffix, flags });
            Assert.Equal(5, Config.GetDLMax("CORP"));
            Assert.Equal(7, Config.GetSGMax("CORP"));
            Assert.Equal(1, Config.GetDomainFlags("CORP"));
            // The OU is chosen by DL versus SG kind, not by the exact type: `DLUniversal` yields
            // the DL OU although `DLGlobal` was saved.
            Assert.Equal(Env.DLOU, Config.GetGroupOU("CORP", GroupType.DLUniversal));
            Assert.Equal(Env.SGOU, Config.GetGroupOU("CORP", GroupType.SGDomainLocal));
            // An "@" is prepended to the stored suffix, so an unconfigured domain yields "@"
            // alone.
            Assert.Equal("@corp.example.com", Config.GetEmailSuffix("CORP"));
            Assert.True(Config.GetConfiguredDomains().Contains("CORP"));

            // `Env.ConfigureDomain` returns 24 and overwrites CORP's settings, which the create
            // info then shows as `DLUniversal`, a null prefix and a minimum name length of 3.
            Assert.Equal(24, Env.ConfigureDomain());
            Assert.Equal(0, Utilities.GetDomainCreateInfo("CORP", out dlType, out dlPrefix, out sgType, out sgPrefix,
                out displaySame, out emailSame, out minName));
            Assert.Equal(GroupType.DLUniversal, dlType);
            Assert.Null(dlPrefix);
            Assert.Equal(3, minName);

            // A domain that is not configured.
            Assert.Equal(30, Utilities.GetDomainInfo("OTHER", out dlOU, out dlMax, out dlType, out dlPrefix, out sgOU,
                out sgMax, out sgType, out sgPrefix, out displaySame, out emailSame, out minName, out suffix, out flags));
            Assert.Equal(0, Config.GetDLMax("OTHER"));
            Assert.Null(Config.GetGroupOU("OTHER", GroupType.DLGlobal));
            Assert.Equal("@", Config.GetEmailSuffix("OTHER"));
            Assert.False(Config.IsConfiguredDomain("OTHER"));
        }

        [Fact]
        public void DomainNamesAndModesAreCheckedInTheDirectory()
        {
            // The lower-case name is accepted, so the check does not require the name's stored
            // case.
            Assert.True(Config.CheckForGoodDomainName("corp"));
            Assert.False(Config.CheckForGoodDomainName("NODOMAIN"));

            bool mixed;
            DirectoryEntry domain = new DirectoryEntry("LDAP://DC=corp,DC=example,DC=com");
            // Marks the domain root as mixed mode; the `finally` block resets it to 0 so later
            // tests run in native mode.
            domain.Properties["nTMixedDomain"].Value = 1;
            domain.CommitChanges();
            try
            {
                // The return value reports that the lookup succeeded, and the mode itself comes
                // back through `mixed`.
                Assert.True(Utilities.IsDomainMixedMode("CORP", out mixed));
                Assert.True(mixed);
                // A mixed-mode domain has no universal groups.
                Assert.Equal(57, Utilities.SaveDomainInfo(false, "CORP", Env.DLOU, "10", GroupType.DLUniversal, null,
                    Env.SGOU, "10", GroupType.SGGlobal, null, false, false, 3, "corp.example.com", 0));
            }
            finally
            {
                domain.Properties["nTMixedDomain"].Value = 0;
                domain.CommitChanges();
            }
            Assert.True(Utilities.IsDomainMixedMode("CORP", out mixed));
            Assert.False(mixed);
        }
    }
}
