/*
 * Optional encryption settings: a PemPath, plus an EncrypterSymmetricKey and EncrypterIV. Each is
 * nullable.
 */
namespace obvoVio.ReportingServices.Plugin.Configs
{
    public class EncryptionConfig
    {
        public string? PemPath {  get; set; }
        public string? EncrypterSymmetricKey { get; set; }
        public string? EncrypterIV { get; set; }
    }
}
