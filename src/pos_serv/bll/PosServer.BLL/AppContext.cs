/*
 * Holds the IsDebug flag and wraps zlib compress and uncompress from libz.so.1. The public
 * wrappers take uint lengths, widen them to UIntPtr for the native length type, and copy the
 * output length back. The return value is zlib's status code, 0 on success.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;

namespace PosServer.BLL
{
    public static class AppContext
    {
        /// <summary>
        /// Read once when the class is initialized. A missing key gives false, and the comparison
        /// ignores case.
        /// </summary>
        public static readonly bool IsDebug = "true".Equals(ConfigurationManager.AppSettings["IsDebug"], StringComparison.OrdinalIgnoreCase);

        // zlib 的长度参数是 C 的 unsigned long, 64 位 Linux 上为 8 字节
        [DllImport("libz.so.1", EntryPoint = "compress")]
        private static extern int zcompress(ref byte dest, ref UIntPtr destLen, ref byte source, UIntPtr sourceLen);

        [DllImport("libz.so.1", EntryPoint = "uncompress")]
        private static extern int zuncompress(ref byte dest, ref UIntPtr destLen, ref byte source, UIntPtr sourceLen);

        /// <summary>
        /// destLen holds the buffer capacity on entry and the bytes written on return.
        /// </summary>
        public static int compress(ref byte dest, ref uint destLen, ref byte source, uint sourceLen)
        {
            UIntPtr len = new UIntPtr(destLen);
            int ret = zcompress(ref dest, ref len, ref source, new UIntPtr(sourceLen));
            // ToUInt32 throws OverflowException if the native length exceeds uint range.
            destLen = len.ToUInt32();
            return ret;
        }

        public static int uncompress(ref byte dest, ref uint destLen, ref byte source, uint sourceLen)
        {
            UIntPtr len = new UIntPtr(destLen);
            int ret = zuncompress(ref dest, ref len, ref source, new UIntPtr(sourceLen));
            destLen = len.ToUInt32();
            return ret;
        }
    }
}
