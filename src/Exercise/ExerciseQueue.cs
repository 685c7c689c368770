/*
 * Keeps the static print queue of exercise, special-subject and survey items. Initialization must
 * run first, since the list starts null. EnQueue numbers each item under a lock, DeQueue hands out
 * the first waiting item without removing it, and GetWaitPrintItem releases made items for
 * printing strictly in enqueue order. The status getters return snapshot lists, newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace privizo.WinApp.Exercise
{
    /// <summary>
    /// 学案打印队列
    /// </summary>
    public static class ExerciseQueue
    {
        /// <summary>
        /// 打印队列
        /// </summary>
        static List<AbstractQueueItem> _queue;

        /// <summary>
        /// 打印队列序号
        /// </summary>
        static int _queueIndex = 0;

        static object _locker = new object();

        public static void EnQueue(AbstractQueueItem item)
        {
            lock (_locker)
            {
                item.Index = _queueIndex;
                _queue.Add(item);
                _queueIndex++;
            }
        }

        /// <summary>
        /// Returns null before Initialization or when nothing is waiting. The item stays in the
        /// list, so the same item comes back until its Status is no longer Wating.
        /// </summary>
        public static AbstractQueueItem DeQueue()
        {
            if (_queue == null) return null;
            lock (_locker)
            {
                var idx = _queue.FindIndex((t) =>
                {
                    return t.Status == ExerciseQueueItemStatus.Wating;
                });
                if (idx > -1)
                {
                    return _queue[idx];
                }
            }

            return null;
        }

        /// <summary>
        /// 获取待打印的试卷（如果前面有制作失败，则取最后一个状态为“已制作”的）
        /// </summary>
        public static AbstractQueueItem GetWaitPrintItem()
        {
            List<AbstractQueueItem> items;
            lock (_locker)
            {
                // Sorting a copy under the lock lets the scan below run without holding the lock.
                items = _queue.OrderBy(t => t.Index).ToList();
            }
            AbstractQueueItem printItem = null;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (!item.IsPrint && item.Status == ExerciseQueueItemStatus.Maked)
                {
                    var unprintedCount = items.Take(i).Where(t => t.Status != ExerciseQueueItemStatus.Error).Where(t => !t.IsPrint).Count();
                    if (unprintedCount == 0)
                    {
                        printItem = item;
                    }
                    else
                    {
                        break;
                    }
                    break;
                }
            }

            return printItem;
        }

        public static void Initialization()
        {
            _queue = new List<AbstractQueueItem>();
        }

        /// <summary>
        /// 获取制作中的队列项
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<AbstractQueueItem> GetMaking()
        {
            // Anything not yet printed and not in error counts as in progress, waiting items
            // included. ToList runs inside the lock, so the result is a snapshot.
            lock (_locker)
            {
                return _queue.Where(t => t.Status != ExerciseQueueItemStatus.Printed && t.Status != ExerciseQueueItemStatus.Error).OrderByDescending(t => t.Time).ToList();
            }
        }

        /// <summary>
        /// 获取已打印的队列
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<AbstractQueueItem> GetMaked()
        {
            lock (_locker)
            {
                return _queue.Where(t => t.Status == ExerciseQueueItemStatus.Printed).OrderByDescending(t => t.Time).ToList();
            }
        }

        /// <summary>
        /// 获取制作失败的队列
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<AbstractQueueItem> GetError()
        {
            lock (_locker)
            {
                return _queue.Where(t => t.Status == ExerciseQueueItemStatus.Error).OrderByDescending(t => t.Time).ToList();
            }
        }
    }

    /// <summary>
    /// 学案队列
    /// </summary>
    public class ExerciseQueueItem : AbstractQueueItem
    {
        /// <summary>
        /// Each queue item type starts as Wating, so DeQueue can find it, and stamps Time, which
        /// the status getters sort on.
        /// </summary>
        public ExerciseQueueItem()
        {
            this.Status = ExerciseQueueItemStatus.Wating;
            this.Time = DateTime.Now;
        }
    }

    /// <summary>
    /// 最后一个学案队列
    /// </summary>
    public class LastExerciseQueueItem : AbstractQueueItem
    {
        public LastExerciseQueueItem()
        {
            this.Status = ExerciseQueueItemStatus.Wating;
            this.Time = DateTime.Now;
        }
    }

    /// <summary>
    /// 专题训练学案
    /// </summary>
    public class SpecialSubjectQueueItem : AbstractQueueItem
    {
        /// <summary>
        /// 专题训练Id
        /// </summary>
        public int SpecialSubjectId { get; set; }


        public SpecialSubjectQueueItem()
        {
            this.Status = ExerciseQueueItemStatus.Wating;
            this.Time = DateTime.Now;
        }
    }

    /// <summary>
    /// 问卷队列
    /// </summary>
    public class SurveyQueueItem : AbstractQueueItem
    {
        public SurveyQueueItem()
        {
            this.Status = ExerciseQueueItemStatus.Wating;
            this.Time = DateTime.Now;
        }
    }
}
