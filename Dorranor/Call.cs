using System;

namespace Dorranor
{
    public static class Call
    {
        /// <summary>
        /// Runs a static method, named by assembly, type and method, on this machine; calls run in
        /// the order they are queued. One that fails is logged, and the next still runs.
        /// </summary>
        public static void Queue(string machineName, string assemblyName, string typeName, string methodName)
        {
            try
            {
                Log.Info("Call; " + machineName + ", " + typeName + "." + methodName);
                Reflections.Invoke(assemblyName, typeName, methodName, new object[0], null);
            }
            catch (Exception exception)
            {
                Log.Error("Call; " + typeName + "." + methodName, exception);
            }
        }
    }
}
