/*
 * Stands in for the sign-in service (Azure AD B2C) that B2CAuthenticationService reaches through MSAL.
 * It serves one configured user (seed.json beside it, or --seed FILE; any key can be given on the
 * command line too, e.g. --User:Password=...) over HTTPS on loopback with a self-signed certificate
 * made at start (MSAL accepts only https authorities). The authority is
 *   https://127.0.0.1:PORT/tfp/{tenant}/{policy}
 * and its token endpoint {authority}/oauth2/v2.0/token answers the password grant (the user's mail
 * or user name and password) and the refresh_token grant with unsigned JWTs ("alg":"none"): an
 * id_token carrying oid, sub, tid, name, emails, extension_CompanyId and extension_CompanyName, an
 * access_token with the same claims, a refresh token kept in memory, and client_info.
 * A wrong password or an unknown refresh token is refused as the service refuses it: HTTP 400 with
 * the OAuth error invalid_grant. The policy pages (sign-up, password reset) only say that this
 * stand-in has no such page. Start: dotnet run --project stubs/SigninService -- --urls https://127.0.0.1:5101
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

await BrivaVo.Stubs.SigninService.Create(args).RunAsync();

namespace BrivaVo.Stubs
{
    public static class SigninService
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
            builder.Configuration.AddJsonFile(Path.GetFullPath(seed), optional: false).AddCommandLine(args);
            var user = builder.Configuration.GetSection("User");
            string mail = user["Mail"] ?? "", password = user["Password"] ?? "";
            string userName = user["UserName"] ?? mail;
            string objectId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(mail.ToLowerInvariant()))).ToString();

            // A self-signed certificate for 127.0.0.1 and localhost, made anew at each start.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "https://127.0.0.1:5101");

            var app = builder.Build();
            var refreshTokens = new ConcurrentDictionary<string, bool>();

            app.MapPost("/tfp/{tenant}/{policy}/oauth2/v2.0/token", async (HttpContext http, string tenant, string policy) =>
            {
                var form = await http.Request.ReadFormAsync();
                string grant = form["grant_type"].ToString();
                if (grant == "password")
                {
                    string name = form["username"].ToString();
                    bool known = string.Equals(name, mail, StringComparison.OrdinalIgnoreCase) || string.Equals(name, userName, StringComparison.OrdinalIgnoreCase);
                    if (!known || form["password"].ToString() != password)
                    {
                        return Error("invalid_grant", "AADB2C90225: The username or password provided in the request are invalid.");
                    }
                }
                else if (grant == "refresh_token")
                {
                    if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out _))
                    {
                        return Error("invalid_grant", "AADB2C90080: The provided grant has expired. Please re-authenticate and try again.");
                    }
                }
                else
                {
                    return Error("unsupported_grant_type", $"AADB2C90086: The supplied grant_type [{grant}] is not supported.");
                }

                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string tenantId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(tenant.ToLowerInvariant()))).ToString();
                var claims = new Dictionary<string, object>
                {
                    ["iss"] = $"https://{http.Request.Host}/{tenantId}/v2.0/", ["aud"] = form["client_id"].ToString(),
                    ["exp"] = now + 3600, ["nbf"] = now, ["iat"] = now, ["auth_time"] = now, ["ver"] = "1.0",
                    ["sub"] = objectId, ["oid"] = objectId, ["tid"] = tenantId, ["tfp"] = policy, ["name"] = userName,
                    ["emails"] = new[] { mail }, ["extension_CompanyId"] = user["CompanyId"] ?? "", ["extension_CompanyName"] = user["CompanyName"] ?? "",
                };
                string refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                refreshTokens[refresh] = true;
                return Results.Json(new Dictionary<string, object>
                {
                    ["token_type"] = "Bearer", ["scope"] = form["scope"].ToString(), ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
                    ["access_token"] = Jwt(claims), ["id_token"] = Jwt(claims), ["refresh_token"] = refresh,
                    ["client_info"] = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { uid = $"{objectId}-{policy.ToLowerInvariant()}", utid = tenantId })),
                });
            });

            app.MapGet("/tfp/{tenant}/{policy}/oauth2/v2.0/authorize", (string policy) =>
                Results.Text($"The sign-in service stand-in has one configured user and no page for the policy {policy}.\n"));

            return app;
        }

        private static IResult Error(string error, string description) =>
            Results.Json(new { error, error_description = description }, statusCode: 400);

        private static string Jwt(object claims) =>
            Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".";

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
