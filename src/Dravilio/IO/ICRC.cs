using System.Collections.Generic;

namespace Dravilio.IO
{
    /// <summary>
    /// A checksum over a list of bytes.
    /// </summary>
    /// <typeparam name="T">The type of the checksum value.</typeparam>
    public interface ICRC<T>
    {
        /// <summary>
        /// Calculates the checksum of data.
        /// </summary>
        T Calculate(IList<byte> data);
    }
}
