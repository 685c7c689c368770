/*
 * Keeps the signed-in user in the process-wide MemoryCache with no expiry. The whole user is
 * stored under one key and the Id under another. Id and Token read back from those keys and give
 * Guid.Empty and null before any sign-in.
 */
using privizo.WinApp.Settings;
using System;
using System.Runtime.Caching;

namespace privizo.WinApp
{
    /// <summary>
    /// 当前登录用户
    /// </summary>
    public static class ApplicationUser
    {
        /// <summary>
        /// 用户Id（BusinessId），未登录时为 Guid.Empty
        /// </summary>
        public static Guid Id => MemoryCache.Default.Get(Constant.CACHE_CAKEY_CURRENT_USER_ID) is Guid id ? id : Guid.Empty;

        public static string Token => (MemoryCache.Default.Get(Constant.CACHE_CAKEY_CURRENT_USER) as SignedInUser)?.Token;

        /// <summary>
        /// 登录，把用户写入缓存
        /// </summary>
        public static void SignIn(string account, Guid id, string token)
        {
            // Calling SignIn again replaces both entries, so the latest sign-in wins.
            MemoryCache.Default.Set(Constant.CACHE_CAKEY_CURRENT_USER, new SignedInUser { Account = account, Id = id, Token = token }, ObjectCache.InfiniteAbsoluteExpiration);
            MemoryCache.Default.Set(Constant.CACHE_CAKEY_CURRENT_USER_ID, id, ObjectCache.InfiniteAbsoluteExpiration);
        }

        class SignedInUser
        {
            public string Account { get; set; }
            public Guid Id { get; set; }
            public string Token { get; set; }
        }
    }
}
