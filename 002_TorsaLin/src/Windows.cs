/*
 * Subclasses of the System.Drawing printing types that add constructors setting their properties
 * directly.
 */
using System.Windows.Forms;

namespace TorsaLin
{
    // Обертка для Windows
    internal class PrinterResolution : System.Drawing.Printing.PrinterResolution
    {
        public PrinterResolution() : base() { }
        public PrinterResolution(System.Drawing.Printing.PrinterResolutionKind kind, int x, int y)
        {
            this.Kind = kind;
            this.X = x;
            this.Y = y;
        }
    }

    // Обертка для Windows
    internal class PaperSize : System.Drawing.Printing.PaperSize
    {
        public PaperSize() : base() { }
        public PaperSize(string name, int width, int height) : base(name, width, height) { }
        /// <summary>
        /// Calls the base default constructor, then sets RawKind, the name and the size through the
        /// settable properties.
        /// </summary>
        public PaperSize(int kind, string name, int width, int height)
        {
            this.RawKind = kind;
            this.PaperName = name;
            this.Width = width;
            this.Height = height;
        }
    }
}
