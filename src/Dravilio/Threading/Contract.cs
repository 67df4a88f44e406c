using System;

namespace Dravilio.Threading
{
    /// <summary>
    /// Argument checks shared by the threading classes.
    /// </summary>
    internal static class Contract
    {
        /// <summary>
        /// Throws <see cref="ArgumentNullException"/> when value is null.
        /// </summary>
        internal static void ThrowIfNull(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
        }
    }
}
