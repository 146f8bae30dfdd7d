/*
 * Single version setting that defaults to 3 when configuration omits it.
 */
namespace obvoVio.ReportingServices.Plugin.Configs
{
    public class VersionSettings
    {
        public int Version { get; set; } = 3;
    }
}
