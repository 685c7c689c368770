/*
 * Drives the analysis of scanned page images. Each trigger of this Quartz job takes one item from
 * the shared AnalysisQueue, uploads its image through ImageSender, and sends the returned URL to
 * the recognition endpoint. It then copies the parsed response onto the item and hands it to the
 * wait-save queue. If the upload or recognition fails, the item is marked unsuccessful, its
 * completion event fires and it joins the processed list. In both cases the image file is then
 * relocated by MoveFile, and the item's own log lines are written to NLog.
 */
using privizo.WinApp.Settings;

using NLog;

using Quartz;

using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace privizo.WinApp.Analysis
{
    public class AnalysisJob : IJob
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Handles at most one item per trigger and returns when the queue is empty. DeQueue has
        /// already added the item to the running list, so a missing file goes straight to
        /// AddComplete to leave that list, with Successed still false and no completion event.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            AnalysisQueueItem item = AnalysisQueue.DeQueue();
            if (item == null)
            {
                return;
            }
            if (!item.FileInfo.Exists)
            {
                AnalysisQueue.AddComplete(item);
                return;
            }
            await AnalysisAsync(item);
        }

        public static async Task<AnalysisQueueItem> AnalysisAsync(AnalysisQueueItem item)
        {
            // Stays empty on success and any catch below fills it. Whether it is empty decides
            // both the failure bookkeeping in the finally block and which folder MoveFile chooses.
            string error = "";
            if (item == null) throw new ArgumentNullException(nameof(item));
            item.Logs.Add("开始进行图像解析。");
            // An upload failure does its own bookkeeping and returns early. Passing the exception
            // text to MoveFile sends the image to the failure folder.
            try
            {
                item.ImageUrl = await ImageSender.UploadAsync(item.File, item.Device);
                item.Logs.Add($"图片上传完成：{item.ImageUrl}");
            }
            catch (Exception ex)
            {
                item.Logs.Add($"图片上传到服务器过程中发生错误，错误信息：" + ex.Message);
                _logger.Error(ex, "图片上传失败：" + ex.Message);
                item.Successed = false;
                item.InvokeOnAnalysisComplete();
                AnalysisQueue.AddComplete(item);
                item.MoveFile(ex.ToString());
                return item;
            }

            try
            {
                item.Logs.Add($"正在分析识别页面标记");
                var resp = await RecognitionAsync(item.ImageUrl, item.Device);
                _logger.Info("{0}：解析结果\t{1}", item.FileInfo.Name, resp.RawJson);

                item.RecognitionResponse = resp;
                item.PageId = resp.Number;
                item.PageType = resp.PageType;
                item.Successed = true;
                item.OCRReadingTime = resp.OCRReadingTime;
                item.OCRCorrectCount = resp.OCRCorrectCount;
                item.OCRQuestionCount = resp.OCRQuestionCount;
                item.OCRStrangeWordCount = resp.OCRStrangeWordCount;
                item.StudyScreenshot = resp.StudyScreenshot;
                // A fresh Guid is the key that UpdateProcessedList later uses to find this item.
                item.Guid = Guid.NewGuid().ToString();
                resp.ClassId = item.TargetClassId;

                var msg = $"识别结束，勾选数量：{resp.Count}；正在向服务器提交解析结果...";
                if (item.PageType == 3)
                {
                    msg = $"识别结束，阅读反馈表将直接保存。";
                }
                item.Logs.Add(msg);
                // On success neither AddComplete nor the completion event runs here, so the item
                // stays in the running list while it waits to be saved.
                AnalysisQueue.AddWaitSave(item);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                item.Logs.Add("文件未找到：" + ex.FileName);
                error = "文件未找到：" + ex.FileName;
            }
            catch (HttpRequestException ex)
            {
                error = ex.ToString();

                _logger.Error(ex, ex.Message);
                item.Logs.Add("网络错误：" + ex.Message);

            }
            catch (Exception ex)
            {
                item.Logs.Add(ex.Message);

                error = ex.ToString();
                _logger.Error(ex, ex.Message);
            }
            finally
            {
                if (!string.IsNullOrEmpty(error))
                {
                    item.Successed = false;
                    item.InvokeOnAnalysisComplete();

                    AnalysisQueue.AddComplete(item);
                }
            }

            // MoveFile runs for both outcomes, and an empty error selects the success folder. A
            // failure to move is only written to the console, so the item is still returned.
            try
            {
                
                item.MoveFile(error);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                _logger.Info("\n\n解析过程日志：");
                item.Logs.ForEach(msg => _logger.Info(msg));
            }

            return item;
        }

        /// <summary>
        /// Serialises the user's Id, the image URL and the device tag, marks the body as text/json,
        /// and posts it to the recognize path under the function URL with the user's token as a
        /// Bearer header. A success status returns the response deserialised with web defaults,
        /// keeping its raw text in RawJson. Any other status throws an Exception carrying the
        /// response body, which AnalysisAsync's general catch handles.
        /// </summary>
        public static async Task<RecognitionResponse> RecognitionAsync(string imageUrl, string device)
        {
            var requestBody = new RecognizeRequestBody()
            {
                BusinessId = ApplicationUser.Id,
                Image = imageUrl,
                Device = device,
            };

            var requestBuffer = JsonSerializer.Serialize(requestBody);
            var content = new StringContent(requestBuffer);
            content.Headers.ContentType = new MediaTypeHeaderValue("text/json");
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApplicationUser.Token);
                httpClient.BaseAddress = new Uri(Settings.Application.GetFuncUrl());
                var response = await httpClient.PostAsync("recognize", content);
                if (response.IsSuccessStatusCode)
                {
                    var respString = await response.Content.ReadAsStringAsync();
                    var respBody = JsonSerializer.Deserialize<RecognitionResponse>(respString, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    respBody.RawJson = respString;
                    return respBody;
                }
                throw new Exception(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
