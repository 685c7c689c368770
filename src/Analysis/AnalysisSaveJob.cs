/*
 * Quartz job that takes one page off the analysis queue's waiting-to-save list, posts its
 * recognition result to the API unless the page type is 3, copies the student and counts from the
 * reply onto the queued item and passes the item on to the completed list. Each run handles at
 * most one item, so the trigger interval sets the throughput. A failed post marks the item
 * unsuccessful, logs the error and moves its file. The item still raises its completion event and
 * is still added to the completed list.
 */
using privizo.WinApp.Entity;
using Quartz;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace privizo.WinApp.Analysis
{
    /// <summary>
    /// 保存解析结果：阅读反馈表直接保存，其他页面提交到服务器
    /// </summary>
    public class AnalysisSaveJob : IJob
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public async Task Execute(IJobExecutionContext context)
        {
            AnalysisQueueItem item = AnalysisQueue.DequeueWaitSave();
            if (item == null)
            {
                return;
            }
            // Type 3 pages skip the post and go straight to completion with only the fields they
            // already carry.
            if (item.PageType != 3)
            {
                try
                {
                    // The reply is a separate AnalysisQueueItem, and only the seven fields below
                    // are copied, so the queued item's file, logs and state stay as they were. A
                    // null Data in the reply throws on the first field and is then handled like a
                    // failed post.
                    var student = await SaveAsync(item.RecognitionResponse);
                    item.StudentId = student.StudentId;
                    item.StudentName = student.StudentName;
                    item.StudentNumber = student.StudentNumber;
                    item.StudentClassId = student.StudentClassId;
                    item.Vocabulary = student.Vocabulary;
                    item.MarkedCount = student.MarkedCount;
                    item.Result = student.Result;
                    item.Logs.Add($"解析结果已保存：{item.Result}");
                }
                catch (Exception ex)
                {
                    item.Successed = false;
                    item.Logs.Add("解析结果提交失败：" + ex.Message);
                    _logger.Error(ex, "解析结果提交失败：{0}", item.File);
                    item.MoveFile(ex.Message);
                }
            }
            // This runs after both success and failure, so listeners also see failed items. The
            // event is raised before the item joins the completed list.
            item.InvokeOnAnalysisComplete();
            AnalysisQueue.AddComplete(item);
        }

        /// <summary>
        /// 提交解析结果，返回页面所属学生
        /// </summary>
        private static async Task<AnalysisQueueItem> SaveAsync(RecognitionResponse recognition)
        {
            using (var httpClient = new HttpClient())
            using (var content = new StringContent(JsonSerializer.Serialize(recognition)))
            {
                // The token is read on every call, so a sign-in made after startup applies from
                // the next run.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApplicationUser.Token);
                httpClient.BaseAddress = new Uri(Settings.Application.GetApiUrl());
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = await httpClient.PostAsync("exercise/analysis", content);
                response.EnsureSuccessStatusCode();
                // Web defaults match property names case-insensitively. ImageSender deserializes
                // with default, case-sensitive options.
                var wrapper = JsonSerializer.Deserialize<ResponseWrapper<AnalysisQueueItem>>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                // A 2xx reply can still report an application error. Its message becomes the
                // exception text that Execute logs and passes to MoveFile.
                if (wrapper.HasError)
                {
                    throw new Exception(wrapper.Msg);
                }
                return wrapper.Data;
            }
        }
    }
}
