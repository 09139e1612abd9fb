global using System.Net.Http.Headers;
global using Microsoft.Extensions.Configuration;
global using Melnoren.Http.Options;
global using Melnoren.Exceptions;
global using System.Net;
global using Microsoft.Extensions.Primitives;

using System.Diagnostics;

using Melnoren.Http.Constants;
using Melnoren.Models;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

namespace Melnoren.Http;

/// <summary>
/// <inheritdoc cref="MelnorenHttpClient{TRequest,TResponse}"/>
/// </summary>
public abstract class JsonHttpClient<TRequest, TResponse> : MelnorenHttpClient<TRequest, TResponse> where TRequest : class
{
    /// <inheritdoc />
    protected JsonHttpClient(IServiceProvider provider, string name) : base(provider, name)
    {
    }

    /// <inheritdoc />
    protected JsonHttpClient(IServiceProvider provider, string name, string path) : base(provider, name, path)
    {
    }

    /// <inheritdoc />
    protected sealed override async Task<TResponse> GetResponse(HttpResponseMessage response, CancellationToken cancellation)
     => JsonConvert.DeserializeObject<TResponse>(await response.Content.ReadAsStringAsync(cancellation))!;
}

/// <summary>
/// <inheritdoc cref="MelnorenHttpClient{TRequest,TResponse}"/>
/// </summary>
public abstract class ByteArrayHttpClient<TRequest> : MelnorenHttpClient<TRequest, byte[]> where TRequest : class
{
    /// <inheritdoc />
    protected ByteArrayHttpClient(IServiceProvider provider, string name) : base(provider, name)
    {
    }

    /// <inheritdoc />
    protected ByteArrayHttpClient(IServiceProvider provider, string name, string path) : base(provider, name, path)
    {
    }

    /// <inheritdoc />
    protected sealed override async Task<byte[]> GetResponse(HttpResponseMessage response, CancellationToken cancellation)
     => await response.Content.ReadAsByteArrayAsync(cancellation);
}

/// <summary>
/// <inheritdoc cref="MelnorenHttpClient{TRequest,TResponse}"/>
/// </summary>
public abstract class StreamHttpClient<TRequest> : MelnorenHttpClient<TRequest, Stream> where TRequest : class
{
    /// <inheritdoc />
    protected StreamHttpClient(IServiceProvider provider, string name) : base(provider, name)
    {
    }

    /// <inheritdoc />
    protected StreamHttpClient(IServiceProvider provider, string name, string path) : base(provider, name, path)
    {
    }

    /// <inheritdoc />
    protected sealed override async Task<Stream> GetResponse(HttpResponseMessage response, CancellationToken cancellation)
     // A stream of its own, as the response and its content stream are disposed when ExecuteAsync returns.
     => new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellation), false);
}

/// <summary>
/// <inheritdoc cref="MelnorenHttpClient{TRequest,TResponse}"/>
/// </summary>
public abstract class StringHttpClient<TRequest> : MelnorenHttpClient<TRequest, string> where TRequest : class
{
    /// <inheritdoc />
    protected StringHttpClient(IServiceProvider provider, string name) : base(provider, name)
    {
    }

    /// <inheritdoc />
    protected StringHttpClient(IServiceProvider provider, string name, string path) : base(provider, name, path)
    {
    }

    /// <inheritdoc />
    protected sealed override async Task<string> GetResponse(HttpResponseMessage response, CancellationToken cancellation)
     => await response.Content.ReadAsStringAsync(cancellation);
}

/// <summary>
/// <para>Đây là lớp cơ bản để thiết kết một lớp calling để gọi API đến một hệ thống khác.</para>
/// <para>Để sử dụng, cần phải thiết lập cấu hình/map trước khi gọi phương thức <see cref="ExecuteAsync"/>.</para>
/// </summary>
public abstract class MelnorenHttpClient<TRequest, TResponse> where TRequest : class
{
    #region Field

    /// <summary>
    /// Per-instance values set through SetConfig and read back through GetConfig; they are never
    /// merged into the request address, so subclasses must use them themselves in
    /// CreateRequestMessage.
    /// </summary>
    private readonly Dictionary<string, string> _maps;
    /// <summary>
    /// Base address plus the constructor path, fixed once at construction; every ExecuteAsync call
    /// targets this same Uri.
    /// </summary>
    private readonly Uri _path;
    private readonly IServiceProvider _provider;
    private readonly IConfigurationSection _section;

    #endregion

    #region Constructor

    /// <param name="provider">Service Provider</param>
    /// <param name="name">Config Section query</param> 
    protected MelnorenHttpClient(IServiceProvider provider, string name) : this(provider, name, string.Empty)
    {
    }

    /// <param name="provider">Service Provider</param>
    /// <param name="name">Config Section query</param> 
    /// <param name="path">Path to resource</param>
    /// <exception cref="UncaughtException">Nếu không tìm thấy section từ name</exception>
    protected MelnorenHttpClient(IServiceProvider provider, string name, string path)
    {
        // The provider is kept because the client factory and the context accessor are resolved on
        // each call, not at construction.
        _provider = provider;
        _maps = [];

        Configuration = provider.GetRequiredService<IConfiguration>();

        // Configuration must be assigned before this call, because an override of ConfigureOptions
        // may read Configuration while the base constructor is still running.
        var options = CheckOptions(provider, name);

        // The section comes from the chosen options, so GetSectionConfig reads the override
        // section when one is supplied and the named child of "http" otherwise.
        _section = options.GetSection();
        _path = options.GetUri(path);
    }

    #endregion

    #region Abstract

    /// <summary>
    /// Runs only after CheckResponse has passed, so implementations see success codes only. The
    /// response is disposed when ExecuteAsync returns, so nothing read from it may stay tied to it.
    /// </summary>
    protected abstract Task<TResponse> GetResponse(HttpResponseMessage response, CancellationToken cancellation);

    /// <summary>
    /// Receives the base Uri unchanged; any query string or per-call path has to be added here.
    /// </summary>
    protected abstract Task<HttpRequestMessage> CreateRequestMessage(Uri url, TRequest request);

    #endregion

    #region Virtual

    /// <summary>
    /// Khai báo cấu hình trực tiếp từ <see cref="IConfigurationSection"/> ứng với urls.
    /// <para>Nếu không khai báo, mặc định <see cref="Melnoren.Http.Options.HttpOptions"/>  sẽ được cấu hình tự động từ section <c>"http"</c>.</para>
    /// </summary>
    /// <example>
    /// <code>protected override bool ConfigureOptions(out IConfigurationSection section)
    /// {
    ///     section = Configuration.GetRequiredSection("your_section_name");
    ///     return true;
    /// }
    /// </code>
    /// </example>
    /// <returns>Nếu true, lấy section truyền vào, Nếu false sử dụng GetRequiredSection("http")</returns>
    protected virtual bool ConfigureOptions(out IConfigurationSection? section)
    {
        // Returning false, or true with a null section, falls back to the registered "http" map
        // looked up by name.
        section = null;
        return false;
    }

    protected virtual async Task PrepareHeaders(HttpHeaders headers)
    {
        // Headers are written to DefaultRequestHeaders of a client that is created fresh for every
        // call, so values added here never carry over to the next call.
        await ForwardAuthorization(headers);
    }

    /// <summary>
    /// Forward Authorization từ <see cref="IHttpContextAccessor"/>
    /// </summary>
    protected virtual bool AuthorizationForwarding => false;

    /// <summary>
    /// A body that parses to a MessageResponse with a Code is raised as an uncaught error; only
    /// when parsing fails or no code is present does this fixed 401 message apply. The same order
    /// is used by the other Throw methods.
    /// </summary>
    protected virtual async Task ThrowUnauthorized(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var error = await GetHttpMessageResponse(response, cancellation);
        error?.ThrowUncaughtException();

        throw new CaughtException("401", HttpConstants.MESSAGE_UNAUTHORIZED);
    }

    protected virtual async Task ThrowForbidden(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var error = await GetHttpMessageResponse(response, cancellation);
        error?.ThrowUncaughtException();

        throw new CaughtException("403", HttpConstants.MESSAGE_FORBIDDEN);
    }

    protected virtual async Task ThrowNotFound(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var error = await GetHttpMessageResponse(response, cancellation);
        error?.ThrowUncaughtException();

        throw new CaughtException("404", HttpConstants.MESSAGE_NOT_FOUND);
    }

    protected virtual async Task ThrowCaughtError(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var error = await GetHttpMessageResponse(response, cancellation);
        error?.ThrowUncaughtException();

        throw new CaughtException("400", HttpConstants.MESSAGE_INTERNAL_SERVER_ERROR);
    }

    protected virtual async Task ThrowInternalServerError(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var error = await GetHttpMessageResponse(response, cancellation);
        error?.ThrowUncaughtException();

        throw new CaughtException("500", HttpConstants.MESSAGE_INTERNAL_SERVER_ERROR);
    }

    #endregion

    #region Var


    /// <summary>
    /// Cấu hình có sẵn của hệ thống
    /// </summary>
    protected IConfiguration Configuration { get; }

    #endregion

    #region Execute

    /// <summary>
    /// Bắt buộc gọi
    /// </summary>
    public async Task<TResponse> ExecuteAsync(TRequest message, CancellationToken cancellation = default)
    {
        using var request = await CreateRequestMessage(_path, message);
        var logger = _provider.GetRequiredService<ILoggerFactory>().CreateLogger(GetType());
        var watch = Stopwatch.StartNew();
        // A new client is taken per call, so the header preparation runs every time.
        // ResponseContentRead buffers the whole body, which lets the error readers and GetResponse
        // both read the content.
        using var response = await (await GetClient()).SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellation);
        var duration = watch.Elapsed.TotalMilliseconds;

        if (response.StatusCode >= HttpStatusCode.BadRequest)
        {
            logger.LogHttpException(request, message, await GetHttpMessageResponse(response, cancellation), response.StatusCode, duration);
        }

        // Must come before GetResponse so that error bodies are never handed to the typed reader.
        await CheckResponse(response, cancellation);

        var result = await GetResponse(response, cancellation);
        logger.LogHttpInformation(request, message, result, response.StatusCode, duration);

        return result;
    }

    #endregion

    #region Config

    /// <summary>
    /// Config value cho các Url
    /// </summary>
    public void SetConfig(string key, string value)
    {
        _maps[key] = value;
    }

    /// <summary>
    /// Lấy config đã map
    /// </summary>
    protected string GetConfig(string key)
    {
        // A missing key gives an empty string, never null.
        return _maps.GetValueOrDefault(key) ?? string.Empty;
    }

    /// <summary>
    /// Lấy giá trị từ section được gọi
    /// </summary>
    protected string GetSectionConfig(string key)
    {
        // A missing key gives an empty string; the generic overload below gives default(T)
        // instead.
        return _section.GetValue<string>(key) ?? string.Empty;
    }

    /// <summary>
    /// Lấy giá trị từ section được gọi
    /// </summary>
    protected T? GetSectionConfig<T>(string key)
    {
        return _section.GetValue<T>(key);
    }

    #endregion

    #region Utilities

    private async Task<HttpClient> GetClient()
    {
        var factory = _provider.GetRequiredService<IHttpClientFactory>();

        var client = factory.CreateClient();

        await PrepareHeaders(client.DefaultRequestHeaders);

        return client;
    }

    /// <summary>
    /// forward Authorization
    /// </summary>
    private Task ForwardAuthorization(HttpHeaders headers)
    {
        // Off by default; a subclass turns this on by overriding AuthorizationForwarding.
        if (!AuthorizationForwarding)
        {
            return Task.CompletedTask;

        }

        var accessor = _provider.GetRequiredService<IHttpContextAccessor>();
        // There is no HttpContext outside a request, for example in background work, so nothing is
        // forwarded there.
        if (accessor.HttpContext == null)
        {
            return Task.CompletedTask;
        }

        if (accessor.HttpContext.Request.Headers.TryGetValue("authorization", out var values))
        {
            // Only the first value is copied. TryAdd does not replace an Authorization header that
            // PrepareHeaders set earlier.
            headers.TryAddWithoutValidation("authorization", values.FirstOrDefault());
        }

        return Task.CompletedTask;
    }

    /// <exception cref="UncaughtException"></exception>
    private HttpOptions CheckOptions(IServiceProvider provider, string name)
    {
        // The override wins only when it returns true and also supplies a non-null section.
        if (ConfigureOptions(out var section) && section != null)
        {
            return new HttpOptions(section);
        }

        var maps = provider.GetRequiredService<Dictionary<string, HttpOptions>>();
        var options = maps.GetValueOrDefault(name);

        // An unknown name fails at construction with code 960, not at the first call.
        return options ?? throw new UncaughtException("960", string.Format(HttpConstants.MESSAGE_MISSING_CONFIG, name));



    }

    /// <summary>
    /// Check response
    /// </summary>
    private async Task CheckResponse(HttpResponseMessage response, CancellationToken cancellation = default)
    {
        var code = response.StatusCode;

        // Status codes below 400 skip to EnsureSuccessStatusCode, which still throws for codes
        // that are not 2xx, such as 3xx.
        if (code >= HttpStatusCode.BadRequest)
        {
            // Every code from 500 upward, including 503, goes to the single 500 handler.
            if (code >= HttpStatusCode.InternalServerError)
            {
                await ThrowInternalServerError(response, cancellation);

                // Reached only when an override of a Throw method returns without throwing; the
                // response then goes on to GetResponse.
                return;
            }

            switch (code)
            {
                case HttpStatusCode.Unauthorized:
                    await ThrowUnauthorized(response, cancellation);

                    break;

                case HttpStatusCode.Forbidden:
                    await ThrowForbidden(response, cancellation);

                    break;

                case HttpStatusCode.NotFound:
                    await ThrowNotFound(response, cancellation);

                    break;

                default:
                    // All other 4xx codes, for example 409 or 422, are reported as 400.
                    await ThrowCaughtError(response, cancellation);


                    break;
            }

            return;
        }

        response.EnsureSuccessStatusCode();
    }

    private static async Task<MessageResponse?> GetHttpMessageResponse(HttpResponseMessage response, CancellationToken cancellation)
    {
        try
        {
            var json = await response.Content.ReadAsStringAsync(cancellation);
            var error = JsonConvert.DeserializeObject<MessageResponse>(json);

            // An empty or missing Code means the body is not treated as a structured error.
            if (error == null || string.IsNullOrEmpty(error.Code))
            {
                return null;
            }

            return error;
        }
        catch
        {
            return null;
        }
    }

    #endregion
}
