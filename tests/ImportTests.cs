using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BravaLor.Datasources.Pipedrive.RUS2015;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Each test starts the Pipedrive API stand-in on a free port; the tests of this class run one
/// at a time, so the certificate callback always trusts the running stand-in.
/// </summary>
public class ImportTests
{
    private static WebApplication startApi(string DataPath, out string Url)
    {
        var certificatePath = Path.GetTempFileName();
        var api = PipedriveApiStandIn.Start(DataPath, certificatePath, "https://127.0.0.1:0");
        var thumbprint = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(File.ReadAllText(certificatePath)).Thumbprint;
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == thumbprint;
        // The trailing slash makes each PopUpUri read as url plus "organization/1" or "person/7".
        Url = api.Urls.Single() + "/";
        return api;
    }

    private static string[] import(string Url, string ApiToken, int Portion)
    {
        var datasource = new PipedriveSimpleDatasource();
        datasource.Initialize(new JObject { ["Url"] = Url, ["ApiToken"] = ApiToken }.ToString(), true);
        // Each record becomes its property values joined by "|", in the record's own property
        // order rather than the field order.
        return datasource.ReadRecords(Portion).Select(JObject.FromObject)
            .Select(record => String.Join("|", record.Properties().Select(property => property.Value))).ToArray();
    }

    [Fact]
    public void ImportGivesARecordPerStandardAndCustomPhoneNumber()
    {
        using (var api = startApi(Path.Combine(AppContext.BaseDirectory, "sample-data.json"), out var url))
        {
            // Every phone number gives its own record, repeating the owner's identifier, name and
            // pop-up link.
            Assert.Equal(new[]
            {
                String.Format("1|work|+31 20 123 4567|Acme Trading|Organization|{0}organization/1", url),
                String.Format("1|Mobile|+31 6 1234 5678|Acme Trading|Organization|{0}organization/1", url),
                String.Format("7|mobile|+31 6 1111 2222|Jan Jansen|Person|{0}person/7", url),
                String.Format("7|home|+31 20 765 4321|Jan Jansen|Person|{0}person/7", url)
            }, import(url, "sample-token", 100));
        }
    }

    [Fact]
    public void ImportReadsEveryPageOnce()
    {
        // 500 organizations end on a full page, so an empty page follows; 1001 people end on a short one.
        Func<int, JArray> entities = count => new JArray(Enumerable.Range(1, count).Select(id =>
            new JObject { ["id"] = id, ["name"] = "Entity " + id, ["phone"] = new JArray(new JObject { ["label"] = "work", ["value"] = "+1 555 " + id }) }));
        var fields = new JArray(new JObject { ["key"] = "phone", ["name"] = "Phone", ["field_type"] = "phone" });
        var dataPath = Path.GetTempFileName();
        File.WriteAllText(dataPath, new JObject
        {
            ["token"] = "t", ["organizationFields"] = fields, ["personFields"] = fields,
            ["organizations"] = entities(500), ["persons"] = entities(1001)
        }.ToString());

        using (var api = startApi(dataPath, out var url))
        {
            // The identifier list catches both a repeated page and a skipped one.
            var identifiers = import(url, "t", 200).Select(record => record.Split('|')[0]).ToArray();

            // 1501 identifiers: 1 to 500, then 1 to 1001, each exactly once.
            var expected = Enumerable.Range(1, 500).Concat(Enumerable.Range(1, 1001)).Select(id => id.ToString());
            Assert.Equal(expected, identifiers);
        }
    }

    [Fact]
    public void ImportFromAnHttpUrlGoesToTheHttpsPort()
    {
        // A proxy on a free port takes the first request's CONNECT line, which names the port.
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var connect = Task.Run(() =>
        {
            using (var client = proxy.AcceptTcpClient())
            {
                // Stopping after the first client means no later request reaches this listener.
                proxy.Stop();
                return new StreamReader(client.GetStream()).ReadLine();
            }
        });
        var previousProxy = WebRequest.DefaultWebProxy;
        // The default proxy is process-wide, so it is restored in the finally block.
        WebRequest.DefaultWebProxy = new WebProxy(String.Format("http://127.0.0.1:{0}", ((IPEndPoint)proxy.LocalEndpoint).Port));
        try
        {
            // The proxy never answers, so the import fails; only the CONNECT line it sent matters.
            Assert.Throws<InvalidOperationException>(() => import("http://company.example/", "t", 100));
            // If no request arrived, stopping the listener ends the blocked accept, so Result
            // throws instead of hanging.
            proxy.Stop();
            Assert.Equal("CONNECT company.example:443 HTTP/1.1", connect.Result);
        }
        finally
        {
            WebRequest.DefaultWebProxy = previousProxy;
        }
    }

    [Fact]
    public void WrongTokenEndsTheReadWithTheApiError()
    {
        using (var api = startApi(Path.Combine(AppContext.BaseDirectory, "sample-data.json"), out var url))
        {
            var error = Assert.Throws<InvalidOperationException>(() => import(url, "wrong-token", 100));

            Assert.Contains("You need to be authorized to make this request.", error.Message);
        }
    }
}
