/*
 * Authenticates users against Active Directory over LDAP and turns bind failures into
 * LdapLoginError values. The constructor reads the server, port, domain and two directory
 * sub-error codes from configuration. LogInUser and the static SearchInAD both go through the
 * private LogIn, which builds, secures and binds a connection. When a bind fails,
 * HandleLdapException sorts the LDAP result code. For invalid credentials,
 * HandleInvalidCredentialsOrLockout looks for the configured codes in the server's diagnostic
 * text. A successful LogInUser keeps its bound connection in Connection.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;
using System.Runtime;
using Microsoft.Extensions.Logging;

namespace EvreNia.Ldap
{
    public class LdapService : ILdapService
    {
        private readonly IConfiguration _configuration;
        private readonly string ldapServer;
        private readonly int ldapPort;
        private readonly string domainForAD;
        private readonly ILogger<LdapService> logger;
        /// <summary>
        /// Both codes are matched as substrings of the "data" segment of an invalid-credentials
        /// message; they default to 775 and 52e when unset.
        /// </summary>
        private readonly string adUserLockedOutErrorCode;
        private readonly string adUserInvalidCredentialsErrorCode;

        /// <summary>
        /// Only a successful LogInUser assigns this, so a failed login leaves any earlier
        /// connection in place.
        /// </summary>
        public LdapConnection Connection { get; private set; }

        public LdapService(IConfiguration configuration, ILogger<LdapService> logger)
        {
            _configuration = configuration;
            this.logger = logger;

            ldapServer = _configuration.GetValue<string>("ApplicationStartup:LdapServer");
            // int.Parse throws when the port setting is missing or not numeric, so the service
            // cannot be constructed without it; the server and domain have no defaults and may be
            // null.
            ldapPort = int.Parse(_configuration.GetValue<string>("ApplicationStartup:LdapPort"));
            domainForAD = _configuration.GetValue<string>("ApplicationStartup:DomainForAD");

            adUserLockedOutErrorCode = _configuration.GetValue<string>("ApplicationStartup:ADUserLockedOutErrorCode") ?? "775";
            adUserInvalidCredentialsErrorCode = _configuration.GetValue<string>("ApplicationStartup:ADInvalidCredentialsErrorCode") ?? "52e";
        }
        
        /// <summary>
        /// Searches Active Directory using LDAP compatible queries.
        /// </summary>
        /// <param name="ldapServer"> Server name or IP address. </param>
        /// <param name="ldapPort"> Port number. </param>
        /// <param name="domainForAD"> Domain used to qualify the user name on non-Windows systems. </param>
        /// <param name="username">
        /// User name for credentials.
        /// </param>
        /// <param name="password">
        /// Password for credentials.
        /// </param>
        /// <param name="targetOUs">
        /// Organizational Unit(s) to search in.
        /// </param>
        /// <param name="query">
        /// LDAP compatible query, enclosed in parentheses: e.g., "(ObjectClass=User)"
        /// </param>
        /// <param name="scope"> Search scope. </param>
        /// <param name="attributeList">
        /// List of attributes to retrieve. E.g., "UserPrincipalName", "SamAccountName", "Created".
        /// </param>
        /// <returns>
        /// List of search responses, one per organizational unit.
        /// Sending a request could throw DirectoryOperationException.
        /// Each search entry contains an Attributes property.
        /// </returns>
        public static List<SearchResponse?> SearchInAD(
            string ldapServer, int ldapPort, string domainForAD, 
            string? username, string? password, List<string> targetOUs, 
            string? query, SearchScope scope, params string[] attributeList)
        {
            // Responses are added in the same order as targetOUs. The bind happens before the
            // loop, so an empty targetOUs list still connects and binds.
            List<SearchResponse?> searchResponses = new();

            LdapConnection ldapCon = LogIn(username, password, domainForAD, ldapServer, ldapPort);

            foreach (var ou in targetOUs)
            {
                SearchRequest searchRequest = new(ou, query, scope, attributeList);

                // A failing request throws out of the loop, so responses already collected for
                // earlier OUs are not returned either.
                SearchResponse searchResponse =
                    (SearchResponse)ldapCon.SendRequest(searchRequest);

                searchResponses.Add(searchResponse);
            }

            return searchResponses;
        }

        private static LdapConnection LogIn(string? username, string? password, string domainForAD, string ldapServer, int ldapPort)
        {
            AuthType authType = AuthType.Negotiate;

            if (!OperatingSystem.IsWindows())
            {
                authType = AuthType.Basic;

                // A null username concatenates as empty, giving just "CORP\".
                username = domainForAD + "\\" + username;
            }

            LdapConnection ldapCon =
                new(new LdapDirectoryIdentifier(server: ldapServer, portNumber: ldapPort))
                {
                    AuthType = authType
                };

            ldapCon.Credential =
                new NetworkCredential(
                    username,
                    password);

            // https://stackoverflow.com/questions/2743997/ldap-exception-operationserverdown
            ldapCon.SessionOptions.ProtocolVersion = 3;

            if (authType == AuthType.Basic)
            {
                // Basic bind sends the password as is, so the channel is encrypted first.
                if (ldapPort == 636 || ldapPort == 3269)
                {
                    // Ports 636 and 3269 are the LDAP-over-SSL ports, so TLS starts when the
                    // connection opens.
                    ldapCon.SessionOptions.SecureSocketLayer = true;
                }
                else
                {
                    // Any other port upgrades the plain connection with StartTLS before Bind. If
                    // the upgrade throws, the Basic credentials are never sent.
                    ldapCon.SessionOptions.StartTransportLayerSecurity(null);
                }
            }

            // Bind throws LdapException when the server rejects the credentials; that is the
            // exception LogInUser maps. The caller owns the returned open connection.
            ldapCon.Bind();

            return ldapCon;
        }

        public LdapLoginError LogInUser(string userName, string password)
        {
            // A simple bind with an empty password is an anonymous bind that the server may accept.
            if (string.IsNullOrEmpty(password))
            {
                return LdapLoginError.WrongUserNameOrPassword;
            }

            try
            {
                // Only LdapException is caught; any other exception from connecting or securing
                // the channel reaches the caller unmapped.
                Connection = LogIn(userName, password, domainForAD, ldapServer, ldapPort);
            }
            catch (LdapException ldapEx)
            {
                return HandleLdapException(ldapEx);
            }

            return LdapLoginError.None;
        }

        private LdapLoginError HandleLdapException(LdapException ex)
        {
            const int INVALID_CREDENTIALS = 49;
            const int SERVER_DOWN = 81;

            // ErrorCode holds the LDAP result code. Anything other than 49 or 81 is logged with
            // the server message and reported as UnexpectedError.
            switch (ex.ErrorCode)
            {
                case INVALID_CREDENTIALS:
                    return HandleInvalidCredentialsOrLockout(ex);

                case SERVER_DOWN:
                    logger.LogError(exception: ex, message: "The Active Directory cannot be reached.");
                    return LdapLoginError.ActiveDirectoryUnavailable;

                default:
                    logger.LogError(exception: ex,
                        message: $"Unexpected LDAP error.\nError Code: {ex.ErrorCode}" +
                                 $"\nServer Error Message: {ex.ServerErrorMessage}");
                    return LdapLoginError.UnexpectedError;
            }
        }

        private LdapLoginError HandleInvalidCredentialsOrLockout(LdapException ex)
        {
            // For example, a message "x, data 775, y" splits into three segments, and the segment
            // "data 775" matches the default lockout code.
            string[] parts = ex.ServerErrorMessage.Split(", ");

            // Array.Find returns the first segment containing "data", or null when there is none.
            string? dataPart = Array.Find(parts, sem => sem.Contains("data"));

            if (dataPart != null)
            {
                // The invalid-credentials code is checked first, so a segment that contains both
                // codes reports a wrong password.
                if (dataPart.Contains(adUserInvalidCredentialsErrorCode))
                {
                    logger.LogError(exception: ex, message: "Wrong user password.");
                    return LdapLoginError.WrongUserNameOrPassword;
                }

                if (dataPart.Contains(adUserLockedOutErrorCode))
                {
                    logger.LogError(exception: ex, message: "User locked out.");
                    return LdapLoginError.UserLockedOut;
                }
            }

            // This is reached when there is no data segment or when it holds neither configured
            // code.
            logger.LogError(exception: ex,
                message: "Invalid credentials or unknown lockout state.");
            return LdapLoginError.UnexpectedError;
        }
        
        /// <summary>
        /// None means the bind succeeded; every other value is returned instead of an exception.
        /// </summary>
        public enum LdapLoginError
        {
            None,
            ActiveDirectoryUnavailable,
            WrongUserNameOrPassword,
            UserLockedOut,
            UnexpectedError
        }
    }
}
