/*
 * A plain holder that pairs a blob URL with a file name.
 */
namespace privizo.WinApp.Entity
{
    class BlobAndFileName
    {
        public string BlobUrl { get; set; }
        public string FileName { get; set; }
    }
}
