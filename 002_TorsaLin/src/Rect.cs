using System.Runtime.InteropServices;

namespace TorsaLin
{
    /// <summary>
    /// Four int edges, laid out sequentially with 4-byte packing for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
