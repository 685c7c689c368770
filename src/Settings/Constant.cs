/*
 * Holds the string keys used to store the current user, the user id, device info and the Office
 * check in a cache; the log renderer reads the user-id key from MemoryCache.Default.
 */
namespace privizo.WinApp.Settings
{
    class Constant
    {
        /// <summary>
        /// 缓存中用户Key
        /// </summary>
        public static readonly string CACHE_CAKEY_CURRENT_USER = "CURRENT_USER";

        /// <summary>
        /// 缓存中用户ID
        /// </summary>
        public static readonly string CACHE_CAKEY_CURRENT_USER_ID = "CURRENT_USER_ID";

        public static readonly string CACHE_CAKEY_DEVICEINFO = "DEVICE_INFO";

        /// <summary>
        /// 缓存中检查电脑是否安装了Office
        /// </summary>
        public static readonly string CACHE_OFFICE_INSTALLED = "OFFICE_INSTALLED";
    }
}
