using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Dorranor
{
    public static class Reflections
    {
        /// <summary>
        /// Calls a method by assembly, type and method name: a static one where instance is null.
        /// An exception that the method throws comes out as it is.
        /// </summary>
        public static object Invoke(string assemblyName, string typeName, string methodName, object[] args, object instance)
        {
            Type type = Assembly.Load(assemblyName).GetType(typeName, true);

            Type[] argTypes = new Type[args == null ? 0 : args.Length];
            for (int i = 0; i < argTypes.Length; i++)
                argTypes[i] = args[i] == null ? typeof(object) : args[i].GetType();

            MethodInfo method = type.GetMethod(methodName, argTypes);
            if (method == null)
                throw new MissingMethodException(typeName, methodName);

            try
            {
                return method.Invoke(instance, args);
            }
            catch (TargetInvocationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }
    }
}
