/*
 * Drives a scanner through WIA. BeginScan picks a device, sets color intent and resolution on its
 * first item, then transfers pages in a loop on either the calling thread or a background thread,
 * raising Scanning with each page as an Image. The loop ends when ScanCancel sets the flag, when
 * the feeder reports no paper (raised as ScanComplete), or on any other error (raised as
 * ScanError). The cancel flag is static, so it affects every Core instance, and each BeginScan
 * clears it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using WIA;

namespace privizo.WinApp.Scanner
{
    /// <summary>
    /// 扫描颜色（WIA_IPS_CUR_INTENT）
    /// </summary>
    public enum ScanColor
    {
        Color = 1,
        Gray = 2,
        BlackWhite = 4
    }

    /// <summary>
    /// 通过 WIA 调用扫描仪，自动进纸器中每扫描一页触发一次 Scanning
    /// </summary>
    public class Core
    {
        private const int WIA_ERROR_PAPER_EMPTY = unchecked((int)0x80210003);
        private const int WIA_S_NO_DEVICE_AVAILABLE = unchecked((int)0x80210015);
        private const int WIA_IPS_CUR_INTENT = 6146;
        private const int WIA_IPS_XRES = 6147;
        private const int WIA_IPS_YRES = 6148;
        private const string wiaFormatJPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";

        /// <summary>
        /// Volatile, so a cancel set on one thread is seen by the scanning loop running on another.
        /// </summary>
        private static volatile bool _cancel;

        /// <summary>
        /// 是否在新线程中扫描
        /// </summary>
        public bool StartNewThread { get; set; }

        /// <summary>
        /// 只有一台扫描仪时自动选择，不弹出选择框
        /// </summary>
        public bool IsAuto { get; set; }

        public event EventHandler<WiaImageEventArgs> Scanning;
        public event EventHandler ScanComplete;
        public event EventHandler<ErrorEventArgs> ScanError;

        /// <summary>
        /// 开始扫描：未选择扫描仪返回空字符串，设备出错返回错误信息（含 HRESULT），否则返回设备Id
        /// </summary>
        public string BeginScan(ScanColor color, int resolution)
        {
            _cancel = false;
            Item item;
            Device device;
            try
            {
                // With the second argument false (IsAuto true), WIA shows the chooser only when
                // more than one scanner is present. The third argument false makes a cancelled
                // dialog return null instead of throwing.
                device = new CommonDialogClass().ShowSelectDevice(WiaDeviceType.ScannerDeviceType, !IsAuto, false);
                if (device == null)
                {
                    return "";
                }
                // WIA collections are 1-based, so this is the device's first item.
                item = device.Items[1];
                SetProperty(item, WIA_IPS_CUR_INTENT, (int)color);
                SetProperty(item, WIA_IPS_XRES, resolution);
                SetProperty(item, WIA_IPS_YRES, resolution);
            }
            catch (COMException ex)
            {
                // "No device available" gives the same empty string as a cancelled chooser, so
                // callers cannot tell the two apart.
                if (ex.ErrorCode == WIA_S_NO_DEVICE_AVAILABLE)
                {
                    return "";
                }
                // X8 prints the 32-bit pattern, so an ErrorCode of -2145320955 shows as
                // 0x80210005.
                return $"{ex.Message} (HRESULT: 0x{ex.ErrorCode:X8})";
            }

            if (StartNewThread)
            {
                // A background thread does not keep the process alive at exit. In this case the
                // events are raised on this thread, so UI handlers must marshal back to the UI
                // thread.
                new Thread(() => Scan(item)) { IsBackground = true }.Start();
            }
            else
            {
                Scan(item);
            }
            // In threaded mode this returns as soon as scanning starts. Otherwise it returns only
            // after the loop has ended.
            return device.DeviceID;
        }

        /// <summary>
        /// 停止正在进行的扫描
        /// </summary>
        public static void ScanCancel()
        {
            _cancel = true;
        }

        private void Scan(Item item)
        {
            try
            {
                // The flag is checked only between pages, so a cancel takes effect once the
                // current Transfer returns. A cancelled loop still raises ScanComplete.
                while (!_cancel)
                {
                    var imageFile = (ImageFile)item.Transfer(wiaFormatJPEG);
                    var data = (byte[])imageFile.FileData.get_BinaryData();
                    // GDI+ needs the stream to stay open for as long as an Image created by
                    // FromStream is used, so the stream is not disposed here.
                    Scanning?.Invoke(this, new WiaImageEventArgs(Image.FromStream(new MemoryStream(data))));
                }
                ScanComplete?.Invoke(this, EventArgs.Empty);
            }
            catch (COMException ex) when (ex.ErrorCode == WIA_ERROR_PAPER_EMPTY)
            {
                // 进纸器中没有纸张，扫描结束
                ScanComplete?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ScanError?.Invoke(this, new ErrorEventArgs(ex));
            }
        }

        /// <summary>
        /// Sets each property whose id matches. An id the item does not expose is skipped silently,
        /// which leaves that device setting unchanged.
        /// </summary>
        private static void SetProperty(Item item, int propertyId, object value)
        {
            foreach (Property property in item.Properties)
            {
                if (property.PropertyID == propertyId)
                {
                    property.set_Value(ref value);
                }
            }
        }
    }
}
