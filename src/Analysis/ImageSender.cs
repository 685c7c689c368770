/*
 * Uploads a local file's raw bytes to the function service and returns the URL string carried in
 * the response envelope. It throws on a non-success HTTP status or when the envelope reports an
 * error.
 */
using privizo.WinApp.Entity;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace privizo.WinApp.Analysis
{
    /// <summary>
    /// 图片上传
    /// </summary>
    public static class ImageSender
    {
        /// <summary>
        /// 上传图片，返回图片Url
        /// </summary>
        public static async Task<string> UploadAsync(string file, string device)
        {
            using (var httpClient = new HttpClient())
            using (var content = new ByteArrayContent(File.ReadAllBytes(file)))
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApplicationUser.Token);
                httpClient.BaseAddress = new Uri(Settings.Application.GetFuncUrl());
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // A null device is sent as an empty value. Both values are escaped, so a space or
                // '&' in the file name cannot break the query string.
                var response = await httpClient.PostAsync($"upload?device={Uri.EscapeDataString(device ?? "")}&name={Uri.EscapeDataString(Path.GetFileName(file))}", content);
                response.EnsureSuccessStatusCode();
                // Default serializer options match names case-sensitively, so the envelope's
                // fields must arrive with the exact casing of ResponseWrapper's properties.
                var wrapper = JsonSerializer.Deserialize<ResponseWrapper<string>>(await response.Content.ReadAsStringAsync());
                if (wrapper.HasError)
                {
                    throw new Exception(wrapper.Msg);
                }
                return wrapper.Data;
            }
        }
    }
}
