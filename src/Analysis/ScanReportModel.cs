/*
 * Holds the statistics of a finished scan batch and turns them into a Word report. It copies an
 * embedded .docx template to the temp folder and replaces placeholders in the template's main
 * document part. Only counts are written: the three list properties contribute their lengths, not
 * their contents.
 */
using privizo.WinApp.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace privizo.WinApp.Analysis
{
    /// <summary>
    /// 扫描页完成报告（StopScan 返回的批次统计）
    /// </summary>
    public class ScanReportModel
    {
        public int Total { get; set; }
        public List<int> Students { get; set; } = new List<int>();
        public List<BatchStatusItem> Succeed { get; set; } = new List<BatchStatusItem>();
        public List<BatchStatusItem> Fail { get; set; } = new List<BatchStatusItem>();
        public int Unidentified { get; set; }

        /// <summary>
        /// 用报告模板生成 docx 文件，返回文件路径
        /// </summary>
        public string BuildDocx()
        {
            // The millisecond-precision timestamp gives distinct file names to reports built
            // within the same second.
            var filePath = Path.Combine(Folder.TempFolder, $"扫描报告{DateTime.Now:yyyyMMddHHmmssfff}.docx");
            File.WriteAllBytes(filePath, Properties.Resources.SCAN_REPORT_DOCX);
            using (var docx = ZipFile.Open(filePath, ZipArchiveMode.Update))
            {
                var entry = docx.GetEntry("word/document.xml");
                string xml;
                using (var reader = new StreamReader(entry.Open()))
                {
                    xml = reader.ReadToEnd();
                }
                // Plain string replacement only finds a placeholder whose characters sit inside
                // one XML text run. A placeholder that Word split across runs stays in the report
                // unchanged.
                xml = xml.Replace("{Time}", DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
                    .Replace("{Total}", Total.ToString())
                    .Replace("{Students}", Students.Count.ToString())
                    .Replace("{Succeed}", Succeed.Count.ToString())
                    .Replace("{Fail}", Fail.Count.ToString())
                    .Replace("{Unidentified}", Unidentified.ToString());
                // The entry is deleted and recreated rather than rewritten in place. Writing a
                // shorter string into the opened entry stream would leave the old bytes after its
                // end.
                entry.Delete();
                using (var writer = new StreamWriter(docx.CreateEntry("word/document.xml").Open()))
                {
                    writer.Write(xml);
                }
            }
            return filePath;
        }
    }
}
