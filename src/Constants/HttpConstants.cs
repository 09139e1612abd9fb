/*
 * Fixed Vietnamese user-facing messages for HTTP error statuses; as internal const strings they
 * stay within this assembly and get copied into each call site.
 */
namespace Melnoren.Http.Constants
{
    internal static class HttpConstants
    {
        #region Http status code
        internal const string MESSAGE_UNAUTHORIZED = "Bạn chưa được xác thực vào hệ thống";
        internal const string MESSAGE_FORBIDDEN = "Bạn không có quyền truy cập vào hệ thống";
        internal const string MESSAGE_NOT_FOUND = "Hệ thống gặp sự cố về kết nối. Vui lòng liên hệ quản trị viên";
        internal const string MESSAGE_INTERNAL_SERVER_ERROR = "Có lỗi về kết nối, vui lòng liên hệ quản trị viên";
        /// <summary>
        /// Holds one {0} composite-format slot, so it needs a formatting argument.
        /// </summary>
        internal const string MESSAGE_MISSING_CONFIG = "Chưa cấu hình để kết nối đến hệ thống ({0})";
        #endregion

    }
}
