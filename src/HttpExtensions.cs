using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Melnoren.Http;

/// <summary>
/// Extension for Gateway Http
/// </summary>
public static class HttpExtensions
{
    /// <summary>
    /// Khai báo các máy chủ Http để gọi trong cấu hình
    /// </summary>
    /// <example>
    /// 
    /// use for this in appsettings.json
    /// 
    /// <code>
    /// "http": {
    ///  "foo": {
    ///    "url": "http://foo.com:8080",
    ///    "health": "/v2/health"
    ///  },
    ///  "boo": "http://boo.com:8080" // default health
    /// }
    /// </code>
    /// 
    /// </example>
    /// <see cref="HttpOptions"/> for you want.
    public static void ConfigureHttp(this IServiceCollection services, IConfiguration configuration)
    {
        HttpUtils.ConfigureHttp(services, configuration);
    }

    /// <summary>
    /// Khai báo các máy chủ Http để gọi trong cấu hình
    /// </summary>
    /// <example>
    /// 
    /// use for this in appsettings.json
    /// 
    /// <code>
    /// "http": {
    ///  "foo": {
    ///    "url": "http://foo.com:8080",
    ///    "health": "/v2/health"
    ///  },
    ///  "boo": "http://boo.com:8080" // default health
    /// }
    /// </code>
    /// 
    /// </example>
    /// <see cref="HttpOptions"/> for you want.
    public static void ConfigureHttp(this WebApplicationBuilder builder)
    {
        HttpUtils.ConfigureHttp(builder.Services, builder.Configuration);
    }

    /// <summary>
    /// Tạo ra 1 đường dẫn gọn gàng
    /// </summary>
    public static Uri AppendUri(this string url, string? path)
        => new((url.TrimEnd('/') + "/" + path?.TrimStart('/')).Trim(['/', ' ']));

    /// <summary>
    /// Tạo ra 1 đường dẫn gọn gàng
    /// </summary>
    public static Uri AppendUri(this Uri uri, string? path)
        => AppendUri(uri.ToString().TrimEnd('/'), path);
}
