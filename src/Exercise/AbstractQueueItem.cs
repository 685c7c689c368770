using System;
using privizo.WinApp.Print;

namespace privizo.WinApp.Exercise {
    /// <summary>
    /// 打印计划抽象类。
    /// </summary>
    public abstract class AbstractQueueItem : IQueueItem {

        public string Info { set; get; } = "已加入打印队列，请等待生成...";

        /// <summary>
        /// Make出现错误回调。
        /// </summary>
        public event ExerciseMakeErrorHandler OnMakeError;

        /// <summary>
        /// 打印出现错误回调。
        /// </summary>
        public event ExercisePrintErrorHandler OnPrintError;

        /// <summary>
        /// 打印完成。
        /// </summary>
        public event ExercisePrintedHandler OnPrinted;

        /// <summary>
        /// Make完成事件。
        /// </summary>
        public event EventHandler OnMakeComplete;

        #region 属性

        /// <summary>
        /// 任务ID。
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// 学生ID。
        /// </summary>
        public int StudentId { get; set; }

        /// <summary>
        /// 练习ID。
        /// </summary>
        public int ExerciseId { get; set; }

        /// <summary>
        /// 学生姓名。
        /// </summary>
        public string StudentName { get; set; }

        /// <summary>
        /// 加载到队列时间。
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// 练习参数JSON格式。
        /// </summary>
        public string ExerciseParametersJson { get; set; }

        /// <summary>
        /// 练习类型。
        /// </summary>
        public short ExerciseType { get; set; }

        /// <summary>
        /// 生成文件是否已经打印
        /// </summary>
        public Boolean IsPrint => Status == ExerciseQueueItemStatus.Printed || Status == ExerciseQueueItemStatus.Printing;

        /// <summary>
        /// 生成的文件。
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// 队列状态。
        /// </summary>
        public ExerciseQueueItemStatus Status { get; internal set; }

        /// <summary>
        /// 在打印队列中的索引位置。
        /// </summary>
        public int Index { get; internal set; }

        /// <summary>
        /// 打印文件页数。
        /// </summary>
        public int PageCount { get; set; }

        /// <summary>
        /// 打印方式。
        /// </summary>
        public PrintType PrintType { set; get; }

        /// <summary>
        /// 计划打印文件夹。
        /// </summary>
        public string ExerciseFolder { get; set; }
        #endregion

        #region 公用方法

        /// <summary>
        /// 设置为制作状态。
        /// </summary>
        public void Making() {
            Status = ExerciseQueueItemStatus.Making;
        }

        /// <summary>
        /// 制作出错。
        /// </summary>
        /// <param name="ex"></param>
        public void MakeError(Exception ex) {
            Info = ex.Message;
            Status = ExerciseQueueItemStatus.Error;
            OnMakeError?.Invoke(ex);
        }

        /// <summary>
        /// 制作完成。
        /// </summary>
        /// <param name="file">制作好的文件名。</param>
        public void MakeComplete(string file) {
            File = file;
            Status = ExerciseQueueItemStatus.Maked;
            OnMakeComplete?.Invoke(this, null);

        }

        /// <summary>
        /// 正在提交打印机打印。
        /// </summary>
        public void Printing() {
            Status = ExerciseQueueItemStatus.Printing;
        }

        /// <summary>
        /// 打印完成。
        /// </summary>
        public void Printed() {
            Status = ExerciseQueueItemStatus.Printed;
            OnPrinted?.Invoke(this);
        }

        /// <summary>
        /// 打印出错。
        /// </summary>
        /// <param name="ex"></param>
        public void PrintError(Exception ex) {
            Status = ExerciseQueueItemStatus.Error;
            OnPrintError?.Invoke(ex);
        }

        #endregion

    }
}
