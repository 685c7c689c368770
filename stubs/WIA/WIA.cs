/*
 * Stand-in for the WIA automation library (Interop.WIA) and a scanner with an automatic document
 * feeder, with only the members that privizo.WinApp calls. The feeder is the folder named by the
 * environment setting WIA_FEEDER: each transfer waits a second for the page to pass, takes the
 * next image file of that folder in name order, hands it over as a JPEG and moves it into the
 * folder's "out" tray. An empty feeder throws WIA_ERROR_PAPER_EMPTY, as a real one does. With
 * WIA_FEEDER unset there is no scanner; with a folder that does not exist the scanner is offline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace WIA
{
    public enum WiaDeviceType
    {
        UnspecifiedDeviceType = 0,
        ScannerDeviceType = 1,
        CameraDeviceType = 2,
        VideoDeviceType = 3
    }

    public class Property
    {
        private object _value;

        internal Property(int propertyId, string name, object value)
        {
            PropertyID = propertyId;
            Name = name;
            _value = value;
        }

        public int PropertyID { get; }
        public string Name { get; }
        public object get_Value() => _value;
        public void set_Value(ref object value) => _value = value;
    }

    public class DeviceManagerClass
    {
        public List<DeviceInfo> DeviceInfos => Feeder.Folder == null ? new List<DeviceInfo>() : new List<DeviceInfo> { new DeviceInfo() };
    }

    public class DeviceInfo
    {
        public string DeviceID => Feeder.DeviceId;
        public WiaDeviceType Type => WiaDeviceType.ScannerDeviceType;
        public List<Property> Properties { get; } = new List<Property> { new Property(7, "Name", "Feeder Scanner") };
    }

    public class CommonDialogClass
    {
        public Device ShowSelectDevice(WiaDeviceType deviceType, bool alwaysSelectDevice, bool cancelError)
        {
            if (Feeder.Folder == null || deviceType != WiaDeviceType.ScannerDeviceType)
            {
                throw new COMException("No WIA device of the selected type is available.", unchecked((int)0x80210015));
            }
            return new Device();
        }
    }

    public class Device
    {
        public string DeviceID => Feeder.DeviceId;

        public Items Items
        {
            get
            {
                if (!Directory.Exists(Feeder.Folder))
                {
                    throw new COMException("The WIA device is offline.", unchecked((int)0x80210005));
                }
                return new Items();
            }
        }
    }

    public class Items
    {
        private readonly Item _feeder = new Item();

        /// <summary>
        /// 1-based, as in WIA
        /// </summary>
        public Item this[int index] => index == 1 ? _feeder : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class Item
    {
        public List<Property> Properties { get; } = new List<Property>
        {
            new Property(6146, "Current Intent", 0),
            new Property(6147, "Horizontal Resolution", 200),
            new Property(6148, "Vertical Resolution", 200)
        };

        public object Transfer(string formatId)
        {
            Thread.Sleep(1000);
            var page = Directory.GetFiles(Feeder.Folder).Where(t => Feeder.Extensions.Contains(Path.GetExtension(t).ToLowerInvariant())).OrderBy(t => t, StringComparer.Ordinal).FirstOrDefault();
            if (page == null)
            {
                throw new COMException("There are no documents in the document feeder.", unchecked((int)0x80210003));
            }
            var jpeg = new MemoryStream();
            using (var image = Image.FromFile(page))
            {
                image.Save(jpeg, ImageFormat.Jpeg);
            }
            var tray = Directory.CreateDirectory(Path.Combine(Feeder.Folder, "out")).FullName;
            File.Move(page, Path.Combine(tray, Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(page)));
            return new ImageFile { FileData = new Vector(jpeg.ToArray()) };
        }
    }

    public class ImageFile
    {
        public Vector FileData { get; internal set; }
    }

    public class Vector
    {
        private readonly byte[] _data;

        internal Vector(byte[] data)
        {
            _data = data;
        }

        public object get_BinaryData() => _data;
    }

    static class Feeder
    {
        internal const string DeviceId = "{6BDD1FC6-810F-11D0-BEC7-08002BE10318}\\0000";
        internal static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp" };
        internal static string Folder => Environment.GetEnvironmentVariable("WIA_FEEDER");
    }
}
