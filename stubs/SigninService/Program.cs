/*
 * Stands in for the sign-in service (Azure AD B2C) that B2CAuthenticationService reaches through MSAL.
 * It starts with one configured user (seed.json beside it, or --seed FILE; any key can be given on the
 * command line too, e.g. --User:Password=...), keeps the users in memory, and answers over HTTPS on
 * loopback with a self-signed certificate made at start (MSAL accepts only https authorities). The
 * authority is
 *   https://127.0.0.1:PORT/tfp/{tenant}/{policy}
 * Its authorize page {authority}/oauth2/v2.0/authorize is a plain HTML form for the policy, posted back
 * to the same address: a policy whose name holds "signup" asks mail address, password and company name
 * and adds a new user (a known mail address is refused); one holding "reset" asks mail address and new
 * password and sets a known user's password; any other asks a known user's mail address and password.
 * A right submission redirects to the request's redirect_uri with a code and the request's state; a
 * wrong one shows the form again with a one-line reason.
 * Its token endpoint {authority}/oauth2/v2.0/token answers the password grant (a user's mail or user
 * name and password), the authorization_code grant (a code it issued, once, with the code_verifier
 * matching the request's S256 code_challenge where it had one) and the refresh_token grant with
 * unsigned JWTs ("alg":"none"): an id_token carrying oid, sub, tid, name, emails, extension_CompanyId
 * and extension_CompanyName, an access_token with the same claims, a refresh token kept in memory,
 * and client_info, all for the user signed in.
 * A wrong password, an unknown code or refresh token, or a code_verifier that does not match is refused
 * as the service refuses it: HTTP 400 with the OAuth error invalid_grant.
 * Start: dotnet run --project stubs/SigninService -- --urls https://127.0.0.1:5101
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
            var seedUser = builder.Configuration.GetSection("User");
            var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
            var first = new User(seedUser["Mail"] ?? "", seedUser["UserName"] ?? seedUser["Mail"] ?? "", seedUser["CompanyId"] ?? "", seedUser["CompanyName"] ?? "") { Password = seedUser["Password"] ?? "" };
            users[first.Mail] = first;
            User? Find(string name) => users.Values.FirstOrDefault(u => string.Equals(name, u.Mail, StringComparison.OrdinalIgnoreCase) || string.Equals(name, u.UserName, StringComparison.OrdinalIgnoreCase));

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
            var refreshTokens = new ConcurrentDictionary<string, User>();
            var codes = new ConcurrentDictionary<string, (User User, string Challenge)>();

            app.MapPost("/tfp/{tenant}/{policy}/oauth2/v2.0/token", async (HttpContext http, string tenant, string policy) =>
            {
                var form = await http.Request.ReadFormAsync();
                string grant = form["grant_type"].ToString();
                User? user;
                if (grant == "password")
                {
                    user = Find(form["username"].ToString());
                    if (user == null || form["password"].ToString() != user.Password)
                    {
                        return Error("invalid_grant", "AADB2C90225: The username or password provided in the request are invalid.");
                    }
                }
                else if (grant == "authorization_code")
                {
                    if (!codes.TryRemove(form["code"].ToString(), out var issued)
                        || (issued.Challenge.Length > 0 && Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != issued.Challenge))
                    {
                        return Error("invalid_grant", "AADB2C90090: The provided authorization code is not valid.");
                    }
                    user = issued.User;
                }
                else if (grant == "refresh_token")
                {
                    if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out user))
                    {
                        return Error("invalid_grant", "AADB2C90080: The provided grant has expired. Please re-authenticate and try again.");
                    }
                }
                else
                {
                    return Error("unsupported_grant_type", $"AADB2C90086: The supplied grant_type [{grant}] is not supported.");
                }

                string objectId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(user.Mail.ToLowerInvariant()))).ToString();
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string tenantId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(tenant.ToLowerInvariant()))).ToString();
                var claims = new Dictionary<string, object>
                {
                    ["iss"] = $"https://{http.Request.Host}/{tenantId}/v2.0/", ["aud"] = form["client_id"].ToString(),
                    ["exp"] = now + 3600, ["nbf"] = now, ["iat"] = now, ["auth_time"] = now, ["ver"] = "1.0",
                    ["sub"] = objectId, ["oid"] = objectId, ["tid"] = tenantId, ["tfp"] = policy, ["name"] = user.UserName,
                    ["emails"] = new[] { user.Mail }, ["extension_CompanyId"] = user.CompanyId, ["extension_CompanyName"] = user.CompanyName,
                };
                string refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                refreshTokens[refresh] = user;
                return Results.Json(new Dictionary<string, object>
                {
                    ["token_type"] = "Bearer", ["scope"] = form["scope"].ToString(), ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
                    ["access_token"] = Jwt(claims), ["id_token"] = Jwt(claims), ["refresh_token"] = refresh,
                    ["client_info"] = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { uid = $"{objectId}-{policy.ToLowerInvariant()}", utid = tenantId })),
                });
            });

            // The policy's page: GET shows its form, POST (to the same address, query included) checks it.
            app.MapGet("/tfp/{tenant}/{policy}/oauth2/v2.0/authorize", (string policy) => Page(policy, null));
            app.MapPost("/tfp/{tenant}/{policy}/oauth2/v2.0/authorize", async (HttpContext http, string policy) =>
            {
                var form = await http.Request.ReadFormAsync();
                var query = http.Request.Query;
                string mail = form["email"].ToString().Trim(), password = form["password"].ToString(), company = form["company"].ToString().Trim();
                string redirect = query["redirect_uri"].ToString();
                if (redirect.Length == 0)
                {
                    return Results.BadRequest("AADB2C90013: The redirect_uri is missing.\n");
                }
                var user = Find(mail);
                string kind = Kind(policy);
                if (kind == "signup")
                {
                    if (mail.Length == 0 || password.Length == 0 || company.Length == 0) return Page(policy, "Enter a mail address, a password and a company name.");
                    var added = new User(mail, mail, "company-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(), company) { Password = password };
                    if (user != null || !users.TryAdd(mail, added)) return Page(policy, "A user with this mail address already exists.");
                    user = added;
                }
                else if (kind == "reset")
                {
                    if (user == null || password.Length == 0) return Page(policy, "Enter the mail address of a known user and a new password.");
                    user.Password = password;
                }
                else if (user == null || user.Password != password)
                {
                    return Page(policy, "The mail address or the password is not right.");
                }

                string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                codes[code] = (user, query["code_challenge"].ToString());
                string state = query["state"].ToString();
                return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code + (state.Length > 0 ? "&state=" + Uri.EscapeDataString(state) : ""));
            });

            return app;
        }

        /// <summary>A user of the service; sign-up adds one, a password reset changes its password.</summary>
        private record User(string Mail, string UserName, string CompanyId, string CompanyName)
        {
            public string Password { get; set; } = "";
        }

        private static string Kind(string policy) =>
            policy.Contains("signup", StringComparison.OrdinalIgnoreCase) ? "signup" : policy.Contains("reset", StringComparison.OrdinalIgnoreCase) ? "reset" : "signin";

        /// <summary>The policy's form, posted to the page's own address, with the reason a submission was refused.</summary>
        private static IResult Page(string policy, string? reason)
        {
            string kind = Kind(policy);
            string title = kind == "signup" ? "Sign up" : kind == "reset" ? "Reset your password" : "Sign in";
            var html = new StringBuilder($"<!DOCTYPE html><html><head><title>{title}</title></head><body><h1>{title}</h1>");
            if (reason != null) html.Append($"<p class=\"error\">{WebUtility.HtmlEncode(reason)}</p>");
            html.Append("<form method=\"post\"><label>Mail address <input type=\"email\" name=\"email\"></label>");
            html.Append($"<label>{(kind == "reset" ? "New password" : "Password")} <input type=\"password\" name=\"password\"></label>");
            if (kind == "signup") html.Append("<label>Company name <input type=\"text\" name=\"company\"></label>");
            html.Append($"<button type=\"submit\">{title}</button></form></body></html>");
            return Results.Content(html.ToString(), "text/html");
        }

        private static IResult Error(string error, string description) =>
            Results.Json(new { error, error_description = description }, statusCode: 400);

        private static string Jwt(object claims) =>
            Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".";

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
