/*
 * Hooks into web host startup through the assembly attribute, so the shared HTTP setup runs
 * against the host's own configuration while its services are configured.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

[assembly: HostingStartup(typeof(Melnoren.Http.Hostings.HttpHostingStartup))]

namespace Melnoren.Http.Hostings;

/// <summary>
/// Tạo các middleware tự động
/// </summary>
public class HttpHostingStartup : IHostingStartup
{
    /// <inheritdoc />
    public void Configure(IWebHostBuilder builder)
    {
        builder.ConfigureServices((context, services) =>
        {
            HttpUtils.ConfigureHttp(services, context.Configuration);
        });
    }
}
