using Aspose.Email.Clients;
using Azure.Core;
using Azure.Identity;

namespace CECommon.Structures
{
    /// <summary>
    /// Gets EWS access tokens by the resource owner password flow: the user's own name and password.
    /// A scope without a resource, such as "EWS.AccessAsUser.All", is taken for Exchange Online.
    /// </summary>
    public class AzureROPCTokenProvider : ITokenProvider
    {
        private readonly TokenCredential credential;
        private readonly string[] scopes;

        public AzureROPCTokenProvider(string tenantId, string clientId, string clientSecret, string userName, string password, string[] scopes)
        {
            // The password flow signs in as a public client, so the client secret is not sent.
            credential = new UsernamePasswordCredential(userName, password, tenantId, clientId);
            this.scopes = scopes.Select(s => s.Contains("://") ? s : "https://outlook.office365.com/" + s).ToArray();
        }

        public string GetAccessToken() => credential.GetToken(new TokenRequestContext(scopes), default).Token;
    }

    /// <summary>Gets app-only EWS access tokens by the client credentials flow.</summary>
    public class AzureClientCredsTokenProvider : ITokenProvider
    {
        private readonly TokenCredential credential;

        public AzureClientCredsTokenProvider(string tenantId, string clientId, string clientSecret)
        {
            credential = new ClientSecretCredential(tenantId, clientId, clientSecret);
        }

        public string GetAccessToken() => credential.GetToken(new TokenRequestContext(new[] { "https://outlook.office365.com/.default" }), default).Token;
    }
}
