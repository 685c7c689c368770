/*
 * Resolves the addresses the client talks to. Each getter reads a process-level environment
 * variable and falls back to the value saved in the application settings when the variable is
 * unset or empty. The getters share no state and can be called in any order, and the environment
 * is read again on every call.
 */
using System;
using privizo.WinApp.Properties;

namespace privizo.WinApp.Settings
{
    /// <summary>
    /// 应用程序配置
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// 应用主页连接
        /// </summary>
        /// <returns></returns>
        public static string GetAppUrl()
        {
            // Only the process block is read, so the variable must be set in this process or
            // inherited when it started.
            var val = Environment.GetEnvironmentVariable("APP_URL", EnvironmentVariableTarget.Process);
            if (string.IsNullOrEmpty(val))
            {
                val = Properties.Settings.Default.APP_URL;
            }
            return val;
        }
        /// <summary>
        /// 返回URI地址
        /// </summary>
        /// <returns>URI</returns>
        public static string GetApiUrl()
        {
            var val = Environment.GetEnvironmentVariable("API_URL", EnvironmentVariableTarget.Process);
            if (string.IsNullOrEmpty(val))
            {
                val = Properties.Settings.Default.API_URL;
            }
            return val;
        }

        /// <summary>
        /// 云函数地址
        /// </summary>
        /// <returns></returns>
        public static string GetFuncUrl()
        {
            var val = Environment.GetEnvironmentVariable("FUNC_URL", EnvironmentVariableTarget.Process);
            if (string.IsNullOrEmpty(val))
            {
                val = Properties.Settings.Default.FUNC_URL;
            }
            return val;
        }

        /// <summary>
        /// 检查更新的地址
        /// </summary>
        /// <returns></returns>
        public static string GetUpdateUrl()
        {
            var val = Environment.GetEnvironmentVariable("UPDATE_URL", EnvironmentVariableTarget.Process);

            if (string.IsNullOrEmpty(val))
            {
                val = Properties.Settings.Default.UPDATE_URL;
            }
            // A lone slash from either source makes this return null rather than an address, while
            // an empty result is still returned as an empty string.
            if (val == "/")
                return null;

            return val;
        }
    }
}
