/*
 * Streams a file through MD5 and returns the digest as lowercase hex with no separators. For
 * example, bytes 0x0A, 0xBC give "0A-BC" from BitConverter and then "0abc".
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace privizo.WinApp.Util
{
    public static class HashHelper
    {
        /// <summary>
        /// 计算文件的MD5值
        /// </summary>
        public static string ComputeMD5(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
