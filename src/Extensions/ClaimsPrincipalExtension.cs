/*
 * Reads one claim from a signed-in principal. It returns the value of the first claim whose type
 * matches exactly with a case-sensitive comparison, or null when none does.
 */
using System.Security.Claims;

namespace obvoVio.ReportingServices.Plugin.Extensions
{
    public static class ClaimsPrincipalExtension
    {
        public static string? GetClaimValue(this ClaimsPrincipal user, string claimType)
        {
            var matchingClaim = user.Claims.FirstOrDefault(a => a.Type == claimType);
            return matchingClaim?.Value;
        }
    }
}
