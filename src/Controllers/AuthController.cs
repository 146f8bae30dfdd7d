/*
 * Redirects an authenticated user only when the target is a local URL, or an absolute http or
 * https URL on the same host as the current request. Anything else gets 400 Bad Request, including
 * an empty or null url.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obvoVio.ReportingServices.Plugin.Controllers
{
    [Authorize]
    public class AuthController : Controller
    {
        [Route("authorize/forward")]
        public async Task<IActionResult> Forward(string url)
        {
            if (!IsForwardTargetAllowed(url))
            {
                return BadRequest();
            }
            return Redirect(url);
        }

        private bool IsForwardTargetAllowed(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            if (Url.IsLocalUrl(url))
            {
                return true;
            }
            // Both sides compare host names without their ports and ignore case, so a different
            // port on the same host name is accepted.
            return Uri.TryCreate(url, UriKind.Absolute, out var target)
                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                && string.Equals(target.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
