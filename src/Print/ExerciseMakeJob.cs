/*
 * Quartz job that takes one item from ExerciseQueue per run and requests an exercise file for it
 * from the API, choosing the endpoint by the item's runtime type. The request body is the item's
 * type, student and parameters as JSON. The downloaded file is handled in one of two ways. If
 * ExerciseFolder is set, the file is also copied into a document folder and the item is marked
 * Printed. Otherwise the item is marked complete with the downloaded path. The item moves through
 * Making, then MakeComplete, Printed or MakeError, and its Info text is updated at each step for
 * display. Request and download errors are caught and recorded on the item instead of leaving the
 * job.
 */
using privizo.WinApp.Entity;
using privizo.WinApp.Exercise;
using privizo.WinApp.Settings;
using privizo.WinApp.Util;
using NLog;
using Quartz;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace privizo.WinApp.Print
{
    public class ExerciseMakeJob : IJob
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public async Task Execute(IJobExecutionContext context)
        {
            // DeQueue yields null when nothing is waiting, and the run then ends without touching
            // any state or logging.
            AbstractQueueItem queueItem = ExerciseQueue.DeQueue();
            if (queueItem == null)
            {
                // 队列中无数据
                return;
            }

            // 计时
            Stopwatch stopwatch = new Stopwatch();
            // The timer starts before the request is built, so the elapsed time reported in Info
            // covers the whole API call.
            stopwatch.Start();
            queueItem.Making();
            // The state change comes before Info is set, so the item is already marked as being
            // made when this message shows.
            queueItem.Info = "学案生成中...";

            ExerciseObject exercise = null;
            // Default serializer options keep the PascalCase names ExerciseType, StudentId and
            // ExerciseParametersJson in the JSON sent to the server.
            string requestBody = JsonSerializer.Serialize(new
            {
                queueItem.ExerciseType,
                queueItem.StudentId,
                queueItem.ExerciseParametersJson
            });
            // Info is set before any request is sent; the branches below either append to this
            // text or replace it.
            queueItem.Info = "学案已生成";
            try
            {
                // 生成并获取学案
                if (queueItem is ExerciseQueueItem)
                {
                    exercise = await RequestExerciseAsync(ApplicationUser.Token, requestBody);
                    // For example, 3.456 seconds elapsed appends "，耗时：3.46 秒"; the last-exercise
                    // and special-subject branches do not append a time.
                    queueItem.Info += $"，耗时：{Math.Round(stopwatch.Elapsed.TotalSeconds, 2)} 秒";
                }
                else if (queueItem is SurveyQueueItem)
                {
                    exercise = await RequestSurveyExerciseAsync(ApplicationUser.Token, requestBody);
                    queueItem.Info = "摸底筛查表已生成";
                    queueItem.Info += $"，耗时：{Math.Round(stopwatch.Elapsed.TotalSeconds, 2)} 秒";
                }
                else if (queueItem is LastExerciseQueueItem)
                {
                    exercise = await RequestLastExerciseAsync(ApplicationUser.Token, requestBody);
                    queueItem.Info = "最后一份学案已获取";
                }
                else if (queueItem is SpecialSubjectQueueItem)
                {
                    // Special-subject requests rebuild the body so that SpecialSubjectId comes
                    // first, followed by the same three fields as the common body.
                    requestBody = JsonSerializer.Serialize(new
                    {
                        ((SpecialSubjectQueueItem)queueItem).SpecialSubjectId,
                        queueItem.ExerciseType,
                        queueItem.StudentId,
                        queueItem.ExerciseParametersJson
                    });
                    exercise = await RequestSpecialSubjectAsync(ApplicationUser.Token, requestBody);
                    queueItem.Info = "专项学案已生成";
                }
                // If the item matches none of the four types, or the API returns no Data, exercise
                // is null here and the resulting exception is recorded by the catch below.
                queueItem.ExerciseId = exercise.ExerciseId;

                // 如果有 Blob ，需要下载
                if (!string.IsNullOrEmpty(exercise.Blob))
                {
                    queueItem.Info += "，正在下载...";
                    await DownloadExerciseFileAsync(queueItem, exercise.Blob);
                }
                else
                {
                    // A missing file address is raised as an exception so the same catch marks the
                    // item as failed.
                    throw new Exception("未获取到学案文件地址。");
                }
            }
            catch (Exception ex)
            {
                // The exception is recorded on the item and not rethrown, so the scheduler sees
                // the run finish normally.
                queueItem.MakeError(ex);
                _logger.Error(ex, "学案生成出错：{0}", ex.Message);
            }
            finally
            {
                // Runs on success and on failure alike; download errors are handled inside
                // DownloadExerciseFileAsync and do not reach the catch above.
                _logger.Info("学案生成结束");
            }
        }
        /// <summary>
        /// 学案文件下载
        /// </summary>
        /// <param name="queueItem"></param>
        /// <param name="blobUrl"></param>
        /// <returns></returns>
        private async Task DownloadExerciseFileAsync(AbstractQueueItem queueItem, string blobUrl)
        {
            // Blob 可以直接下载
            string fileName = Path.GetFileName(blobUrl);
            // The file name is the last path segment of the blob URL, for example "b.pdf" from a
            // URL ending in "/a/b.pdf".
            string exerciseFilePath = Folder.GetExerciseFilePath(queueItem.StudentId, queueItem.StudentName, fileName);

            try
            {
                // 下载学案文件
                if (!await HttpHelper.HttpDownloadAsync(blobUrl, exerciseFilePath))
                {
                    // A false download result only rewrites Info and logs a warning; the item's
                    // state stays as Making set it.
                    queueItem.Info = "学案下载失败，请检查目录权限配置。";
                    _logger.Warn("学案文件下载失败：{0}", blobUrl);
                    return;
                }

                // copy & save ？
                if (!string.IsNullOrEmpty(queueItem.ExerciseFolder))
                {
                    // 创建文档目录
                    string copyPath = Folder.GetDocumentExerciseFilePath(queueItem.ExerciseFolder);
                    // CreateDirectory also creates any missing parent folders.
                    if (!Directory.Exists(copyPath))
                        Directory.CreateDirectory(copyPath);
                    // copy 文件
                    string copyFileName = Path.Combine(copyPath, fileName);
                    // The copy overwrites an existing file of the same name.
                    FileInfo file = new FileInfo(exerciseFilePath);
                    // When the downloaded file is missing, the copy is skipped, but the item is
                    // still marked Printed below.
                    if (file.Exists)
                        file.CopyTo(copyFileName, true);
                    // With ExerciseFolder set, the item goes straight to Printed and skips
                    // MakeComplete.
                    queueItem.Printed();
                    queueItem.Info = "学案下载完成，存放在：" + copyFileName;
                }
                else
                {
                    // MakeComplete stores the local path, and Info then reports that printing
                    // follows.
                    queueItem.MakeComplete(exerciseFilePath);
                    queueItem.Info = "学案下载完成，正在执行打印任务...";
                }
            }
            catch (Exception ex)
            {
                // Errors here are caught locally with a download-specific log message, so
                // Execute's catch never sees them.
                queueItem.MakeError(ex);
                _logger.Error(ex, "学案下载出错：{0}", ex.Message);
            }
        }

        /// <summary>
        /// 从 API 获取生成的学案数据
        /// </summary>
        /// <param name="token"></param>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        private async Task<ExerciseObject> RequestExerciseAsync(string token, string requestBody)
        {
            // A new client is created for each call and disposed when the call ends, with a
            // five-minute timeout for slow generation.
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(5);
                // The relative endpoint "exercise" is resolved against this base address by the
                // usual Uri rules.
                client.BaseAddress = new Uri(Application.GetApiUrl());
                // The login token is sent as a Bearer token in the Authorization header.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                StringContent content = new StringContent(requestBody);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync("exercise", content);
                // A non-success status throws HttpRequestException, which Execute records on the
                // item.
                response.EnsureSuccessStatusCode();

                string result = await response.Content.ReadAsStringAsync();
                // Web defaults make property matching case-insensitive, so camelCase fields in the
                // response bind to ExerciseObject.
                var wrapper = JsonSerializer.Deserialize<ResponseWrapper<ExerciseObject>>(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                // A server-reported error becomes an exception carrying the server's message, and
                // it is logged here and again in Execute.
                if (wrapper.HasError)
                {
                    _logger.Error("学案生成出错：{0}", wrapper.Msg);
                    throw new Exception(wrapper.Msg);
                }
                // Data is returned without a null check; Execute fails at ExerciseId if it is
                // null.
                return wrapper.Data;
            }
        }
        /// <summary>
        /// 从 API 获取生成的末次学案
        /// </summary>
        /// <param name="token"></param>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        private async Task<ExerciseObject> RequestLastExerciseAsync(string token, string requestBody)
        {
            // Same request and response handling as RequestExerciseAsync, posting to the
            // last-exercise endpoint.
            string api = "exercise/last";
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(5);
                client.BaseAddress = new Uri(Application.GetApiUrl());
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                StringContent content = new StringContent(requestBody);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(api, content);
                response.EnsureSuccessStatusCode();

                string result = await response.Content.ReadAsStringAsync();
                var wrapper = JsonSerializer.Deserialize<ResponseWrapper<ExerciseObject>>(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (wrapper.HasError)
                {
                    _logger.Error("学案生成出错：{0}", wrapper.Msg);
                    throw new Exception(wrapper.Msg);
                }
                return wrapper.Data;
            }
        }
        /// <summary>
        /// 从 API 获取摸底筛查表数据
        /// </summary>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        private async Task<ExerciseObject> RequestSurveyExerciseAsync(string token, string requestBody)
        {
            // Same handling as RequestExerciseAsync, posting to the survey endpoint.
            string api = "exercise/survey";
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(5);
                client.BaseAddress = new Uri(Application.GetApiUrl());
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                StringContent content = new StringContent(requestBody);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(api, content);
                response.EnsureSuccessStatusCode();

                string result = await response.Content.ReadAsStringAsync();
                var wrapper = JsonSerializer.Deserialize<ResponseWrapper<ExerciseObject>>(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (wrapper.HasError)
                {
                    _logger.Error("学案生成出错：{0}", wrapper.Msg);
                    throw new Exception(wrapper.Msg);
                }
                return wrapper.Data;
            }
        }
        /// <summary>
        /// 专项练习学案
        /// </summary>
        /// <param name="token"></param>
        /// <param name="requestBody"></param>
        /// <returns></returns>
        private async Task<ExerciseObject> RequestSpecialSubjectAsync(string token, string requestBody)
        {
            // Same handling as RequestExerciseAsync, with the body that includes SpecialSubjectId.
            string api = "specialSubject/exercise";
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(5);
                client.BaseAddress = new Uri(Application.GetApiUrl());
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                StringContent content = new StringContent(requestBody);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = await client.PostAsync(api, content);
                response.EnsureSuccessStatusCode();

                string result = await response.Content.ReadAsStringAsync();
                var wrapper = JsonSerializer.Deserialize<ResponseWrapper<ExerciseObject>>(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (wrapper.HasError)
                {
                    _logger.Error("学案生成出错：{0}", wrapper.Msg);
                    throw new Exception(wrapper.Msg);
                }
                return wrapper.Data;
            }
        }


    }
}
