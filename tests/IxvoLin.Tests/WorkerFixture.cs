using System.Collections.Concurrent;
using IxvoLin.Services;
using IxvoLin.Stubs.Worker;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace IxvoLin.Tests;

/// <summary>
/// The backend stand-in from stubs/Worker on a loopback port, the program pointed at it, and a
/// browser that visits every page the program opens.
/// </summary>
public sealed class WorkerFixture : IAsyncLifetime
{
    private WebApplication _worker = null!;
    private string? _email;

    public string Url { get; private set; } = "";

    public HttpClient Http { get; } = new();

    public ConcurrentQueue<string> OpenedPages { get; } = new();

    public async Task InitializeAsync()
    {
        _worker = WorkerStandIn.Create(["--urls", "http://127.0.0.1:0"]);
        await _worker.StartAsync();
        Url = _worker.Urls.First();
        Environment.SetEnvironmentVariable("DRAVEZO_WORKER_URL", Url);
        Environment.SetEnvironmentVariable("DRAVEZO_EMAIL_PROXY_URL", Url);
        Browser.Open = url =>
        {
            OpenedPages.Enqueue(url);
            _ = Http.GetAsync(_email is null ? url : url + "&email=" + Uri.EscapeDataString(_email));
        };
    }

    /// <summary>Signs in as a new account, or as the one with the email typed on the sign-in page.</summary>
    public async Task<AuthManager> SignedInAsync(string? email = null)
    {
        var auth = new AuthManager();
        _email = email;
        Assert.True(await auth.SignInAsync());
        _email = null;
        return auth;
    }

    public async Task DisposeAsync() => await _worker.DisposeAsync();
}

[CollectionDefinition("Worker")]
public sealed class WorkerCollection : ICollectionFixture<WorkerFixture>;
