/*
 * Holds what the create handler reports after a run, including the generated admin credentials,
 * and renders a subset of it as text.
 */
using System.Text;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;

/// <summary>
/// The default! initializers only silence nullable warnings, and the create handler sets every
/// property.
/// </summary>
public sealed record CreateEnvironmentResult : ResultBase
{
    /// <summary>
    /// Region the environment was created in
    /// </summary>
    public Region Region { get; init; } = default!;
    
    /// <summary>
    /// Environment type the environment was created as
    /// </summary>
    public Environment Environment { get; init; } = default!;

    /// <summary>
    /// Unique environment name of the environment
    /// </summary>
    public string EnvironmentName { get; init; } = default!;
    
    /// <summary>
    /// Host name of the environment
    /// </summary>
    public string HostName { get; init; } = default!;

    /// <summary>
    /// URL to log into the backoffice 
    /// </summary>
    public string BackofficeUrl { get; init; } = default!;
    
    /// <summary>
    /// Initial login user's username
    /// </summary>
    public string Username { get; init; } = default!;
    
    /// <summary>
    /// Initial login user's password
    /// </summary>
    public string Password { get; init; } = default!;
    
    /// <summary>
    /// Subscription GUID of the environment
    /// </summary>
    public Guid SubscriptionGuid { get; init; }

    /// <summary>
    /// Deployment GUID of the environment
    /// </summary>
    public Guid DeploymentGuid { get; init; }

    /// <summary>
    /// Returns the POD information on this environment
    /// </summary>
    /// <returns>The POD information as text</returns>
    public string GetPODInformation()
    {
      // Builds seven lines headed by the environment's Name rather than its ShortName. Region,
      // host name and the dry-run flag are left out, while the username and password appear as
      // stored.
      var stb = new StringBuilder();
      stb.AppendLine($"--- {Environment.Name} ---");
      stb.AppendLine($"Subscription GUID: {SubscriptionGuid}");
      stb.AppendLine($"Deployment GUID: {DeploymentGuid}");
      stb.AppendLine($"Environment name: {EnvironmentName}");
      stb.AppendLine($"Backoffice URL: {BackofficeUrl}");
      stb.AppendLine($"Username: {Username}");
      stb.AppendLine($"Password: {Password}");
      return stb.ToString();
    }
}
