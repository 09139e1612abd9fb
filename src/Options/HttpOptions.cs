using Microsoft.Extensions.Configuration;

namespace Melnoren.Http.Options;

/// <summary>
/// Tùy chọn cấu hình Url
/// </summary>
internal class HttpOptions
{
    private readonly IConfigurationSection _section;

    /// <summary>
    /// Đường dẫn
    /// </summary>
    [ConfigurationKeyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Đường dẫn health
    /// </summary>
    [ConfigurationKeyName("health")]
    public string Health { get; set; } = string.Empty;


    /// <summary>
    /// Có kiểm tra health hay không
    /// </summary>
    [ConfigurationKeyName("check")]
    public bool Check { get; set; } = true;

    internal HttpOptions(IConfigurationSection section)
    {
        _section = section;
        section.Bind(this);
        // The short form "key": "http://..." is the url alone.
        Url = section.Value ?? Url;

    }

    /// <summary>
    /// Entries without a url get no health check and give an invalid Uri from GetUri.
    /// </summary>
    internal bool IsConfigured => !string.IsNullOrEmpty(Url);

    /// <summary>
    /// Lấy section của lệnh gọi
    /// </summary>
    internal IConfigurationSection GetSection() => _section;

    /// <param name="path">đường dẫn thêm mà mình muốn lấy</param>
    internal Uri GetUri(string? path = "")
        => Url.AppendUri(path);

    /// <summary>
    /// Lấy đường dẫn health check đã cộng path bổ sung
    /// </summary>
    internal Uri GetHealthUri()
        => Url.AppendUri(Health);
}
