using System;
using System.IO;
using Logger.Core;

namespace RenviNix.Utils
{
    /// <summary>
    /// Reads the header of a speaker firmware (.fw) file. The file starts with the sizes of its
    /// BCD, BSL and host sections, each a little-endian 32-bit count of bytes; the sections follow
    /// in that order and the application image takes the rest of the file. A section of size 0 is
    /// not in the file.
    /// </summary>
    internal static class FwFileParsing
    {
        private static readonly ILog _log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType
            );

        internal const int HeaderLength = 12;

        internal class FwFileHeader
        {
            public int BcdSize { get; set; }
            public int BslSize { get; set; }
            public int HostSize { get; set; }
        }

        /// <summary>
        /// Returns null when the file cannot be read, is shorter than the header, or its sections
        /// leave no application image after them.
        /// </summary>
        internal static FwFileHeader ReadFirmwareFile(string filePath)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(filePath)))
                {
                    long fileLength = reader.BaseStream.Length;
                    if (fileLength < HeaderLength)
                    {
                        _log.ErrorFormat("ReadFirmwareFile:: {0} is shorter than the header", filePath);
                        return null;
                    }

                    long bcdSize = reader.ReadUInt32();
                    long bslSize = reader.ReadUInt32();
                    long hostSize = reader.ReadUInt32();
                    if (HeaderLength + bcdSize + bslSize + hostSize >= fileLength)
                    {
                        _log.ErrorFormat("ReadFirmwareFile:: {0} sections ({1}, {2}, {3}) do not fit in {4} bytes", filePath, bcdSize, bslSize, hostSize, fileLength);
                        return null;
                    }

                    return new FwFileHeader { BcdSize = (int)bcdSize, BslSize = (int)bslSize, HostSize = (int)hostSize };
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("ReadFirmwareFile:: could not read {0} ex - {1}", filePath, ex);
                return null;
            }
        }
    }
}
