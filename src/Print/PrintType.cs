/*
 * Declares the two ways a file can be printed and the callback signatures for print success and
 * print errors.
 */
using System;

namespace privizo.WinApp.Print
{
    /// <summary>
    /// 打印方式。
    /// </summary>
    public enum PrintType
    {
        PROCESS,
        WORD_APPLICATION
    }

    public delegate void PrintSuccessHandler(string file, int pageSize, PrintType printType);

    public delegate void PrintFileErrorHandler(Exception ex);
}
