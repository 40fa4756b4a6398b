/*
 * Declares the login contract, which reports its outcome as an LdapLoginError value.
 */
using System.DirectoryServices.Protocols;
using static EvreNia.Ldap.LdapService;

namespace EvreNia.Ldap
{
    public interface ILdapService
    {
        LdapLoginError LogInUser(string userName, string password);
    }
}
