/*
 * Turns the "http" configuration section into named endpoint options for the container. It builds
 * one HttpOptions per child key and holds them in a singleton dictionary. Each concrete
 * MelnorenHttpClient subclass it finds gets a scoped registration, and each entry with a url gets
 * one health check. MelnorenHttpClient.ExecuteAsync calls the two logging helpers: a warning for
 * status 400 or higher, information on success.
 */
using Melnoren.Http.Healths;
using Melnoren.Http.Options;
using Melnoren.Models;

using HealthChecks.Uris;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;


namespace Melnoren.Http;

internal static class HttpUtils
{
    internal static void ConfigureHttp(IServiceCollection services, IConfiguration configuration)
    {
        var httpSection = configuration.GetSection("http");
        // Without an "http" section nothing is registered, not even IHttpClientFactory, so
        // building a MelnorenHttpClient will fail later.
        if (!httpSection.Exists())
        {
            return;
        }

        services.AddHttpClient();
        services.AddHttpContextAccessor();

        // maps
        var maps = httpSection
            .GetChildren()
            .ToDictionary(x => x.Key, x => new HttpOptions(x));

        // MelnorenHttpClient resolves this dictionary and looks up its name in it, so a client
        // named "foo" needs an "http:foo" entry.
        services.AddSingleton(_ => maps);

        ConfigureHttpClients(services);

        #region HealthChecks

        foreach (var (key, config) in maps)
        {
            // An entry whose url is empty, such as one giving only "health", gets no health check.
            if (!config.IsConfigured)
            {
                continue;
            }

            if (config.Check)
            {
                services
                    .AddHealthChecks()
                    .AddUrlGroup(
                        config.GetHealthUri(),
                        $"ms-{key}"
                    );
            }
            else
            {
                // ignore check health
                services
                    .AddHealthChecks()
                    .AddCheck<UncheckUrlHealthCheck>($"ms-{key}");
            }
        }

        #endregion

    }

    private static void ConfigureHttpClients(IServiceCollection services)
    {

        // Only assemblies already loaded when this runs are scanned.
        foreach (var type in AppDomain.CurrentDomain.GetAssemblies()
                   .SelectMany(x => x.DefinedTypes)
                   .Where(x => x.IsBasedOn(typeof(MelnorenHttpClient<,>)) && !x.IsAbstract)
                   .ToList())
        {

            services.AddScoped(type, provider =>
            {
                // Constructor arguments come from the container, so a subclass constructor can
                // only ask for registered services.
                return ActivatorUtilities.CreateInstance(provider, type);
            });
        }
    }

    /// <summary>
    /// Duration is the elapsed milliseconds of SendAsync, as measured in ExecuteAsync.
    /// </summary>
    internal static void LogHttpInformation<TRequest, TResponse>(this ILogger logger, HttpRequestMessage message, TRequest request, TResponse response, HttpStatusCode code, double duration)
    {
        logger.LogInformation("[HTTP-CLIENT] Call {HttpUrl} complete with {@HttpStatusCode} in duration {@HttpDuration}", message.RequestUri, code, duration);
    }


    internal static void LogHttpException<TRequest>(this ILogger logger, HttpRequestMessage message, TRequest request, MessageResponse? exception, HttpStatusCode code, double duration)
    {
        logger.LogWarning("[HTTP-CLIENT] call {HttpUrl} exception with {@HttpStatusCode} in duration {@HttpDuration}", message.RequestUri, code, duration);
    }
}
