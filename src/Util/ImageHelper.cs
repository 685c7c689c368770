/*
 * Image utilities: proportional downscaling into a bounding box, and Base64 encoding of an image
 * saved as JPEG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace privizo.WinApp.Util
{
    public static class ImageHelper
    {
        /// <summary>
        /// 按比例缩放到指定宽高以内
        /// </summary>
        public static Image GetThumbnail(Image image, int width, int height)
        {
            // The scale is capped at 1, so images are never enlarged. For example, a 2000x1000
            // image fitted into 500x500 gets min(0.25, 0.5, 1) = 0.25, giving a 500x250 result.
            var scale = Math.Min(Math.Min((double)width / image.Width, (double)height / image.Height), 1);
            // Each side is kept at least 1 pixel, because a very thin image could truncate to 0
            // and Bitmap rejects zero sizes.
            var thumb = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            using (var graphics = Graphics.FromImage(thumb))
            {
                graphics.DrawImage(image, 0, 0, thumb.Width, thumb.Height);
            }
            return thumb;
        }

        /// <summary>
        /// 转换为 jpeg 的 Base64 编码
        /// </summary>
        public static string ToBase64(Image image)
        {
            using (var stream = new MemoryStream())
            {
                // Saved at the encoder's default JPEG quality. Any transparency is lost because
                // JPEG has no alpha channel.
                image.Save(stream, ImageFormat.Jpeg);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
