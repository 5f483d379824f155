/*
 * Declares user32 and COM drawing interop, and renders a COM object into a System.Drawing image
 * through its IViewObject interface.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;


namespace TorsaLin
{

    static class NativeMethods
    {
        /// <summary>
        /// The standard IViewObject interface; only Draw is declared, which works because Draw is
        /// its first method after those of IUnknown.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010D-0000-0000-C000-000000000046")]
        interface IViewObject
        {
            void Draw([MarshalAs(UnmanagedType.U4)] UInt32 dwAspect, int lindex, IntPtr pvAspect, [In] IntPtr ptd, IntPtr hdcTargetDev, IntPtr hdcDraw, [MarshalAs(UnmanagedType.Struct)] ref Rect lprcBounds, [In] IntPtr lprcWBounds, IntPtr pfnContinue, [MarshalAs(UnmanagedType.U4)] UInt32 dwContinue);
        }

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int smIndex);

        const int SM_CXVSCROLL = 2;

        public static int GetSystemMetrics()
        {
            // Index 2 asks Windows for the width of a vertical scroll bar, in pixels.
            return GetSystemMetrics(SM_CXVSCROLL);
        }

        public static void GetImage(Object obj, Image destination, Color backgroundColor)
        {
            IntPtr printDocumentDC = IntPtr.Zero;
            using (Graphics g = Graphics.FromImage(destination))
            {
                Rect r = new Rect() { Right = destination.Width, Bottom = destination.Height };
                // The background is cleared before GetHdc, because Graphics drawing calls cannot
                // run while the device context is held.
                g.Clear(backgroundColor);
                try
                {
                    printDocumentDC = g.GetHdc();
                    // An object without IViewObject makes ivo null, and Draw then throws
                    // NullReferenceException; the finally block still releases the device context.
                    IViewObject ivo = (obj as IViewObject);
                    ivo.Draw((uint)DVASPECT.DVASPECT_CONTENT, -1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, printDocumentDC, ref r, IntPtr.Zero, IntPtr.Zero, 0);
                }
                finally
                {
                    if (printDocumentDC != IntPtr.Zero)
                    {
                        g.ReleaseHdc(printDocumentDC);
                    }
                }
            }
        }
    }
}
