/*
 * Carries an exception to event handlers; Error is set only by the constructor.
 */
using System;

namespace privizo.WinApp.Scanner
{
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception ex)
        {
            this.Error = ex;
        }
        public Exception Error { get; private set; }
    }
}
