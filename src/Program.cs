/*
 * Entry point that prepares folders, fonts and queues, starts four repeating Quartz jobs and a
 * watcher on the phone image folder, then shows the sign-in window. The message loop runs without
 * a main form, so the windows themselves decide when to call Application.Exit.
 */
using privizo.WinApp.Analysis;
using privizo.WinApp.Exercise;
using privizo.WinApp.Print;
using privizo.WinApp.Settings;
using Quartz;
using Quartz.Impl;
using System;
using System.Windows.Forms;

namespace privizo.WinApp
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Initialization();
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            new FrmSignIn().Show();
            System.Windows.Forms.Application.Run();
        }

        /// <summary>
        /// 打开第一个窗口前的初始化：目录、字体、队列、定时任务和拍照目录监控
        /// </summary>
        internal static IScheduler Initialization()
        {
            Folder.Initialization();
            Font.Initialization();
            ExerciseQueue.Initialization();
            AnalysisQueue.Initialization();

            // By default Quartz creates a new job instance for every run, so the jobs keep no
            // state between runs except what they hold in static members.
            var scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
            Schedule<ExerciseMakeJob>(scheduler, 3);
            Schedule<ExercisePrintJob>(scheduler, 3);
            Schedule<AnalysisJob>(scheduler, 1);
            Schedule<AnalysisSaveJob>(scheduler, 1);
            scheduler.Start().GetAwaiter().GetResult();

            new DirectoryWatcher(Folder.PhoneImageFolder, "PHONE").Run();
            // The scheduler is returned to the caller, and Main ignores it.
            return scheduler;
        }

        private static void Schedule<T>(IScheduler scheduler, int seconds) where T : IJob
        {
            // The trigger fires every interval whether or not the previous run has finished. A job
            // class without DisallowConcurrentExecution can therefore overlap with itself.
            var trigger = TriggerBuilder.Create().StartNow().WithSimpleSchedule(x => x.WithIntervalInSeconds(seconds).RepeatForever()).Build();
            scheduler.ScheduleJob(JobBuilder.Create<T>().Build(), trigger).GetAwaiter().GetResult();
        }
    }
}
