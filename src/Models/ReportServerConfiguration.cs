/*
 * Connection settings for one report server and the NTLM credentials for it. The reverse proxy
 * reads the URL and credentials to build and cache an HttpClient, keyed by Id. The URL also limits
 * where proxied paths may point.
 */
namespace obvoVio.ReportingServices.Plugin.Models;

public class ReportServerConfiguration
{
    public ReportServerConfiguration(int id, string reportServerUrl, int reportServerType, int organizationId, string organizationName,
        ReportCredentials credentials)
    {
        Id = id;
        ReportServerUrl = reportServerUrl;
        ReportServerType = reportServerType;
        Credentials = credentials;
        OrganizationId = organizationId;
        OrganizationName = organizationName;
    }

    public int Id { get; set; }

    public string ReportServerUrl { get; set; }

    public int ReportServerType { get; set; }

    public ReportCredentials Credentials { get; set; }

    public int OrganizationId { get; set; }

    /// <summary>
    /// Get-only, unlike the other properties, so it can only be set through the constructor.
    /// </summary>
    public string OrganizationName { get;  }
}

public class ReportCredentials
{
    public ReportCredentials(string username, string password, string domain)
    {
        Username = username;
        Password = password;
        Domain = domain;
    }

    public string Username { get; set; }

    public string Password { get; set; }

    public string Domain { get; set; }
}
