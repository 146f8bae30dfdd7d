/*
 * The rules that the sign-in, proxy and settings rest on: forward targets, the external host in
 * https behind SSL offloading, decryption of settings, and the request charset.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using obvoVio.ReportingServices.Plugin.Configs;
using obvoVio.ReportingServices.Plugin.Controllers;

namespace obvoVio.ReportingServices.Plugin.Tests;

public class RulesTests
{
    /// <summary>
    /// Relative paths and http or https URLs on the request's host are followed, whatever the
    /// letter case or port; another host, another scheme, a scheme-relative URL and an empty string
    /// are refused.
    /// </summary>
    [Theory]
    [InlineData("/api/sales", true)]
    [InlineData("http://acme.localhost/api/sales", true)]
    [InlineData("https://ACME.localhost:8443/api/sales", true)]
    [InlineData("http://evil.example/api/sales", false)]
    [InlineData("ftp://acme.localhost/api/sales", false)]
    [InlineData("//evil.example/api/sales", false)]
    [InlineData("", false)]
    public async Task ForwardFollowsOnlyLocalOrSameHostUrls(string url, bool followed)
    {
        var httpContext = new DefaultHttpContext();
        httpContext.Request.Host = new HostString("acme.localhost", 5000);
        // Forward is called outside MVC, so it gets its controller context and UrlHelper built on
        // this same request.
        var actionContext = new ActionContext(httpContext, new RouteData(), new ControllerActionDescriptor());
        var controller = new AuthController
        {
            ControllerContext = new ControllerContext(actionContext),
            Url = new UrlHelper(actionContext)
        };

        var result = await controller.Forward(url);

        if (followed)
        {
            // A followed URL is redirected to exactly as given, with no rewriting.
            Assert.Equal(url, Assert.IsType<RedirectResult>(result).Url);
        }
        else
        {
            Assert.IsType<BadRequestResult>(result);
        }
    }

    [Fact]
    public void HostIsHttpsBehindSslOffloading()
    {
        // With IsSSLOffloading true the scheme becomes https though the request came in on http,
        // while host, port and path base stay as they are.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["IsSSLOffloading"] = "true" }).Build();
        var context = new DefaultHttpContext();
        context.Request.Scheme = "http";
        context.Request.Host = new HostString("acme.localhost", 5000);
        context.Request.PathBase = "/reports";

        Assert.Equal("https://acme.localhost:5000/reports", new BaseUriBuilder(configuration).BuildHostRequest(context.Request));
    }

    [Fact]
    public void EncrypterDecryptsWithTheRsaWrappedKeyAndIv()
    {
        // A fresh RSA key is written as PKCS#8 PEM to a temp file, where Encrypter reads it
        // through PemPath.
        using var rsa = RSA.Create(2048);
        var pemPath = Path.GetTempFileName();
        File.WriteAllText(pemPath, rsa.ExportPkcs8PrivateKeyPem());
        using var aes = Aes.Create();
        // 17 is the byte length of the UTF-8 text; the ciphertext comes from Aes with its own
        // random key and IV in its default mode.
        var cipherText = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes("mongodb://db/acme"), 0, 17);
        // Key and IV reach Encrypter only RSA-encrypted with PKCS#1 padding and then base64, so it
        // must unwrap both with the private key before the AES step.
        var encrypter = new Encrypter(Options.Create(new EncryptionConfig
        {
            PemPath = pemPath,
            EncrypterSymmetricKey = Convert.ToBase64String(rsa.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1)),
            EncrypterIV = Convert.ToBase64String(rsa.Encrypt(aes.IV, RSAEncryptionPadding.Pkcs1))
        }));

        Assert.Equal("mongodb://db/acme", encrypter.Decrypt(Convert.ToBase64String(cipherText)));
        File.Delete(pemPath);
    }

    /// <summary>
    /// A known charset gives that encoding, while an unknown charset or no charset at all falls
    /// back to UTF-8 instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("application/x-www-form-urlencoded; charset=utf-16", "utf-16")]
    [InlineData("text/plain; charset=no-such-charset", "utf-8")]
    [InlineData("application/x-www-form-urlencoded", "utf-8")]
    public void RequestEncodingComesFromTheCharset(string contentType, string webName)
    {
        Assert.Equal(webName, EncodingHelper.GetRequestEncoding(contentType).WebName);
    }
}
