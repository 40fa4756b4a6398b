// Example application: logs the user given on the command line in through ILdapService and,
// when an OU is given too, lists its users with LdapService.SearchInAD.
// Usage: dotnet run -- <userName> <password> [<OU>]
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using EvreNia.Ldap;
using EvreNia.Ldap.Module;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static EvreNia.Ldap.LdapService;

HostApplicationBuilder builder = Host.CreateApplicationBuilder();
builder.Services.AddLdapModule(builder.Configuration);
using IHost host = builder.Build();
using IServiceScope scope = host.Services.CreateScope();

// Both the user name and the password are required; with fewer than two arguments indexing args
// throws before any login is tried.
LdapLoginError loginError = scope.ServiceProvider.GetRequiredService<ILdapService>().LogInUser(args[0], args[1]);
Console.WriteLine(loginError);

if (args.Length > 2 && loginError == LdapLoginError.None)
{
    IConfigurationSection settings = builder.Configuration.GetSection("ApplicationStartup");
    // Reads the same ApplicationStartup section the module was configured from; int.Parse throws
    // if LdapPort is missing or not numeric.
    List<SearchResponse?> responses = LdapService.SearchInAD(
        settings["LdapServer"]!, int.Parse(settings["LdapPort"]!), settings["DomainForAD"]!,
        args[0], args[1], new List<string> { args[2] }, "(objectClass=user)", SearchScope.Subtree, "sAMAccountName");

    // Only one OU is passed, so the first response is that OU's.
    foreach (SearchResultEntry entry in responses[0]!.Entries)
    {
        Console.WriteLine($"{entry.Attributes["sAMAccountName"][0]}\t{entry.DistinguishedName}");
    }
}
