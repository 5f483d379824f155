/*
 * Exposes the component to a COM host through IInitDone and a set of lookup methods keyed by name
 * and number. RegisterExtensionAs must run first: it reflects over the class's interfaces, numbers
 * their methods and then their properties with one running counter, and fills the hashtables that
 * FindMethod, GetNParams, HasRetVal, CallAsFunc and CallAsProc read. The host then finds a method
 * by name, asks for its parameter count and whether it returns a value, and calls it by number
 * through CallAsFunc, or through CallAsProc when it returns nothing. The property and enumeration
 * members have empty bodies and return their ref arguments unchanged.
 */
using System;
using System.Collections;
using System.EnterpriseServices;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TorsaLin
{
    [ProgId("VelreMex"), ClassInterface(ClassInterfaceType.None)]
    public class ExternalComponent : ServicedComponent, IInitDone, ILanguageExtender
    {
        /// <summary>
        /// All method tables are keyed by the same running number; numberToRetVal holds entries
        /// only for methods with a non-void return type.
        /// </summary>
        private Hashtable nameToNumber;
        private Hashtable numberToName;
        private Hashtable numberToParams;
        private Hashtable numberToRetVal;
        private Hashtable propertyNameToNumber;
        private Hashtable propertyNumberToName;
        /// <summary>
        /// Maps a method number to its index in allMethodInfo, taken from type.GetMethods() of the
        /// concrete class, so calls reach the implementation rather than the interface method.
        /// </summary>
        private Hashtable numberToMethodInfoIdx;
        private Hashtable propertyNumberToPropertyInfoIdx;
        private MethodInfo[] allMethodInfo;
        private PropertyInfo[] allPropertyInfo;

        public ExternalComponent() { }

        public void RegisterExtensionAs([MarshalAs(UnmanagedType.BStr)] ref string extensionName)
        {
            Type type;

            try
            {
                nameToNumber = new Hashtable();
                numberToName = new Hashtable();
                numberToParams = new Hashtable();
                numberToRetVal = new Hashtable();
                propertyNameToNumber = new Hashtable();
                propertyNumberToName = new Hashtable();
                numberToMethodInfoIdx = new Hashtable();
                propertyNumberToPropertyInfoIdx = new Hashtable();
                // Получаем тип
                type = GetType();
                // Получаем все интерфейсы
                Type[] types = type.GetInterfaces();
                int memberNumber = 0;
                foreach (Type interfaceType in types)
                {
                    // Interfaces added by COM interop and ServicedComponent, and IInitDone itself,
                    // are skipped by simple name, so only members of the remaining interfaces are
                    // numbered.
                    if (!interfaceType.Name.Equals("IDisposable") &&
                        !interfaceType.Name.Equals("IManagedObject") &&
                        !interfaceType.Name.Equals("IRemoteDispatch") &&
                        !interfaceType.Name.Equals("IServicedComponentInfo") &&
                        !interfaceType.Name.Equals("IInitDone") &&
                        !interfaceType.Name.Equals("ILanguageExtender"))
                    {
                        // Получаем все методы
                        MethodInfo[] methodInfo = interfaceType.GetMethods();
                        foreach (MethodInfo methodInfoItem in methodInfo)
                        {
                            // Numbers run across interfaces in GetInterfaces order: two methods
                            // and then one property get 0, 1 and 2; a method name repeated in
                            // another interface makes Add throw.
                            nameToNumber.Add(methodInfoItem.Name, memberNumber);
                            numberToParams.Add(memberNumber, methodInfoItem.GetParameters().Length);
                            if (typeof(void) != methodInfoItem.ReturnType)
                                numberToRetVal.Add(memberNumber, true);
                            memberNumber++;
                        }
                        // Получаем все свойства интерфейса
                        PropertyInfo[] propertyInfo = interfaceType.GetProperties();
                        foreach (PropertyInfo propertyInfoItem in propertyInfo)
                        {
                            propertyNameToNumber.Add(propertyInfoItem.Name, memberNumber);
                            memberNumber++;
                        }
                    }
                }
                // The reverse maps are built afterwards; hashtable order does not matter, because
                // each entry carries its own number.
                foreach (DictionaryEntry kvp in nameToNumber)
                {
                    numberToName.Add(kvp.Value, kvp.Key);
                }
                foreach (DictionaryEntry kvp in propertyNameToNumber)
                {
                    propertyNumberToName.Add(kvp.Value, kvp.Key);
                }
                allMethodInfo = type.GetMethods();
                allPropertyInfo = type.GetProperties();
                foreach (DictionaryEntry kvp in numberToName)
                {
                    bool resolved = false;
                    // The scan does not stop at the first match, so a second class method with the
                    // same name makes Add throw on a duplicate key; method names must be unique.
                    for (int i = 0; i < allMethodInfo.Length; i++)
                    {
                        if (allMethodInfo[i].Name.Equals(kvp.Value.ToString()))
                        {
                            numberToMethodInfoIdx.Add(kvp.Key, i);
                            resolved = true;
                        }
                    }
                    // A numbered name with no matching method on the class raises COMException,
                    // which the catch below also absorbs.
                    if (!resolved)
                        throw new COMException("Метод не реализован ");
                }
                foreach (DictionaryEntry kvp in propertyNumberToName)
                {
                    bool resolved = false;
                    for (int j = 0; j < allPropertyInfo.Length; j++)
                    {
                        if (allPropertyInfo[j].Name.Equals(kvp.Value.ToString()))
                        {
                            propertyNumberToPropertyInfoIdx.Add(kvp.Key, j);
                            resolved = true;
                        }
                    }
                    if (!resolved)
                        throw new COMException("The property is not implemented");
                }
                // This is set only when every step succeeds; any exception leaves the caller's
                // extensionName unchanged.
                extensionName = "print";
            }
            catch (Exception) { }
        }

        public void Init([MarshalAs(UnmanagedType.IDispatch)] Object connection) { }

        public void GetInfo([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Object[] info)
        {
            // The caller must pass an array of at least one element; only the first slot is
            // written.
            info[0] = 1000;
        }

        public void Done() { }

        public void FindMethod([MarshalAs(UnmanagedType.BStr)] string methodName, ref int methodNum)
        {
            // Before RegisterExtensionAs has run, nameToNumber is null and this line throws; an
            // unknown name gives -1.
            methodNum = nameToNumber.ContainsKey(methodName) ? (int)nameToNumber[methodName] : -1;
        }

        public void GetNParams(int methodNum, ref int pParams)
        {
            pParams = (int)numberToParams[methodNum];
        }

        public void HasRetVal(int methodNum, ref bool retValue)
        {
            retValue = numberToRetVal.ContainsKey(methodNum);
        }

        public void CallAsFunc(int methodNum, [MarshalAs(UnmanagedType.Struct)] ref object retValue, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] pParams)
        {
            // pParams goes straight to MethodInfo.Invoke, so its length and element types must
            // match the target method; exceptions thrown inside arrive wrapped in
            // TargetInvocationException.
            MethodInfo methodInfo = allMethodInfo[(int)numberToMethodInfoIdx[methodNum]];
            retValue = methodInfo.Invoke(this, pParams);
        }

        public void GetNProps(ref int props)
        {
        }

        public void FindProp([MarshalAs(UnmanagedType.BStr)] string propName, ref int propNum)
        {
        }

        public void GetPropName(int propNum, int propAlias, [MarshalAs(UnmanagedType.BStr)] ref string propName)
        {
        }

        public void GetPropVal(int propNum, [MarshalAs(UnmanagedType.Struct)] ref object propVal)
        {
        }

        public void SetPropVal(int propNum, [MarshalAs(UnmanagedType.Struct)] ref object propVal)
        {
        }

        public void IsPropReadable(int propNum, ref bool propRead)
        {
        }

        public void IsPropWritable(int propNum, ref bool propWrite)
        {
        }

        public void GetNMethods(ref int pMethods)
        {
        }

        public void GetMethodName(int methodNum, int methodAlias, [MarshalAs(UnmanagedType.BStr)] ref string methodName)
        {
        }

        public void GetParamDefValue(int methodNum, int paramNum, [MarshalAs(UnmanagedType.Struct)] ref Object paramDefValue)
        {
        }

        public void CallAsProc(int methodNum, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] pParams)
        {
            allMethodInfo[(int)numberToMethodInfoIdx[methodNum]].Invoke(this, pParams);
        }

    }

}
