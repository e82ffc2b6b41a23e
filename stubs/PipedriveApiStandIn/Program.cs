// Stand-in for the Pipedrive v1 REST API, which cannot be reached here: a small https server on
// this machine that answers the requests the plug-in makes, from a JSON data file (the token it
// accepts, organizationFields, personFields, organizations, persons).
// Usage: PipedriveApiStandIn DATA_FILE CERTIFICATE_PEM_OUT [URL, default https://localhost:5443]
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

public static class PipedriveApiStandIn
{
    public static void Main(string[] Args)
    {
        var app = Start(Args[0], Args[1], Args.Length > 2 ? Args[2] : "https://localhost:5443");
        app.WaitForShutdown();
    }

    /// <summary>
    /// Makes a self-signed certificate for localhost, writes it as PEM to CertificatePath and
    /// starts serving DataPath on Url (port 0 picks a free port; see app.Urls).
    /// </summary>
    public static WebApplication Start(string DataPath, string CertificatePath, string Url)
    {
        var data = JsonNode.Parse(File.ReadAllText(DataPath));
        var certificate = createCertificate();
        File.WriteAllText(CertificatePath, certificate.ExportCertificatePem());

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.WebHost.UseUrls(Url);
        var app = builder.Build();
        app.MapGet("/v1/{request}", (string request, HttpRequest http) => answer(data, request, http.Query));
        app.Start();
        return app;
    }

    /// <summary>
    /// "organizations:(id,name,phone)" gives the list "organizations" with only those keys;
    /// start and limit, when given, pick the entries from start to start+limit-1.
    /// </summary>
    private static IResult answer(JsonNode Data, string Request, IQueryCollection Query)
    {
        if (Query["api_token"] != (string)Data["token"])
        {
            return reply(401, new JsonObject { ["success"] = false, ["error"] = "You need to be authorized to make this request." });
        }
        var parts = Request.Split(':', 2);
        if (Data[parts[0]] is not JsonArray list)
        {
            return reply(404, new JsonObject { ["success"] = false, ["error"] = String.Format("Unknown method {0}", parts[0]) });
        }
        var start = int.TryParse(Query["start"], out var first) ? first : 0;
        var limit = int.TryParse(Query["limit"], out var count) ? count : int.MaxValue;
        var keys = parts.Length > 1 ? parts[1].Trim('(', ')').Split(',') : null;

        var page = new JsonArray();
        foreach (var entry in list.Skip(start).Take(limit))
        {
            var item = entry.DeepClone().AsObject();
            if (keys != null)
            {
                foreach (var key in item.Select(property => property.Key).Except(keys).ToList())
                {
                    item.Remove(key);
                }
            }
            page.Add(item);
        }
        return reply(200, new JsonObject { ["success"] = true, ["data"] = page });
    }

    private static IResult reply(int StatusCode, JsonObject Body)
    {
        return Results.Text(Body.ToJsonString(), "application/json", null, StatusCode);
    }

    private static X509Certificate2 createCertificate()
    {
        var request = new CertificateRequest("CN=localhost", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
    }
}
