/*
 * Hosts the routes that the client tests call, builds service providers wired to them and defines
 * the client subclasses the tests resolve. Url starts the server the first time the class is
 * touched, and every BuildAsync awaits it, so all providers share one running server. Each client
 * sends a GET through Get and differs only in entry name, constructor path, answer type and the
 * hooks it overrides.
 */
using System.Collections.Concurrent;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Melnoren.Http.Tests;

/// <summary>
/// The remote service that the clients call, on Kestrel at 127.0.0.1, started once for all tests.
/// </summary>
internal static class Remote
{
    /// <summary>
    /// Because it is a static readonly task, the server starts once per process, and each later
    /// await just returns the stored address.
    /// </summary>
    internal static readonly Task<string> Url = StartAsync(WebApplication.CreateBuilder(), app =>
    {
        app.MapGet("/", () => "ok");
        app.MapGet("/json", () => new Dictionary<string, string> { ["path"] = "/json" });
        // The Authorization part is empty when the request carried no such header.
        app.MapGet("/echo/{**rest}", (HttpRequest request) => $"{request.Path}{request.QueryString}|{request.Headers.Authorization}");
        // With coded=true the body is a JSON code and message. Otherwise the body is empty, though
        // still labelled application/json, and the status is the route's number.
        app.MapGet("/status/{code:int}", (int code, bool? coded) =>
            Results.Text(coded == true ? """{"code":"X1","message":"remote says no"}""" : "", "application/json", null, code));
    });

    internal static async Task<string> StartAsync(WebApplicationBuilder builder, Action<WebApplication> map)
    {
        // Port 0 lets the operating system choose a free port. The bound address is only known
        // once StartAsync has run, which is why app.Urls is read afterwards.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app.Urls.First();
    }

    /// <summary>
    /// The library registered as an app registers it, with "http:remote" pointing at this server.
    /// </summary>
    internal static async Task<ServiceProvider> BuildAsync(Dictionary<string, string?>? values = null, Action<IServiceCollection>? more = null)
    {
        // Later sources win, so entries in values can add sections or replace the default
        // http:remote:url.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["http:remote:url"] = await Url })
            .AddInMemoryCollection(values ?? [])
            .Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(config);
        // This runs before ConfigureHttp, letting a test add services such as a logging provider
        // first.
        more?.Invoke(services);
        services.ConfigureHttp(config);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The url handed in already ends with the entry url plus the constructor path, so path only
    /// adds the request's own part.
    /// </summary>
    internal static Task<HttpRequestMessage> Get(Uri url, string path)
        => Task.FromResult(new HttpRequestMessage(HttpMethod.Get, url.AppendUri(path)));
}

public class JsonClient(IServiceProvider provider) : JsonHttpClient<string, Dictionary<string, string>>(provider, "remote", "/json")
{
    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request) => Remote.Get(url, request);
}

public class TextClient(IServiceProvider provider) : StringHttpClient<string>(provider, "remote", "/echo")
{
    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request) => Remote.Get(url, request);
}

public class BytesClient(IServiceProvider provider) : ByteArrayHttpClient<string>(provider, "remote", "/echo")
{
    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request) => Remote.Get(url, request);
}

public class StreamClient(IServiceProvider provider) : StreamHttpClient<string>(provider, "remote", "/echo")
{
    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request) => Remote.Get(url, request);
}

public class StatusClient(IServiceProvider provider) : StringHttpClient<string>(provider, "remote", "/status")
{
    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request) => Remote.Get(url, request);
}

/// <summary>
/// Nowhere has no entry under http, so resolving this client throws code 960.
/// </summary>
public class UnknownClient(IServiceProvider provider) : StringHttpClient<string>(provider, "nowhere")
{
    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request) => Remote.Get(url, request);
}

/// <summary>
/// Takes its url from the "other" section, and its query from SetConfig and that section's "extra".
/// </summary>
public class OverrideClient(IServiceProvider provider) : StringHttpClient<string>(provider, "absent", "/echo")
{
    /// <summary>
    /// Returning true with a section makes the client take its url and section values from other
    /// instead of absent. GetRequiredSection throws if other is missing.
    /// </summary>
    protected override bool ConfigureOptions(out IConfigurationSection? section)
    {
        section = Configuration.GetRequiredSection("other");
        return true;
    }

    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request)
        => Remote.Get(url, $"{request}?q={GetConfig("q")}&extra={GetSectionConfig("extra")}");
}

public class ShortClient(IServiceProvider provider) : StringHttpClient<string>(provider, "short", "/echo")
{
    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request) => Remote.Get(url, request);
}

public class ForwardClient(IServiceProvider provider) : StringHttpClient<string>(provider, "remote", "/echo")
{
    /// <summary>
    /// Turning this on copies the incoming request's Authorization header onto the outgoing call.
    /// </summary>
    protected override bool AuthorizationForwarding => true;

    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request) => Remote.Get(url, request);
}

/// <summary>
/// Keeps the request that it sends and the error response that it sees.
/// </summary>
public class KeepingClient(IServiceProvider provider) : StringHttpClient<string>(provider, "remote", "/status")
{
    internal HttpRequestMessage? Request;
    internal HttpResponseMessage? Response;

    /// <summary>
    /// Content is added so that the request holds something whose disposal the test can observe.
    /// </summary>
    protected override async Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request)
    {
        Request = await Remote.Get(url, request);
        Request.Content = new StringContent("body");
        return Request;
    }

    /// <summary>
    /// The response is kept before delegating, so only 404 answers are captured.
    /// </summary>
    protected override Task ThrowNotFound(HttpResponseMessage response, CancellationToken cancellation = default)
        => base.ThrowNotFound(Response = response, cancellation);
}

/// <summary>
/// Keeps each log line with its level.
/// </summary>
internal class CaptureLogger : ILoggerProvider, ILogger
{
    /// <summary>
    /// A concurrent queue lets log calls from different threads enqueue without extra locking.
    /// </summary>
    internal readonly ConcurrentQueue<string> Lines = new();

    /// <summary>
    /// Every category gets this same instance, so all lines land in one queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Each line starts with the level name, for example "Warning: " followed by the formatted
    /// message, which is the shape the logging test compares against.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");

    public void Dispose()
    {
    }
}
