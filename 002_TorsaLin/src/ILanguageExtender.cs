/*
 * Declares an IUnknown-based COM interface through which a caller finds and uses properties and
 * methods by number. FindProp and FindMethod turn names into indices, and those indices key every
 * other query and call. Every result comes back through a ref parameter rather than a return
 * value. Strings are marshalled as BSTR, single values as VARIANT, and argument lists as a
 * SAFEARRAY of VARIANT.
 */
using System;
using System.Runtime.InteropServices;

namespace TorsaLin
{
    [GuidAttribute("AB634003-F13D-11d0-A459-004095E1DAEA")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILanguageExtender
    {
        void RegisterExtensionAs([MarshalAs(UnmanagedType.BStr)]ref String extensionName);
        void GetNProps(ref int props);
        void FindProp([MarshalAs(UnmanagedType.BStr)]String propName, ref int propNum);
        void GetPropName(int propNum, int propAlias, [MarshalAs(UnmanagedType.BStr)]ref String propName);
        void GetPropVal(int propNum, [MarshalAs(UnmanagedType.Struct)]ref object propVal);
        void SetPropVal(int propNum, [MarshalAs(UnmanagedType.Struct)]ref object propVal);
        void IsPropReadable(int propNum, ref bool propRead);
        void IsPropWritable(int propNum, ref bool propWrite);
        void GetNMethods(ref int pMethods);
        void FindMethod([MarshalAs(UnmanagedType.BStr)]String methodName, ref int methodNum);
        void GetMethodName(int methodNum, int methodAlias, [MarshalAs(UnmanagedType.BStr)]ref String methodName);
        void GetNParams(int methodNum, ref int pParams);
        void GetParamDefValue(int methodNum, int paramNum, [MarshalAs(UnmanagedType.Struct)]ref object paramDefValue);
        void HasRetVal(int methodNum, ref bool retValue);
        void CallAsProc(int methodNum, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]ref object[] pParams);
        /// <summary>
        /// Differs from CallAsProc only by the extra ref VARIANT that receives the result.
        /// </summary>
        void CallAsFunc(int methodNum, [MarshalAs(UnmanagedType.Struct)]ref object retValue, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]ref object[] pParams);
    }
}
