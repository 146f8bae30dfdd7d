/*
 * Identity provider settings bound from configuration. Strings default to empty and Scopes
 * defaults to an empty array, so unset values are never null. Only ClientSecret is nullable.
 * RequireHttpsMetadata defaults to true: discovery and signing keys are fetched over https only.
 */
namespace obvoVio.ReportingServices.Plugin.Configs
{
    public class IdentityConfig
    {
        public string Authority { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string? ClientSecret { get; set; }
        public string ResponseType { get; set; } = "";
        public string[] Scopes { get; set; } = Array.Empty<string>();
        public string UserInfo { get; set; } = "";
        public bool UseTenant { get; set; }
        public bool RequireHttpsMetadata { get; set; } = true;
    }
}
