/*
 * Plays the hosts that call TorsaLin.
 * "<Component> <Method> [args...]" plays 1C:Enterprise: it creates the component, starts it
 * through IInitDone and calls the method by name through ILanguageExtender.
 * "sql <Function> [args...]" plays SQL Server calling a SqlFunctions member.
 * Each argument takes its parameter's declared type: "@path" gives that file's bytes for byte[],
 * and a comma-separated list gives string[].
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TorsaLin;

namespace Example
{
    class Program
    {
        /// <summary>
        /// Exit code 2 means wrong usage, 1 a failed call and 0 success; a method name is always
        /// needed, hence at least two arguments.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe <Component> <Method> [args...] | sql <Function> [args...]");
                return 2;
            }
            try
            {
                // The literal first argument sql takes the SqlFunctions path, so no component
                // class named sql can be reached from here.
                if (args[0] == "sql")
                {
                    CallSqlFunction(args[1], args.Skip(2).ToArray());
                }
                else
                {
                    CallComponent(args[0], args[1], args.Skip(2).ToArray());
                }
                return 0;
            }
            catch (Exception ex)
            {
                // MethodInfo.Invoke wraps whatever the called method throws in
                // TargetInvocationException; peeling each such layer prints the message of the
                // exception actually thrown.
                while (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                Console.Error.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        static void CallComponent(string componentName, string methodName, string[] args)
        {
            // The class is looked up in the assembly that holds ExternalComponent, under the
            // TorsaLin namespace; with throwOnError set, an unknown name throws and the program
            // exits with code 1.
            var component = Activator.CreateInstance(typeof(ExternalComponent).Assembly.GetType("TorsaLin." + componentName, true));
            var initDone = (IInitDone)component;
            var extender = (ILanguageExtender)component;
            // Init and GetInfo run first, as a host starts a component; info[0] then holds the
            // version, which the tests expect to be 1000.
            initDone.Init(null);
            var info = new object[1];
            initDone.GetInfo(ref info);
            Console.WriteLine("version: " + info[0]);
            var extensionName = string.Empty;
            extender.RegisterExtensionAs(ref extensionName);
            Console.WriteLine("extension: " + extensionName);
            var methodNum = 0;
            extender.FindMethod(methodName, ref methodNum);
            // -1 is taken to mean an unknown method name; methodNum starts at 0, so this check
            // relies on FindMethod writing -1 when nothing matches.
            if (methodNum == -1)
            {
                throw new MissingMethodException(componentName, methodName);
            }
            var paramCount = 0;
            extender.GetNParams(methodNum, ref paramCount);
            // Arguments must match the reported count exactly, with no optional or extra ones.
            if (paramCount != args.Length)
            {
                throw new ArgumentException(methodName + " takes " + paramCount + " arguments, " + args.Length + " given.");
            }
            // The extender reports only a count, so the parameter types come by reflection from
            // the public method of the same name; an overloaded name makes GetMethod throw
            // AmbiguousMatchException.
            var parameters = component.GetType().GetMethod(methodName).GetParameters();
            var values = args.Select((arg, i) => ToArgument(arg, parameters[i].ParameterType)).ToArray();
            var hasRetVal = false;
            extender.HasRetVal(methodNum, ref hasRetVal);
            if (hasRetVal)
            {
                object retValue = null;
                extender.CallAsFunc(methodNum, ref retValue, ref values);
                Print(retValue);
            }
            else
            {
                extender.CallAsProc(methodNum, ref values);
                Console.WriteLine("done");
            }
            initDone.Done();
        }

        static void CallSqlFunction(string functionName, string[] args)
        {
            // Invoke is given a null target below, so only static members can be called.
            var method = typeof(SqlFunctions).GetMethod(functionName);
            if (method == null)
            {
                throw new ArgumentException("SqlFunctions has no " + functionName + ".");
            }
            var parameters = method.GetParameters();
            // Only the inputs are counted against the command line; out parameters get no
            // argument.
            var inputs = parameters.Where(parameter => !parameter.IsOut).ToArray();
            if (inputs.Length != args.Length)
            {
                throw new ArgumentException(functionName + " takes " + inputs.Length + " arguments, " + args.Length + " given.");
            }
            // Out parameters are last, as in GenerateGiaiEpcAndBarcode; they are left empty here.
            var values = new object[parameters.Length];
            for (var i = 0; i < inputs.Length; i++)
            {
                values[i] = ToArgument(args[i], inputs[i].ParameterType);
            }
            // Invoke writes out-parameter results back into values, which is why the loop below
            // prints values[i] after the call.
            var result = method.Invoke(null, values);
            if (method.ReturnType != typeof(void))
            {
                Print(result);
            }
            for (var i = inputs.Length; i < parameters.Length; i++)
            {
                Console.WriteLine(parameters[i].Name + ": " + values[i]);
            }
        }

        static object ToArgument(string text, Type type)
        {
            if (type == typeof(byte[]))
            {
                // TrimStart drops every leading @, so "@label.png" and "label.png" both read
                // label.png.
                return File.ReadAllBytes(text.TrimStart('@'));
            }
            if (type == typeof(string[]))
            {
                // Splitting an empty string would give one empty element, so empty text becomes an
                // empty array instead; "x,y" gives two elements.
                return text.Length == 0 ? new string[0] : text.Split(',');
            }
            // Other types go through Convert.ChangeType with the invariant culture: "3" for an int
            // parameter becomes 3, whatever the machine's locale.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static void Print(object value)
        {
            // Arrays print one element per line, the form the tests split on newlines; a null
            // value prints an empty line.
            if (value is Array array)
            {
                foreach (var item in array)
                {
                    Console.WriteLine(item);
                }
            }
            else
            {
                Console.WriteLine(value);
            }
        }
    }
}
