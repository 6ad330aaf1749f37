// Stand-in for the Intelligence and UEM services, which cannot be had on this machine. It is not the
// real service: it serves, on https://127.0.0.1:<port> with a self-signed certificate that it makes at
// start and writes as a PEM file, just what the agent calls:
//   GET  /uem/v1/devices/{uuid}/intelligence-token  the enrollment token; the HMAC header must match the key in
//                                                  the hub's settings file (read on each request), else 401
//   GET  /v1/about/deployments/{id}                the deployment's endpoints (all this stand-in)
//   POST /oauth/token                              exchanges the enrollment token for an access token
//   POST /config/v1/agent/macosdeemagent           {"data": <the remote config file, read on each request>}
//   POST /api/v2/protocol/event/a/employee_experience  decodes the protobuf Events, prints each event as JSON, 201
// Arguments: --port 8443 --cert fenrerix-data/intelligence.pem --hub-settings stubs/hub/settings.json
//            --config stubs/intelligence/remote-config.json
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using aw.dpa.protocol.v2;
using Google.Protobuf;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;

var builder = WebApplication.CreateBuilder(args);
var port = int.Parse(builder.Configuration["port"] ?? "8443");
var certPath = builder.Configuration["cert"] ?? "fenrerix-data/intelligence.pem";
var hubSettingsPath = builder.Configuration["hub-settings"] ?? "stubs/hub/settings.json";
var configPath = builder.Configuration["config"] ?? "stubs/intelligence/remote-config.json";
var host = $"127.0.0.1:{port}";

var certificate = MakeCertificate();
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(certPath))!);
File.WriteAllText(certPath, certificate.ExportCertificatePem());

builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

var signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
string Jwt(params Claim[] claims) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
    issuer: "intelligence-stand-in", claims: claims, expires: DateTime.UtcNow.AddMinutes(1),
    signingCredentials: new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256)));
// Tokens last a minute, so the agent asks for a new one (signed with the hub's current key) every minute.
bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString().StartsWith("Bearer ");

app.MapGet("/uem/v1/devices/{uuid}/intelligence-token", (string uuid, HttpRequest request) =>
{
    var key = (string?)JObject.Parse(File.ReadAllText(hubSettingsPath))["HMAC"] ?? string.Empty;
    var timestamp = request.Headers["X-Timestamp"].ToString();
    var expected = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes($"{uuid}\n{timestamp}")));
    if (request.Headers.Authorization.ToString() != $"HMAC {expected}")
    {
        Console.WriteLine($"UEM: HMAC of device {uuid} does not match: 401");
        return Results.Unauthorized();
    }

    Console.WriteLine($"UEM: enrollment token issued to device {uuid}");
    return Results.Json(new { token = Jwt(new Claim("package_id", "macos-agent"), new Claim("intelligence_deployment", "local"),
        new Claim("intelligence_deployment_endpoint", host)) });
});

app.MapGet("/v1/about/deployments/{id}", (string id) => Results.Json(new
{
    data = new { id, endpoints = new { config = host, eventproxy = host }, urls = new { uem_token_exchange = $"https://{host}/oauth/token" } },
}));

app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    var body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    if ((string?)body["grant_type"] != "bearer" || !new JwtSecurityTokenHandler().CanReadToken((string?)body["assertion"]))
    {
        return Results.Unauthorized();
    }

    return Results.Json(new { access_token = Jwt(new Claim("scope", "events config")) });
});

app.MapPost("/config/v1/agent/macosdeemagent", (HttpRequest request) => !Authorized(request)
    ? Results.Unauthorized()
    : Results.Text($"{{\"data\": {File.ReadAllText(configPath)}}}", "application/json"));

app.MapPost("/api/v2/protocol/event/a/employee_experience", async (HttpRequest request) =>
{
    if (!Authorized(request))
    {
        return Results.Unauthorized();
    }

    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var events = Events.Parser.ParseFrom(body.ToArray());
    foreach (var e in events.Event)
    {
        Console.WriteLine($"EVENT {JsonFormatter.Default.Format(e)}");
    }

    return Results.StatusCode(201);
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Intelligence stand-in listening on https://{host}; certificate: {certPath}"));
app.Run();

X509Certificate2 MakeCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
}
