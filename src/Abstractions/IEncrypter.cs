/*
 * Contract for turning an encrypted string back into plain text.
 */
namespace obvoVio.ReportingServices.Plugin.Abstractions
{
    public interface IEncrypter
    {
        // decryption
        string Decrypt(string encrypted);
    }
}
