/*
 * Carries an image to event handlers; ScannedImage is set only by the constructor.
 */
using System;
using System.Drawing;

namespace privizo.WinApp.Scanner
{
    public class WiaImageEventArgs : EventArgs
    {
        public WiaImageEventArgs(Image img)
        {
            this.ScannedImage = img;
        }

        public Image ScannedImage { get; private set; }
    }
}
