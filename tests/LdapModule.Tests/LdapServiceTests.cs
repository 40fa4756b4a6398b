/*
 * Integration tests that build an ILdapService with AddLdapModule from in-memory configuration,
 * then check each login outcome and the static SearchInAD against a live domain controller. Each
 * test builds its own provider through Service, so only state kept by the server, such as bob's
 * failed logins, carries between calls.
 */
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using EvreNia.Ldap;
using EvreNia.Ldap.Module;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static EvreNia.Ldap.LdapService;

namespace EvreNia.Ldap.Tests
{
    // Runs against the Samba AD domain controller that scripts/start-ad.sh starts on loopback.
    public class LdapServiceTests
    {
        /// <summary>
        /// Defaults point at the local controller; the keys sit under ApplicationStartup, the same
        /// section the example program reads its server, port and domain from.
        /// </summary>
        private static ILdapService Service(string server = "localhost", string port = "389")
        {
            IConfiguration configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["ApplicationStartup:LdapServer"] = server,
                    ["ApplicationStartup:LdapPort"] = port,
                    ["ApplicationStartup:DomainForAD"] = "EXAMPLE",
                })
                .Build();
            ServiceCollection services = new();
            services.AddLogging();
            services.AddLdapModule(configuration);
            return services.BuildServiceProvider().GetRequiredService<ILdapService>();
        }

        [Fact]
        public void LogInUser_RightPassword_BindsTheConnection()
        {
            ILdapService service = Service();

            Assert.Equal(LdapLoginError.None, service.LogInUser("alice", "Al1ce!Pass"));
            // Connection is read through the concrete LdapService type; a successful bind leaves
            // it non-null.
            Assert.NotNull(((LdapService)service).Connection);
        }

        [Fact]
        public void LogInUser_WrongPassword_AnswersWrongUserNameOrPassword()
        {
            Assert.Equal(LdapLoginError.WrongUserNameOrPassword, Service().LogInUser("alice", "wrong"));
        }

        [Fact]
        public void LogInUser_AfterThreeWrongPasswords_AnswersUserLockedOut()
        {
            ILdapService service = Service();
            // Three wrong passwords are expected to reach the domain's lockout threshold, so the
            // right password afterwards answers UserLockedOut; this depends on the server's
            // lockout policy.
            for (int i = 0; i < 3; i++)
            {
                service.LogInUser("bob", "wrong");
            }

            Assert.Equal(LdapLoginError.UserLockedOut, service.LogInUser("bob", "B0b!Pass"));
        }

        [Fact]
        public void LogInUser_NoServer_AnswersActiveDirectoryUnavailable()
        {
            Assert.Equal(LdapLoginError.ActiveDirectoryUnavailable, Service("127.0.0.2", "636").LogInUser("alice", "Al1ce!Pass"));
        }

        [Fact]
        public void SearchInAD_TwoOUs_AnswersOneResponsePerOU()
        {
            List<SearchResponse?> responses = LdapService.SearchInAD(
                "localhost", 389, "EXAMPLE", "alice", "Al1ce!Pass",
                new List<string> { "OU=Staff,DC=example,DC=test", "CN=Users,DC=example,DC=test" },
                "(objectClass=user)", SearchScope.Subtree, "sAMAccountName");

            // One response comes back per base DN, in the order given; only the Staff OU is
            // checked, and names are sorted so the server's entry order doesn't matter.
            Assert.Equal(2, responses.Count);
            IEnumerable<object> names = responses[0]!.Entries.Cast<SearchResultEntry>()
                .Select(entry => entry.Attributes["sAMAccountName"][0]);
            Assert.Equal(new[] { "alice", "bob" }, names.OrderBy(name => name));
        }
    }
}
