/*
 * Checks printer readiness in two independent ways. CheckPrinter takes the default printer's name,
 * looks it up among WMI Win32_Printer entries, and reports whether that entry is not marked
 * offline. ErrerPrint reads the local default print queue's status and maps it to a Chinese
 * message. When the status is None or any unlisted value, it falls back to the given exception's
 * message, translating one known English text.
 */
using System;
using System.Drawing.Printing;
using System.Management;
using System.Printing;

namespace privizo.WinApp.Print
{
    /// <summary>
    /// 打印机
    /// </summary>
    public class Printer
    {
        /// <summary>
        /// 检查打印机是否可用
        /// </summary>
        public bool CheckPrinter()
        {
            //获取默认打印机
            string strDefaultPrinter;
            // A PrintDocument with default settings exposes the default printer's name; it is
            // disposed right after the name is read.
            using (System.Drawing.Printing.PrintDocument docPrint = new System.Drawing.Printing.PrintDocument())
            {
                strDefaultPrinter = docPrint.PrinterSettings.PrinterName;
            }

            //获取打印机工作状态
            ManagementScope objManagementScope = new ManagementScope("\\root\\cimv2");
            // Connects to the local root\cimv2 namespace; a connection failure throws to the
            // caller.
            objManagementScope.Connect();
            SelectQuery objSelectQuery = new SelectQuery();
            objSelectQuery.QueryString = "SELECT * FROM Win32_Printer";
            using (ManagementObjectSearcher objManagementObjectSearcher = new ManagementObjectSearcher(objSelectQuery))
            {
                ManagementObjectCollection objManagementObjectCollection = objManagementObjectSearcher.Get();
                foreach (ManagementObject mo in objManagementObjectCollection)
                {
                    // The match is a case-insensitive substring test, and the first WMI entry
                    // whose Name contains the default name decides the result.
                    if ((mo["Name"].ToString().ToUpperInvariant().IndexOf(strDefaultPrinter.ToUpperInvariant()) > -1))
                    {
                        // The WorkOffline value is compared as text, so "True" becomes "TRUE" and
                        // means the printer is offline.
                        string strPritWorkOffline = mo["WorkOffline"].ToString().ToUpperInvariant();
                        if (strPritWorkOffline.Equals(bool.TrueString.ToUpperInvariant()))
                        {
                            return false;
                        }
                        return true;
                    }
                }
            }
            // No WMI entry matched the default printer name, so it is reported unavailable.
            return false;
        }

        /// <summary>
        /// 打印机状态
        /// </summary>
        /// <returns></returns>
        public string ErrerPrint(Exception ex)
        {
            // The status is read once from the default queue of the local print server.
            PrintQueue queue = LocalPrintServer.GetDefaultPrintQueue();
            string errInfomation = "";
            bool state = false;
            // QueueStatus is a flags enum, but each case matches only one exact value. A combined
            // status such as Paused together with PaperOut falls to default, leaving state false.
            switch (queue.QueueStatus)
            {
                case PrintQueueStatus.Busy:
                    errInfomation = "打印机正忙";
                    state = true;
                    break;
                case PrintQueueStatus.DoorOpen:
                    errInfomation = "打印机上的门已打开";
                    state = true;
                    break;
                case PrintQueueStatus.Error:
                    errInfomation = "由于错误情况，打印机无法打印。";
                    state = true;
                    break;
                case PrintQueueStatus.IOActive:
                    errInfomation = "打印机正在与打印服务器交换数据";
                    state = true;
                    break;
                case PrintQueueStatus.Initializing:
                    errInfomation = "打印机正在初始化";
                    state = true;
                    break;
                case PrintQueueStatus.ManualFeed:
                    errInfomation = "打印机正在等待用户将打印介质放入手动送纸盒";
                    state = true;
                    break;
                case PrintQueueStatus.NoToner:
                    errInfomation = "打印机墨粉用完";
                    state = true;
                    break;
                // None is the only listed case that leaves state false, so an idle queue with no
                // flags yields the exception's message instead.
                case PrintQueueStatus.None:
                    errInfomation = "未指定状态。";
                    state = false;
                    break;
                case PrintQueueStatus.NotAvailable:
                    errInfomation = "状态信息不可用";
                    state = true;
                    break;
                case PrintQueueStatus.Offline:
                    errInfomation = "打印机处于脱机状态。";
                    state = true;
                    break;
                case PrintQueueStatus.OutOfMemory:
                    errInfomation = "打印机无可用内存";
                    state = true;
                    break;
                case PrintQueueStatus.OutputBinFull:
                    errInfomation = "打印机的输出纸盒已满";
                    state = true;
                    break;
                case PrintQueueStatus.PagePunt:
                    errInfomation = "打印机不能打印当前页";
                    state = true;
                    break;
                case PrintQueueStatus.PaperJam:
                    errInfomation = "打印机卡纸";
                    state = true;
                    break;
                case PrintQueueStatus.PaperOut:
                    errInfomation = "打印机中没有或已用完当前打印作业所需的纸张类型";
                    state = true;
                    break;
                case PrintQueueStatus.PaperProblem:
                    errInfomation = "打印机中的纸张导致未指定的错误情况";
                    state = true;
                    break;
                case PrintQueueStatus.Paused:
                    errInfomation = "打印队列已暂停";
                    state = true;
                    break;
                case PrintQueueStatus.PendingDeletion:
                    errInfomation = "打印队列正在删除打印作业";
                    state = true;
                    break;
                case PrintQueueStatus.PowerSave:
                    errInfomation = "打印机处于节能模式";
                    state = true;
                    break;
                // Printing and Waiting are also returned as messages, since every listed case
                // except None sets state to true.
                case PrintQueueStatus.Printing:
                    errInfomation = "设备正在打印";
                    state = true;
                    break;
                case PrintQueueStatus.Processing:
                    errInfomation = "设备正在执行某种工作，如果此设备是集打印机、传真机和扫描仪于一体的多功能设备，则不需要打印";
                    state = true;
                    break;
                case PrintQueueStatus.ServerUnknown:
                    errInfomation = "打印机处于错误状态";
                    state = true;
                    break;
                case PrintQueueStatus.TonerLow:
                    errInfomation = "打印机中只剩下少量墨粉";
                    state = true;
                    break;
                case PrintQueueStatus.UserIntervention:
                    errInfomation = "打印机要求通过用户操作来更正错误情况";
                    state = true;
                    break;
                case PrintQueueStatus.Waiting:
                    errInfomation = "打印机正在等待打印作业";
                    state = true;
                    break;
                case PrintQueueStatus.WarmingUp:
                    errInfomation = "打印机正在预热";
                    state = true;
                    break;
                default:
                    break;
            }
            // state is true only when the status matched one of the listed single values other
            // than None.
            if (state)
            {
                return errInfomation;
            }
            else
            {
                // Only this exact English message is translated; any other exception text is
                // returned unchanged.
                if (ex.Message == "The net printer is unavailable.")
                {
                    return "网络打印机不可用";
                }
                return ex.Message;
            }
        }
    }




}
