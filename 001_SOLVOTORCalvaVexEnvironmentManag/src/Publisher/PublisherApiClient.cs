/*
 * Calls the publishing server's REST admin API over one HttpClient per instance, sending XML
 * bodies wrapped in a named root element. AuthenticateUsingBotoxAsync must run first: it fetches
 * an API key and stores it in a default request header, and every other call checks for that key
 * before sending. A non-success status throws, and XML responses are parsed into an XmlDocument.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace SOLVOTOR.CalvaVex.Environment.Management.Publisher
{
    public sealed class PublisherApiClient : IPublisherApiClient
    {
        private const string ApiKeyHeaderName = "API-KEY";
        private readonly string _baseUrl;
        /// <summary>
        /// Shared by every request, so the API key header set on its defaults goes out with each
        /// call.
        /// </summary>
        private readonly HttpClient _client = new();

        private string _apiKey;

        public PublisherApiClient(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        private string ApiKey
        {
            get => _apiKey;
            // Removes any existing header before adding, because Add would otherwise give the
            // header a second value.
            set
            {
                _apiKey = value;
                var headers = _client.DefaultRequestHeaders;

                if (headers.Contains(ApiKeyHeaderName))
                    headers.Remove(ApiKeyHeaderName);

                headers.Add(ApiKeyHeaderName, ApiKey);
            }
        }

        /// <summary>
        /// Sent without the authentication check because no key exists yet; the token goes in as
        /// the password.
        /// </summary>
        public async Task AuthenticateUsingBotoxAsync(string botoxToken)
        {
            var requestBody = CreateSoapRequestBody(
                "GenerateApiKeyBodyWrapper",
                $"<userName>SolvotorAdmin</userName><password>{botoxToken}</password>");

            var response =
                await RequestXmlAsync(HttpMethod.Post, "/rest-api/v1/system/apikey?environmentNameOrURL=Admin",
                    requestBody, false);

            // The key is read from the key attribute of the response's root element.
            ApiKey = response.DocumentElement.GetAttribute("key");
        }

        /// <summary>
        /// Empty content means the request is sent with no body.
        /// </summary>
        public Task<XmlDocument> CreateEnvironmentAsync(string environmentName)
        {
            return RequestXmlAsync(HttpMethod.Post, $"/rest-api/v1/system/environments?newName={environmentName}",
                string.Empty);
        }

        public Task<XmlDocument> GetEnvironmentsAsync()
        {
            return RequestXmlAsync(HttpMethod.Get, $"/rest-api/v1/system/environments", string.Empty);
        }

        public Task<XmlDocument> GetEnvironmentSettingsAsync(string environmentName)
        {
            return RequestXmlAsync(HttpMethod.Get, $"/rest-api/v1/system/environments/{environmentName}/settings",
                string.Empty);
        }

        public Task DeleteEnvironmentAsync(string environmentName)
        {
            return RequestAsync(HttpMethod.Delete, $"/rest-api/v1/system/environments/{environmentName}", string.Empty);
        }

        public Task SetDeploymentGuidForEnvironmentAsync(XmlElement environmentXml, Guid deploymentGuid,
            string environmentName)
        {
            // Writes the GUID into the caller's element in place, then escapes the whole element
            // so it travels as text inside the xml wrapper.
            environmentXml.SetAttribute("deploymentGuid", deploymentGuid.ToString());

            var body = CreateSoapRequestBody("EnvironmentSaveSettingsBodyWrapper",
                $"<xml>{SecurityElement.Escape(environmentXml.OuterXml)}</xml>");

            return RequestAsync(HttpMethod.Put, $"/rest-api/v1/system/environments/{environmentName}", body);
        }

        public Task ChangeApiEnvironmentAsync(string environmentName)
        {
            return RequestAsync(HttpMethod.Put,
                $"/rest-api/v1/system/apikey/workingenvironment?EnvironmentName={environmentName}", string.Empty);
        }

        /// <summary>
        /// Attribute values are escaped once when the item is built, then the whole item is escaped
        /// again to nest it as text; the password is sent with a plain: prefix.
        /// </summary>
        public Task CreateAdminUserAsync(string username, string password)
        {
            var userXml =
                $"<item name=\"{SecurityElement.Escape(username)}\" enforceRightsOnAPI=\"true\" email=\"\" isEnvAdmin=\"true\" password=\"plain:{SecurityElement.Escape(password)}\"> <userGroupIDs /> </item>";

            var body = CreateSoapRequestBody("ResourceItemAddBodyWrapper",
                $"<xml>{SecurityElement.Escape(userXml)}</xml><fileData></fileData>");
            return RequestAsync(HttpMethod.Post, $"/rest-api/v1/resources/Users/items?newName={Uri.EscapeDataString(username)}&folderPath=undefined", body);
        }

        private async Task<XmlDocument> RequestXmlAsync(HttpMethod method, string relativeUri, string xmlContent,
            bool requireAuthentication = true)
        {
            var contentString =
                await (await RequestAsync(method, relativeUri, xmlContent, requireAuthentication)).Content
                    .ReadAsStringAsync();
            var responseDocument = new XmlDocument();
            responseDocument.LoadXml(contentString);
            return responseDocument;
        }

        /// <summary>
        /// Checks the key first, so an unauthenticated call fails before any network traffic;
        /// non-2xx statuses throw HttpRequestException from EnsureSuccessStatusCode.
        /// </summary>
        private async Task<HttpResponseMessage> RequestAsync(HttpMethod method, string relativeUri, string xmlContent,
            bool requireAuthentication = true)
        {
            if (requireAuthentication)
            {
                EnsureAuthenticated();
            }

            var request = new HttpRequestMessage(method, _baseUrl + relativeUri);

            if (!string.IsNullOrEmpty(xmlContent))
                request.Content = new StringContent(xmlContent, Encoding.UTF8, "application/xml");

            var response = await _client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return response;
        }

        private void EnsureAuthenticated()
        {
            if (string.IsNullOrWhiteSpace(ApiKey))
                throw new Exception("Not authenticated");
        }

        /// <summary>
        /// Does not escape content; callers escape anything that must stay text.
        /// </summary>
        private static string CreateSoapRequestBody(string wrapperName, string content)
        {
            return $"<?xml version=\"1.0\"?><{wrapperName}>{content}</{wrapperName}>";
        }
    }
}
