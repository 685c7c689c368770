/*
 * Quartz job that takes one item awaiting print from ExerciseQueue per run, marks it Printing and
 * passes its file to PrintFile. The two handlers are attached before Print is called. The fail
 * handler records PrintError with the exception message. The success handler stores the page count
 * and print type and marks the item Printed. Execute returns a completed task without awaiting
 * anything.
 */
using privizo.WinApp.Exercise;
using NLog;
using Quartz;
using System.Threading.Tasks;

namespace privizo.WinApp.Print
{
    public class ExercisePrintJob : IJob
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            AbstractQueueItem item = ExerciseQueue.GetWaitPrintItem();

            // 队列中无数据
            if (item == null)
                return Task.FromResult(0);

            item.Printing();
            item.Info = "正在进行文件打印...";
            _logger.Info("开始打印文件\t" + item.File);

            PrintFile print = new PrintFile(item.File);
            print.OnSendPrinterFail += (ex) =>
            {
                item.Info = "文件打印出错：" + ex.Message;
                item.PrintError(ex);
            };
            print.OnSendPrinterSuccess += (file, pageSize, printType) =>
            {
                item.PrintType = printType;
                item.PageCount = pageSize;
                item.Info = "文件已发送到打印机，请及时查看打印机输出文档。";
                item.Printed();
            };

            // 开始打印
            print.Print();

            return Task.FromResult(0);
        }
    }
}
