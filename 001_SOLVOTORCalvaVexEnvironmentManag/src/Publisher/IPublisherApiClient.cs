/*
 * Contract for the publisher API. It creates, lists, reads settings for and deletes environments,
 * exchanging XML documents, and it also sets a deployment GUID, switches the API environment and
 * creates admin users.
 */
using System.Xml;

namespace SOLVOTOR.CalvaVex.Environment.Management.Publisher;

public interface IPublisherApiClient
{
    Task AuthenticateUsingBotoxAsync(string botoxToken);
    Task<XmlDocument> CreateEnvironmentAsync(string environmentName);
    Task<XmlDocument> GetEnvironmentsAsync();
    Task<XmlDocument> GetEnvironmentSettingsAsync(string environmentName);
    Task DeleteEnvironmentAsync(string environmentName);
    Task SetDeploymentGuidForEnvironmentAsync(XmlElement environmentXml, Guid deploymentGuid, string environmentName);
    Task ChangeApiEnvironmentAsync(string environmentName);
    Task CreateAdminUserAsync(string username, string password);
}
