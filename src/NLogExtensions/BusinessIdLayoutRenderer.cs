/*
 * Adds a businessId layout renderer to NLog that writes the cached current user id into log lines,
 * so entries are tagged once a user id is cached and stay blank before that.
 */
using NLog.Config;
using NLog.LayoutRenderers;
using System;
using System.Linq;
using System.Runtime.Caching;
using System.Text;

namespace privizo.WinApp.NLogExtensions
{
    [LayoutRenderer("businessId")]
    public class BusinessIdLayoutRenderer: LayoutRenderer
    {
        protected override void Append(StringBuilder builder, NLog.LogEventInfo logEvent)
        {
            if (builder == null)
            {
                return;
            }

            // 未登录
            if (!MemoryCache.Default.Contains(Settings.Constant.CACHE_CAKEY_CURRENT_USER_ID))
            {
                return;
            }

            // Any cached type is turned into text with ToString; a null or empty result appends
            // nothing.
            var id = MemoryCache.Default.Get(Settings.Constant.CACHE_CAKEY_CURRENT_USER_ID)?.ToString();
            if (!string.IsNullOrEmpty(id))
            {
                builder.Append(id);
            }
        }
    }
}
