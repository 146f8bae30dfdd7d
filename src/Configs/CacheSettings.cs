/*
 * Cache option whose Duration defaults to 10 when configuration omits it.
 */
namespace obvoVio.ReportingServices.Plugin.Configs
{
    public class CacheSettings
    {
        public int Duration { get; set; } = 10;
    }
}
