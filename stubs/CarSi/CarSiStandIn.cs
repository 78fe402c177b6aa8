// Stand-in for the CARSI sign-in service, which can't be had here: it issues one-time codes for a
// uid and an affiliation, trades a code for an access token, and serves the attributes encrypted
// with the RSA public key (PKCS#1 v1.5, Base64). Settings: ClientId, ClientSecret, PublicKeyPath.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

public static class CarSiStandIn
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var config = app.Configuration;
        var codes = new ConcurrentDictionary<string, (string Uid, string Affiliation)>();
        var tokens = new ConcurrentDictionary<string, (string Uid, string Affiliation)>();
        var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(config["PublicKeyPath"]!));
        string Encrypt(string value) => Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(value), RSAEncryptionPadding.Pkcs1));

        // Stands for the person's sign-in page.
        app.MapGet("/api/authorize", (string uid, string affiliation) =>
        {
            var code = Guid.NewGuid().ToString("N");
            codes[code] = (uid, affiliation);
            return code;
        });

        app.MapPost("/api/token", (HttpRequest request) =>
        {
            var form = request.Form;
            if (form["client_id"] != config["ClientId"] || form["client_secret"] != config["ClientSecret"])
                return Results.BadRequest(new { error = "invalid_client" });
            if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var person))
                return Results.BadRequest(new { error = "invalid_grant" });
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = person;
            return Results.Json(new { access_token = token, refresh_token = Guid.NewGuid().ToString("N"), expires_in = 3600 });
        });

        app.MapGet("/api/resource", (string? access_token, string? client_id) =>
            client_id == config["ClientId"] && access_token != null && tokens.TryGetValue(access_token, out var person)
                ? Results.Json(new Dictionary<string, string>
                {
                    ["carsi-affiliation"] = Encrypt(person.Affiliation),
                    ["carsi-persistent-uid"] = Encrypt(person.Uid)
                })
                : Results.Json(new { error = "invalid_token" }, statusCode: 401));
        return app;
    }
}
