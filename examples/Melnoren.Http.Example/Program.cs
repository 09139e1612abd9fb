using Melnoren.Http;

var builder = WebApplication.CreateBuilder(args);
builder.ConfigureHttp();

var app = builder.Build();
app.MapHealthChecks("/health");

// Plays the remote service that the "self" entry of the "http" section points at.
app.MapGet("/remote/hello/{name}", (string name) => new Greeting($"Hello, {name}!"));

// Calls the remote service through a client and returns its answer.
app.MapGet("/greet/{name}", (GreetingClient client, string name) => client.ExecuteAsync(name));

app.Run();

record Greeting(string Message);

class GreetingClient : JsonHttpClient<string, Greeting>
{
    public GreetingClient(IServiceProvider provider) : base(provider, "self", "/remote/hello")
    {
    }

    protected override Task<HttpRequestMessage> CreateRequestMessage(Uri url, string request)
        => Task.FromResult(new HttpRequestMessage(HttpMethod.Get, url.AppendUri(request)));
}
