using System;

namespace DradeZa.Calvilia.Base.Utility
{
    /// <summary>
    /// State checks shared by the base parts.
    /// </summary>
    internal static class Fence
    {
        /// <summary>
        /// Throws ObjectDisposedException when a member of a disposed object is called.
        /// </summary>
        public static void CheckCallerNotDisposed(bool isDisposed, string objectName, string memberName)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(objectName, $"{memberName} was called after {objectName} was disposed.");
            }
        }
    }
}
