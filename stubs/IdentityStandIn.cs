/*
 * Stand-in for the platform's identity provider, a sign-in service that is not rebuilt here. It
 * answers under any path prefix (the service adds "/{tenant}" to its Authority): the discovery
 * document and signing keys, connect/authorize (signs in the login_hint user, else the first, and
 * redirects back with a code), connect/token (authorization_code and password grants), and
 * connect/userinfo; access tokens name each requested scope as an audience. It also serves the
 * user service that RestService calls, answering the token's user as UserModel JSON. Users come
 * from users.json; tokens are RS256 JWTs signed with an RSA key made at start.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace obvoVio.ReportingServices.Plugin.Stubs;

public class IdentityStandIn
{
    private readonly List<JsonObject> _users;
    private readonly string? _clientSecret;
    private readonly RsaSecurityKey _key = new(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
    private readonly ConcurrentDictionary<string, (JsonObject User, string? Nonce, string? ClientId, string Issuer, string? Scope)> _codes = new();
    private readonly JsonWebTokenHandler _tokenHandler = new();

    public IdentityStandIn(string usersFile, string? clientSecret)
    {
        _users = JsonNode.Parse(File.ReadAllText(usersFile))!.AsArray().Select(u => u!.AsObject()).ToList();
        _clientSecret = clientSecret;
    }

    public void Map(WebApplication app)
    {
        app.Map("{**path}", (Func<HttpContext, Task<IResult>>)HandleAsync);
    }

    private async Task<IResult> HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        var endpoints = new[] { "/.well-known/openid-configuration", "/.well-known/jwks", "/connect/authorize", "/connect/token", "/connect/userinfo", "/users/me" };
        var endpoint = endpoints.FirstOrDefault(e => path.EndsWith(e, StringComparison.Ordinal));
        if (endpoint == null)
        {
            return Results.NotFound();
        }
        // The issuer is this host's URL up to and with the prefix in front of the endpoint.
        var issuer = $"{context.Request.Scheme}://{context.Request.Host}{path[..^endpoint.Length]}";
        switch (endpoint)
        {
            case "/.well-known/openid-configuration":
                return Results.Json(new Dictionary<string, object>
                {
                    ["issuer"] = issuer,
                    ["authorization_endpoint"] = issuer + "/connect/authorize",
                    ["token_endpoint"] = issuer + "/connect/token",
                    ["userinfo_endpoint"] = issuer + "/connect/userinfo",
                    ["jwks_uri"] = issuer + "/.well-known/jwks",
                    ["response_types_supported"] = new[] { "code" },
                    ["subject_types_supported"] = new[] { "public" },
                    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                    ["grant_types_supported"] = new[] { "authorization_code", "password" }
                });
            case "/.well-known/jwks":
                var parameters = _key.Rsa.ExportParameters(false);
                return Results.Json(new { keys = new[] { new
                {
                    kty = "RSA", use = "sig", alg = "RS256", kid = _key.KeyId,
                    n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent)
                } } });
            case "/connect/authorize":
                return Authorize(context.Request.Query, issuer);
            case "/connect/token":
                return Token(await context.Request.ReadFormAsync(), issuer);
            default:
                var user = await UserOfTokenAsync(context.Request);
                if (user == null)
                {
                    return Results.Unauthorized();
                }
                if (endpoint == "/users/me")
                {
                    return Results.Json(user["User"]);
                }
                return Results.Json(new Dictionary<string, object?>
                {
                    ["sub"] = Subject(user),
                    ["name"] = (string?)user["Username"],
                    ["preferred_username"] = (string?)user["Username"],
                    ["userid"] = (int?)user["User"]!["Id"],
                    ["organizationid"] = (int?)user["OrganizationId"]
                });
        }
    }

    private IResult Authorize(IQueryCollection query, string issuer)
    {
        var redirectUri = (string?)query["redirect_uri"];
        if (string.IsNullOrEmpty(redirectUri) || query["response_type"] != "code")
        {
            return Results.BadRequest("redirect_uri and response_type=code are required");
        }
        var loginHint = (string?)query["login_hint"];
        // No credentials are asked for. The login_hint user, or the first entry of users.json when
        // no hint is given, is signed in at once, where a real provider would show its own sign-in
        // step.
        var user = string.IsNullOrEmpty(loginHint) ? _users[0] : FindUser(loginHint);
        if (user == null)
        {
            return Results.BadRequest("unknown user");
        }
        var code = Guid.NewGuid().ToString("N");
        _codes[code] = (user, query["nonce"], query["client_id"], issuer, query["scope"]);
        var separator = redirectUri.Contains('?') ? "&" : "?";
        return Results.Redirect($"{redirectUri}{separator}code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
    }

    private IResult Token(IFormCollection form, string issuer)
    {
        var grantType = (string?)form["grant_type"];
        if (grantType == "authorization_code")
        {
            // Each code works only once but never expires. redirect_uri is also not compared with
            // the one sent to authorize, whereas a real OpenID Connect provider bounds a code's
            // lifetime and checks that match.
            if (!_codes.TryRemove(form["code"].ToString(), out var grant) || grant.ClientId != form["client_id"])
            {
                return TokenError("invalid_grant");
            }
            if (!string.IsNullOrEmpty(_clientSecret) && form["client_secret"] != _clientSecret)
            {
                return TokenError("invalid_client");
            }
            var idClaims = new Dictionary<string, object> { ["aud"] = grant.ClientId!, ["name"] = (string)grant.User["Username"]! };
            if (grant.Nonce != null)
            {
                idClaims["nonce"] = grant.Nonce;
            }
            return Results.Json(new
            {
                access_token = CreateToken(grant.User, grant.Issuer, Audiences(grant.Scope)),
                id_token = CreateToken(grant.User, grant.Issuer, idClaims),
                token_type = "Bearer",
                expires_in = 3600
            });
        }
        if (grantType == "password")
        {
            var user = FindUser(form["username"].ToString());
            if (user == null || (string?)user["Password"] != form["password"])
            {
                return TokenError("invalid_grant");
            }
            return Results.Json(new
            {
                access_token = CreateToken(user, issuer, Audiences(form["scope"])),
                token_type = "Bearer",
                expires_in = 3600
            });
        }
        return TokenError("unsupported_grant_type");
    }

    private static Dictionary<string, object> Audiences(string? scope)
    {
        return new Dictionary<string, object> { ["aud"] = (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries) };
    }

    private static IResult TokenError(string error)
    {
        return Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);
    }

    private string CreateToken(JsonObject user, string issuer, Dictionary<string, object> claims)
    {
        claims["sub"] = Subject(user);
        return _tokenHandler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Claims = claims,
            IssuedAt = DateTime.UtcNow,
            Expires = DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256)
        });
    }

    private async Task<JsonObject?> UserOfTokenAsync(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }
        var result = await _tokenHandler.ValidateTokenAsync(authorization["Bearer ".Length..], new TokenValidationParameters
        {
            IssuerSigningKey = _key,
            ValidateIssuer = false,
            ValidateAudience = false
        });
        return result.IsValid ? _users.FirstOrDefault(u => Subject(u) == (string)result.Claims["sub"]) : null;
    }

    private JsonObject? FindUser(string username)
    {
        return _users.FirstOrDefault(u => (string?)u["Username"] == username);
    }

    private static string Subject(JsonObject user)
    {
        return user["User"]!["Id"]!.ToString();
    }
}
