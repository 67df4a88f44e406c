using System;
using System.Text;

namespace Dravilio.Updater
{
    /// <summary>
    /// A firmware version: major, minor, build and branch.
    /// </summary>
    public class ZVersionDetails
    {
        public int Major { get; set; }

        public int Minor { get; set; }

        public int Build { get; set; }

        public String Branch { get; set; }

        /// <summary>
        /// Reads a version block: major, minor, build (2 bytes, little-endian), then the branch in
        /// ASCII up to count bytes, NUL padding dropped.
        /// </summary>
        public static ZVersionDetails FromBytes(byte[] data, int count)
        {
            ZVersionDetails version = new ZVersionDetails();
            version.Major = data[0];
            version.Minor = data[1];
            version.Build = data[2] | (data[3] << 8);
            version.Branch = Encoding.ASCII.GetString(data, 4, count - 4).TrimEnd('\0');
            return version;
        }
    }
}
