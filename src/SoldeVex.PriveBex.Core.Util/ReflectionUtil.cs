using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SoldeVex.PriveBex.Core.Util
{
    /// <summary>Runs the hook methods registered in PCMEPSYSACTMETH.</summary>
    public class ReflectionUtil
    {
        private static readonly ReflectionUtil instance = new ReflectionUtil();

        public static ReflectionUtil Instance { get { return instance; } }

        /// <summary>
        /// Creates classFullName from the assembly dllName (loaded already, or a file beside this
        /// one) and calls methodName with parameters; by-ref results come back in the array.
        /// </summary>
        public object InvokeMethod(string dllName, string classFullName, string methodName, int n, ref object[] parameters, string accessFrom)
        {
            string name = Path.GetFileNameWithoutExtension(dllName);
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ReflectionUtil).Assembly.CodeBase).LocalPath), name + ".dll"));
            Type type = assembly.GetType(classFullName, true);
            object target = Activator.CreateInstance(type);
            try
            {
                return type.GetMethod(methodName).Invoke(target, parameters);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }
}
