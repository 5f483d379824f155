/*
 * Declares an IUnknown-based COM interface with a fixed GUID. Init takes an IDispatch object, Done
 * takes nothing, and GetInfo fills a SAFEARRAY of VARIANT by reference.
 */
using System.Runtime.InteropServices;

namespace TorsaLin
{
    [GuidAttribute("AB634001-F13D-11D0-A459-004095E1DAEA")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitDone
    {
        void Init([MarshalAs(UnmanagedType.IDispatch)] object connection);

        void Done();

        void GetInfo([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]ref object[] info);
    }
}
