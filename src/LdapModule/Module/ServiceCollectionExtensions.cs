/*
 * Registers LdapService as a scoped ILdapService. The given configuration is passed explicitly and
 * the logger is resolved from the container, so each scope gets its own instance and Connection.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EvreNia.Ldap.Module
{
    public static class ServiceCollectionExtensions
    {
        public static void AddLdapModule(this IServiceCollection services, IConfiguration configuration)
        {
            // Register the LDAP service
            services.AddScoped<ILdapService>(provider => ActivatorUtilities.CreateInstance<LdapService>(provider, configuration));
        }
    }
}
