// Stand-in for the project's back end: the exercise PDF generator and the page recognizer (QR code + ticked marks)
// behind the API and function service. A small, plain, working replacement for local testing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ZXing;

static class Pdf
{
    // Writes a minimal valid PDF: N pages, each with one line of Helvetica text (non-ASCII replaced by '?').
    public static void Write(string file, int pages, string text)
    {
        var safe = new StringBuilder();
        foreach (char c in text)
        {
            if (c < 32 || c > 126) safe.Append('?');
            else { if (c == '(' || c == ')' || c == '\\') safe.Append('\\'); safe.Append(c); }
        }
        var objs = new List<string>();
        objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objs.Add("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{4 + 2 * i} 0 R")) + $"] /Count {pages} >>");
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        for (int i = 0; i < pages; i++)
        {
            string content = $"BT /F1 9 Tf 30 800 Td ({safe}) Tj 0 -14 Td (Page {i + 1} of {pages}) Tj ET";
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objs.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(file, Encoding.ASCII.GetBytes(sb.ToString()));
    }
}

static class Recognizer
{
    const int Cell = 6;      // px per grid cell
    const int MinCells = 4;  // smaller dark blobs are specks

    // Decodes the page's QR code and counts the dark blobs outside it. Null when no code is readable.
    public static (string Number, int Count)? Read(string file)
    {
        using (var bmp = new Bitmap(file))
        {
            var reader = new BarcodeReader { AutoRotate = true };
            reader.Options.TryHarder = true;
            reader.Options.PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE };
            var result = reader.Decode(bmp);
            if (result == null) return null;

            // QR bounding box from the result points, widened by a margin (points are finder-pattern centres)
            var pts = result.ResultPoints;
            float x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            float margin = 0.3f * Math.Max(x1 - x0, y1 - y0) + 2 * Cell;
            x0 -= margin; x1 += margin; y0 -= margin; y1 += margin;

            // luminance of every pixel
            int w = bmp.Width, h = bmp.Height;
            var lum = new byte[w * h];
            using (var copy = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(copy)) { g.Clear(Color.White); g.DrawImage(bmp, 0, 0, w, h); }
                var data = copy.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var row = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < w; x++)
                        lum[y * w + x] = (byte)((row[4 * x] * 29 + row[4 * x + 1] * 150 + row[4 * x + 2] * 77) >> 8);
                }
                copy.UnlockBits(data);
            }

            // downsampled black/white grid: a cell is dark when its mean luminance < 128 and it lies outside the QR box
            int gw = w / Cell, gh = h / Cell;
            var dark = new bool[gw, gh];
            for (int cy = 0; cy < gh; cy++)
                for (int cx = 0; cx < gw; cx++)
                {
                    float px = cx * Cell + Cell / 2f, py = cy * Cell + Cell / 2f;
                    if (px >= x0 && px <= x1 && py >= y0 && py <= y1) continue;
                    int sum = 0;
                    for (int y = cy * Cell; y < (cy + 1) * Cell; y++)
                        for (int x = cx * Cell; x < (cx + 1) * Cell; x++) sum += lum[y * w + x];
                    dark[cx, cy] = sum < 128 * Cell * Cell;
                }

            // connected blobs (4-neighbour flood fill)
            int count = 0;
            var seen = new bool[gw, gh];
            var stack = new Stack<(int, int)>();
            for (int cy = 0; cy < gh; cy++)
                for (int cx = 0; cx < gw; cx++)
                {
                    if (!dark[cx, cy] || seen[cx, cy]) continue;
                    int size = 0;
                    seen[cx, cy] = true;
                    stack.Push((cx, cy));
                    while (stack.Count > 0)
                    {
                        var (x, y) = stack.Pop();
                        size++;
                        foreach (var (nx, ny) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                            if (nx >= 0 && ny >= 0 && nx < gw && ny < gh && dark[nx, ny] && !seen[nx, ny])
                            { seen[nx, ny] = true; stack.Push((nx, ny)); }
                    }
                    if (size >= MinCells) count++;
                }
            return (result.Text, count);
        }
    }
}
