using System;
using System.Linq;
using System.Reflection;

namespace DradeZa.Calvilia.Base.Configuration
{
    /// <summary>
    /// Provides a cached executing assembly name that was captured at startup.
    /// We intentionally cache the assembly name rather than the full <see cref="Assembly"/> instance.
    /// Caching the <see cref="Assembly"/> can lead to problems when multiple <see cref="AppDomain"/> contexts are involved,
    /// such as in vsdbg scenarios where the executing node might clash with the debugging host.
    /// </summary>
    internal static class ExecutingAssemblyNameCache
    {
        /// <summary>
        /// Gets the cached executing assembly name.
        /// Uses reflection-based discovery to find the initial executing assembly name so that if more than one assembly
        /// is involved in the call chain, the initial executing assembly is determined reliably.
        /// </summary>
        public static string ExecutingAssemblyName => _assemblyName.Value;

        /// <summary>
        /// The lazy value used to store the assembly name.
        /// </summary>
        private static readonly Lazy<string> _assemblyName = new Lazy<string>(GetAssemblyName);

        /// <summary>
        /// Resolves the initial executing assembly name using reflection.
        /// </summary>
        private static string GetAssemblyName()
        {
            // The entry assembly is preferred; it can be null when the process was started from
            // unmanaged code, which is when the stack walk below is needed.
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly is not null)
            {
                return entryAssembly.GetName().Name;
            }
            var stackFrames = new System.Diagnostics.StackTrace().GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>();

            MethodBase? mainOrFirst = null;
            MethodBase? invokeByReflection = null;
            MethodBase? lastMethod = null;

            // Frames whose method is not a MethodInfo, such as constructors, are skipped, and
            // lastMethod ends as the outermost remaining frame.
            foreach (var methodInfo in stackFrames.Select(t => t.GetMethod()).OfType<MethodInfo>())
            {
                // A later void Main overrides an earlier one, so the outermost matching Main on
                // the stack wins.
                if (methodInfo.Name == "Main" && methodInfo.ReturnType == typeof(void))
                {
                    mainOrFirst = methodInfo;
                }
                else if (invokeByReflection is null && methodInfo.Name == "InvokeMethod" && methodInfo.IsStatic && methodInfo.DeclaringType == typeof(RuntimeMethodHandle))
                {
                    // The frame just inside the runtime's invoke is the method it invoked.
                    invokeByReflection = lastMethod;
                }

                lastMethod = methodInfo;
            }

            // Fallback order: void Main, then the reflection entry point, then the outermost
            // frame.
            var target = mainOrFirst ?? invokeByReflection ?? lastMethod;
            // If still nothing, throw
            if (target is null)
            {
                throw new InvalidOperationException("Could not determine the initial executing assembly name.");
            }

            // Only the name is returned, so the Lazy holds no Assembly reference.
            return target.Module.Assembly.GetName().Name;
        }
    }
}
