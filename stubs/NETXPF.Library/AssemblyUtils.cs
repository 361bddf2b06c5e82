// Stand-in for NETXPF.Library's AssemblyUtils (the vendor's library is not to be had): reads an assembly's link time.
using System;
using System.IO;

namespace NETXPF.Library
{
    /// <summary>
    /// Reads facts about assembly files.
    /// </summary>
    public static class AssemblyUtils
    {
        /// <summary>
        /// Reads the link time from the PE header of the given file.
        /// </summary>
        /// <param name="path">The path to the assembly.</param>
        /// <returns>The link time, as local time.</returns>
        public static DateTime RetrieveLinkerTimestamp(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                int peHeaderOffset = reader.ReadInt32();
                reader.BaseStream.Seek(peHeaderOffset + 8, SeekOrigin.Begin);
                uint secondsSince1970 = reader.ReadUInt32();
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secondsSince1970).ToLocalTime();
            }
        }
    }
}
