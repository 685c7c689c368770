/*
 * Declares the data shapes of page recognition: the result for one scanned page, the request body
 * that asks for it, and a completion event delegate with the EventHandler signature.
 */
using System;

namespace privizo.WinApp.Analysis
{
    public delegate void AnalysisCompleteEventHandler(object sender, EventArgs e);

    /// <summary>
    /// 页面识别结果
    /// </summary>
    public class RecognitionResponse
    {
        /// <summary>
        /// 学案编号
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// 页面类型
        /// </summary>
        public short PageType { get; set; }

        /// <summary>
        /// 勾选数量
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 扫描班级
        /// </summary>
        public int ClassId { get; set; }

        public string OCRReadingTime { get; set; }
        public string OCRCorrectCount { get; set; }
        public string OCRQuestionCount { get; set; }
        public string OCRStrangeWordCount { get; set; }
        public string StudyScreenshot { get; set; }

        /// <summary>
        /// 识别服务返回的原始内容
        /// </summary>
        public string RawJson { get; set; }
    }

    /// <summary>
    /// 页面识别请求
    /// </summary>
    public class RecognizeRequestBody
    {
        /// <summary>
        /// System.Text.Json writes this Guid as a standard hyphenated string.
        /// </summary>
        public Guid BusinessId { get; set; }
        public string Image { get; set; }
        public string Device { get; set; }
    }
}
