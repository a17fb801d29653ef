using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using TalviVex.Stubs;

// The tests share the service's data folder and its settings file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalviVex.Tests;

/// <summary>
/// The cloud server stand-in on a free loopback port, serving a temporary folder, and the
/// service as Program builds it, pointed at the stand-in.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public string Files { get; } = Directory.CreateTempSubdirectory("cloud-files-").FullName;
    public WebApplication Cloud { get; private set; } = null!;
    public string CloudUrl => Cloud.Urls.First();

    public async Task InitializeAsync()
    {
        // FirewallCheck runs netsh, which the stand-in in stubs/ answers here.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        Cloud = CloudServer.Build(["--urls", "http://127.0.0.1:0", "--Files", Files]);
        await Cloud.StartAsync();
    }

    /// <summary>On Kestrel, like the real service: /bucket reads the raw request target, which only a real server sets.</summary>
    public WebApplicationFactory<Program> Service(string? downloadServer = null)
    {
        var service = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("Config:ServerUrl", CloudUrl)
            .UseSetting("Config:DownloadServer", downloadServer ?? CloudUrl)
            .UseSetting("Config:FileStorageUrl", CloudUrl)
            .UseSetting("Config:InternetCheckHost", "127.0.0.1"));
        service.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        return service;
    }

    public void Publish(string relativePath, string? content)
    {
        var path = Path.Combine(Files, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (content is null) File.Delete(path);
        else File.WriteAllText(path, content);
    }

    public async Task DisposeAsync()
    {
        await Cloud.DisposeAsync();
        Directory.Delete(Files, true);
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;
