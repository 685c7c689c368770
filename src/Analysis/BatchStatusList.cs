/*
 * Keeps an in-memory static list of per-student page outcomes. Each record holds the page id, the
 * student, the class and whether the page succeeded; records are only appended or cleared all
 * together.
 */
using System.Collections.Generic;

namespace privizo.WinApp.Analysis
{
    public class BatchStatusItem
    {
        /// <summary>
        /// 学生Id
        /// </summary>
        public int StudentId { get; set; }
        public int StudentClassId { get; set; }

        /// <summary>
        /// 学生姓名
        /// </summary>
        public string StudentName { get; set; }

        public bool Successed { get; set; }

        public string PageId { get; set; }
    }

    public static class BatchStatusList
    {
        static List<BatchStatusItem> _items = new List<BatchStatusItem>();
        
        /// <summary>
        /// Returns the live list behind a read-only interface, so callers see later additions and
        /// Clear.
        /// </summary>
        public static IReadOnlyList<BatchStatusItem> GetItems()
        {
            return _items;
        }

        /// <summary>
        /// AddSuccess and AddFail differ only in the Successed flag, and classId is stored as
        /// StudentClassId.
        /// </summary>
        public static void AddSuccess(string pageId, int studentId, string studentName, int classId)
        {
            var item = new BatchStatusItem()
            {
                PageId = pageId,
                StudentId = studentId,
                StudentName = studentName,
                StudentClassId = classId,
                Successed = true
            };
            _items.Add(item);
        }

        public static void AddFail(string pageId, int studentId, string studentName, int classId)
        {
            var item = new BatchStatusItem()
            {
                PageId = pageId,
                StudentId = studentId,
                StudentName = studentName,
                StudentClassId = classId,
                Successed = false
            };
            _items.Add(item);
        }

        /// <summary>
        /// Empties the list; there is no way to remove a single item.
        /// </summary>
        public static void Clear()
        {
            _items.Clear();
        }
    }
}
