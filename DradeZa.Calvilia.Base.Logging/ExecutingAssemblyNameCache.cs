using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace DradeZa.Calvilia.Base.Logging
{
    /// <summary>
    /// Cache for executing assembly name. Using AppDomain.CurrentDomain.* providers in library code is not reliable, as the entry assembly can happen to be our library.
    /// </summary>
    internal static class ExecutingAssemblyNameCache
    {
        /// <summary>
        /// Gets the executing assembly name, checking for it the first time it is used.
        /// </summary>
        public static string ExecutingAssemblyName => _assemblyName.Value;

        /// <summary>
        /// Lazy with no mode argument is thread-safe, so the stack walk runs at most once. If
        /// GetAssemblyName throws, that exception is cached and rethrown on every later read.
        /// </summary>
        private static readonly Lazy<string> _assemblyName = new Lazy<string>(GetAssemblyName);

        private static string GetAssemblyName()
        {
            string assemblyName;

            var currentAssembly = Assembly.GetEntryAssembly();
            
            if (currentAssembly != null)
            {
                assemblyName = currentAssembly.GetName().Name;
            }
            else
            {
                var stackTrace = new StackTrace().GetFrames() ?? Array.Empty<StackFrame>();
                MethodBase main = null, invokeMember = null, nonNullAssemblyOrigin = null;

                // Frames run innermost to outermost, so each variable keeps its outermost match.
                // An InvokeMethod frame counts only while no void Main has been seen.
                foreach (var method in stackTrace.Select(t => t.GetMethod()).OfType<MethodInfo>())
                {
                    nonNullAssemblyOrigin = method;

                    if (method.Name == "Main" && method.ReturnType == typeof(void))
                    {
                        main = method;
                    }
                    else if (main == null && method.Name == "InvokeMethod" && method.IsStatic && method.DeclaringType == typeof(RuntimeMethodHandle))
                    {
                        invokeMember = method;
                    }
                }

                var originatingMethod = main ?? invokeMember ?? nonNullAssemblyOrigin;

                // Reached only when no frame yields a MethodInfo.
                if (originatingMethod == null)
                    throw new InvalidOperationException("Could not determine the initial executing assembly name.");

                assemblyName = originatingMethod.Module.Assembly.GetName().Name;
            }

            return assemblyName;
        }
    }
}
