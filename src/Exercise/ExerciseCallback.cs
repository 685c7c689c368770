/*
 * Reports that an exercise was printed. PostPrintInfoAsync serialises this object's public
 * properties as JSON and sends them with PUT to the API, authorised with the current user's token.
 * Request and response errors are logged rather than thrown.
 */
using privizo.WinApp.Entity;
using NLog;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

using Path = System.IO.Path;

namespace privizo.WinApp.Exercise
{
    public class ExerciseCallback
    {
        /// <summary>
        /// This is an instance field, not a property, so System.Text.Json leaves it out of the
        /// request body.
        /// </summary>
        ILogger logger = LogManager.GetCurrentClassLogger();

        public int ExerciseId { get; set; }
        public int PrintPage { get; set; }
        public DateTimeOffset PrintTime { get; set; }
        public string ComputerName { get; set; }

        public ExerciseCallback(int exerciseId)
        {
            this.ExerciseId = exerciseId;
        }

        /// <summary>
        /// 打印回传
        /// </summary>
        public async Task PostPrintInfoAsync()
        {
            using (var client = new HttpClient())
            {
                // A five-minute timeout replaces HttpClient's default of 100 seconds.
                client.Timeout = TimeSpan.FromMinutes(5);
                client.BaseAddress = new Uri(Settings.Application.GetApiUrl());
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApplicationUser.Token);
                var buffer = JsonSerializer.Serialize(this);
                using (var content = new StringContent(buffer))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    try
                    {
                        var response = await client.PutAsync("exercise/callbak/print", content);
                        if (!response.IsSuccessStatusCode)
                        {
                            var message = await response.Content.ReadAsStringAsync();
                            logger.Warn("http error\t学案信息打印回传出错：{0}", message);
                            return;
                        }
                        var respJsonString = await response.Content.ReadAsStringAsync();
                        // Deserialised with default options, so the JSON property names must match
                        // HasError and Msg exactly, including case. A non-success status has
                        // already returned after logging the body.
                        var result = JsonSerializer.Deserialize<ResponseWrapper<object>>(respJsonString);
                        if (result.HasError)
                        {
                            logger.Warn("学案信息打印回传出错:{0}", result.Msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "回传打印信息出错");
                    }
                }
            }
        }

        /// <summary>
        /// 制卷回传
        /// </summary>
        public void PostMakeInfo()
        {
            
        }
    }
}
