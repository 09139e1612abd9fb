/*
 * Exercises the library end to end against the shared Remote server. The tests cover registration
 * from the "http" section, reading answers as JSON, text, bytes or a stream, mapping error
 * statuses to exceptions, disposal, configuration overrides, hosting startup, authorization
 * forwarding and logging. Most tests build a provider with Remote.BuildAsync, resolve one of the
 * client classes from Remote.cs and compare what the echo routes send back. Every echo answer is
 * the path and query, then a pipe, then the Authorization header, so a call without a header ends
 * with a bare pipe.
 */
using System.Text;

using Melnoren.Exceptions;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;

using Xunit;

namespace Melnoren.Http.Tests;

public class HttpTests
{
    [Fact]
    public async Task Registration_adds_factory_scoped_clients_and_a_check_per_entry_with_a_url()
    {
        var services = new ServiceCollection();
        var url = await Remote.Url;
        // There are four entries. Up and down both have a url but differ in whether their health
        // path exists, and skip turns its check off with check=false. Nourl has no url, so the
        // expected report below has no ms-nourl entry.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["http:up:url"] = url,
            ["http:up:health"] = "/echo/ping",
            ["http:down:url"] = url,
            ["http:down:health"] = "/missing",
            ["http:skip:url"] = url,
            ["http:skip:health"] = "/missing",
            ["http:skip:check"] = "false",
            ["http:nourl:health"] = "/echo/ping",
        }).Build();
        // IConfiguration is registered as well, so anything that resolves it from the provider
        // sees the same in-memory values.
        services.AddSingleton<IConfiguration>(config).ConfigureHttp(config);

        // Each client type lands as a scoped service, which is also why the hosting test resolves
        // TextClient from a scope.
        Assert.All(new[] { typeof(JsonClient), typeof(TextClient), typeof(StreamClient) },
            type => Assert.Equal(ServiceLifetime.Scoped, services.Single(x => x.ServiceType == type).Lifetime));
        var provider = services.BuildServiceProvider();
        Assert.NotNull(provider.GetService<IHttpClientFactory>());
        var report = await provider.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        // Check names are the entry name with an ms- prefix. Skip reports Healthy even though its
        // health path is missing, and ordering the lines keeps the comparison independent of
        // registration order.
        Assert.Equal(
            ["ms-down: Unhealthy", "ms-skip: Healthy", "ms-up: Healthy"],
            report.Entries.Select(x => $"{x.Key}: {x.Value.Status}").Order());

        // With no http section at all, ConfigureHttp adds no services, not even the client
        // factory.
        var none = new ServiceCollection();
        none.ConfigureHttp(new ConfigurationBuilder().Build());
        Assert.Empty(none);
    }

    [Fact]
    public async Task ExecuteAsync_reads_the_answer_in_the_client_type_under_the_constructor_path()
    {
        var provider = await Remote.BuildAsync();

        // The request is appended to the entry url plus the constructor path, so JsonClient with
        // an empty request hits /json and reads the dictionary back.
        Assert.Equal("/json", (await provider.GetRequiredService<JsonClient>().ExecuteAsync(""))["path"]);
        // The query in the request survives the append: a?b=1 reaches the server as /echo/a?b=1,
        // and the trailing pipe shows that no Authorization header was sent.
        Assert.Equal("/echo/a?b=1|", await provider.GetRequiredService<TextClient>().ExecuteAsync("a?b=1"));
        Assert.Equal("/echo/b|", Encoding.UTF8.GetString(await provider.GetRequiredService<BytesClient>().ExecuteAsync("b")));
        using var reader = new StreamReader(await provider.GetRequiredService<StreamClient>().ExecuteAsync("c"));
        Assert.Equal("/echo/c|", await reader.ReadToEndAsync());
    }

    /// <summary>
    /// Each row is status, expected code and expected message; 409 maps to code 400 and 503 to code
    /// 500, so the code is not always the status.
    /// </summary>
    [Theory]
    [InlineData(401, "401", "Bạn chưa được xác thực vào hệ thống")]
    [InlineData(403, "403", "Bạn không có quyền truy cập vào hệ thống")]
    [InlineData(404, "404", "Hệ thống gặp sự cố về kết nối. Vui lòng liên hệ quản trị viên")]
    [InlineData(409, "400", "Có lỗi về kết nối, vui lòng liên hệ quản trị viên")]
    [InlineData(500, "500", "Có lỗi về kết nối, vui lòng liên hệ quản trị viên")]
    [InlineData(503, "500", "Có lỗi về kết nối, vui lòng liên hệ quản trị viên")]
    public async Task Error_status_gives_caught_exception_or_the_body_as_uncaught_exception(int status, string code, string message)
    {
        var client = (await Remote.BuildAsync()).GetRequiredService<StatusClient>();

        var caught = await Assert.ThrowsAsync<CaughtException>(() => client.ExecuteAsync($"{status}"));
        Assert.Equal((code, message), (caught.Code, caught.Message));
        // With coded=true the server answers with a JSON code and message. Those replace the fixed
        // pair and surface as UncaughtException instead.
        var uncaught = await Assert.ThrowsAsync<UncaughtException>(() => client.ExecuteAsync($"{status}?coded=true"));
        Assert.Equal(("X1", "remote says no"), (uncaught.Code, uncaught.Message));
    }

    [Fact]
    public async Task A_call_that_throws_on_its_status_disposes_its_request_and_response()
    {
        var client = (await Remote.BuildAsync()).GetRequiredService<KeepingClient>();

        // A 404 goes through ThrowNotFound, which KeepingClient overrides to keep the response it
        // was given.
        await Assert.ThrowsAsync<CaughtException>(() => client.ExecuteAsync("404"));
        // Reading either content after the throw fails with ObjectDisposedException, which is how
        // the test sees that both were disposed.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.Request!.Content!.ReadAsStringAsync());
        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.Response!.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_name_not_under_http_fails_at_construction_with_code_960()
    {
        var provider = await Remote.BuildAsync();

        // The failure happens while the client is being resolved, before any call, because nowhere
        // has no entry under http.
        Assert.Equal("960", Assert.Throws<UncaughtException>(() => provider.GetRequiredService<UnknownClient>()).Code);
    }

    [Fact]
    public async Task ConfigureOptions_section_and_config_values_reach_the_request()
    {
        // The other section is not under http; OverrideClient's ConfigureOptions points at it in
        // place of its own absent name.
        var provider = await Remote.BuildAsync(new() { ["other:url"] = await Remote.Url, ["other:extra"] = "x1" });
        var client = provider.GetRequiredService<OverrideClient>();
        client.SetConfig("q", "v");

        // The q=v pair comes from SetConfig on this instance, and extra=x1 comes from the other
        // section.
        Assert.Equal("/echo/d?q=v&extra=x1|", await client.ExecuteAsync("d"));
    }

    [Fact]
    public void AppendUri_joins_with_one_slash()
    {
        // Slashes at the join collapse to one, and a trailing slash on the appended part is
        // dropped, as the second case shows.
        Assert.Equal("http://example.test/a/b", "http://example.test/".AppendUri("/a/b").ToString());
        Assert.Equal("http://example.test/a/b", new Uri("http://example.test/a/").AppendUri("b/").ToString());
    }

    [Fact]
    public async Task Hosting_startup_registers_without_ConfigureHttp()
    {
        // The hostingStartupAssemblies argument loads the library's hosting startup, and the url
        // arrives as a command-line value under the same http:remote key.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = ["--hostingStartupAssemblies=Melnoren.Http", $"--http:remote:url={await Remote.Url}"],
        });
        await using var app = builder.Build();
        using var scope = app.Services.CreateScope();

        Assert.Equal("/echo/f|", await scope.ServiceProvider.GetRequiredService<TextClient>().ExecuteAsync("f"));
        var report = await app.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        Assert.Equal(HealthStatus.Healthy, report.Entries["ms-remote"].Status);
    }

    [Fact]
    public async Task A_plain_string_entry_is_the_url_with_its_check()
    {
        // A bare string under http:short is taken as the url, and the entry still gets its
        // ms-short check.
        var provider = await Remote.BuildAsync(new() { ["http:short"] = await Remote.Url });

        Assert.Equal("/echo/g|", await provider.GetRequiredService<ShortClient>().ExecuteAsync("g"));
        var report = await provider.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        Assert.Equal(HealthStatus.Healthy, report.Entries["ms-short"].Status);
    }

    [Fact]
    public async Task Authorization_forwarding_passes_the_incoming_header_on()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration["http:remote:url"] = await Remote.Url;
        builder.ConfigureHttp();
        // StartAsync hosts a second app whose /call route makes the forwarding call, so a real
        // incoming request carries the header.
        var url = await Remote.StartAsync(builder, app => app.MapGet("/call", (ForwardClient client) => client.ExecuteAsync("h")));
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", "t1");

        // The Authorization value appears after the pipe in the echo, which shows that the header
        // reached the remote.
        Assert.Equal("/echo/h|Bearer t1", await http.GetStringAsync($"{url}/call"));
    }

    [Fact]
    public async Task Each_call_is_logged_with_its_status()
    {
        var logs = new CaptureLogger();
        // The capture provider is added before ConfigureHttp runs inside BuildAsync.
        var provider = await Remote.BuildAsync(more: services => services.AddLogging(x => x.AddProvider(logs)));

        await provider.GetRequiredService<TextClient>().ExecuteAsync("i");
        await Assert.ThrowsAsync<CaughtException>(() => provider.GetRequiredService<StatusClient>().ExecuteAsync("500"));
        var url = await Remote.Url;
        // Lines are cut before " in duration" because the elapsed time varies. A success logs at
        // Information, and an error status logs at Warning with the status name.
        Assert.Equal(
            [$"Information: [HTTP-CLIENT] Call {url}/echo/i complete with OK", $"Warning: [HTTP-CLIENT] call {url}/status/500 exception with InternalServerError"],
            logs.Lines.Where(x => x.Contains("[HTTP-CLIENT]")).Select(x => x[..x.IndexOf(" in duration")]));
    }
}
