// Stand-in for the app's bridge, not in this source: it answers the heartbeat of added devices.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using SInv.Core;

namespace ALNOLIA.HealthAgent.Setup.Tests;

public sealed class Bridge : IAsyncDisposable
{
    record Device(string AgentId, string CertificateSha256);

    readonly Dictionary<string, string> devices = [];
    readonly WebApplication app;

    public X509Certificate2 Certificate { get; } = SelfSigned.LoadForTls(SelfSigned.Create("bridge"));
    public string Url => app.Urls.First();

    public Bridge()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(Certificate, https =>
        {
            https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
            https.AllowAnyClientCertificate();
        })));
        app = builder.Build();
        app.MapPost("v1/agents/{id}/heartbeat", (string id, HttpContext context) =>
            devices.GetValueOrDefault(id) == Codes.Sha256(context.Connection.ClientCertificate!) ? Results.NoContent() : Results.Unauthorized());
        app.StartAsync().Wait();
    }

    public void Add(string deviceCode)
    {
        Device device = Codes.Decode<Device>(deviceCode, "dkgha-geraet:");
        devices[device.AgentId] = device.CertificateSha256;
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
