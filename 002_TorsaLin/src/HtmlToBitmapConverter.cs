/*
 * Renders a web page into a bitmap of a given size: the page is loaded in a Windows Forms
 * WebBrowser on an STA thread of its own with a message loop, and once the document has loaded it
 * is drawn through NativeMethods.GetImage. Needs the Windows HTML engine and user32.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TorsaLin
{
    internal class HtmlToBitmapConverter
    {
        public Bitmap Render(Uri uri, Size size)
        {
            Bitmap bitmap = null;
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var browser = new WebBrowser())
                    {
                        // The scroll bar width is added so that the page lays out at the label's width.
                        browser.ScrollBarsEnabled = false;
                        browser.Size = new Size(size.Width + NativeMethods.GetSystemMetrics(), size.Height);
                        browser.DocumentCompleted += (sender, e) =>
                        {
                            bitmap = new Bitmap(size.Width, size.Height);
                            NativeMethods.GetImage(browser.Document.DomDocument, bitmap, Color.White);
                            Application.ExitThread();
                        };
                        browser.Navigate(uri);
                        Application.Run();
                    }
                }
                catch (Exception ex)
                {
                    // Handed to the caller's thread, where the component reports it to the host.
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                throw error;
            }
            return bitmap;
        }
    }
}
