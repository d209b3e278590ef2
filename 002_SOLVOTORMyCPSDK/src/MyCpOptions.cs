namespace SOLVOTOR.MyCP.SDK;

/// <summary>
/// MyCP options object.
/// </summary>
public sealed class MyCpOptions
{
    /// <summary>
    /// Name of the configuration section.
    /// </summary>
    public static readonly string SectionName = "MyCP";

    /// <summary>
    /// Username
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Password
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// MyCP base URL.
    /// </summary>
    public string BaseUrl { get; set; } = "https://my.portal.example";
}
