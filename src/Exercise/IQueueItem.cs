/*
 * Declares an empty marker interface for print-queue items, the error and printed callback
 * signatures for making and printing exercises, and the status values a queue item can take.
 */
using System;

namespace privizo.WinApp.Exercise
{
    /// <summary>
    /// 打印队列项。
    /// </summary>
    public interface IQueueItem
    {
    }

    public delegate void ExerciseMakeErrorHandler(Exception ex);

    public delegate void ExercisePrintErrorHandler(Exception ex);

    public delegate void ExercisePrintedHandler(AbstractQueueItem queueItem);

    /// <summary>
    /// 队列项状态。
    /// </summary>
    public enum ExerciseQueueItemStatus
    {
        Wating,
        Making,
        Maked,
        Printing,
        Printed,
        Error
    }
}
