/*
 * Raw Deflate compression and decompression between streams, copying through a buffer the caller
 * supplies and reached through the shared static Instance. Compress_ starts at input's current
 * position and leaves output open, positioned after the compressed bytes. Decompress_ rewinds
 * input before it reads and output after it writes, so both of its streams must be seekable.
 */
using System.IO;
using System.IO.Compression;

namespace nativeCom
{
    /// <summary>
    /// 压缩与解压缩数据流
    /// </summary>
    public class cls_nativeCom
    {
        public static readonly cls_nativeCom Instance = new cls_nativeCom();

        /// <summary>
        /// 压缩input从当前位置到结尾的数据写入output
        /// </summary>
        public void Compress_(Stream input, Stream output, byte[] buffer)
        {
            // leaveOpen is true, so disposing the DeflateStream writes its last block into output
            // without closing output.
            using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress, true))
            {
                Copy(input, deflate, buffer);
            }
        }

        /// <summary>
        /// 从头解压input写入output, output回到开头
        /// </summary>
        public void Decompress_(Stream input, Stream output, byte[] buffer)
        {
            input.Position = 0;
            using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress, true))
            {
                Copy(inflate, output, buffer);
            }
            output.Position = 0;
        }

        static void Copy(Stream from, Stream to, byte[] buffer)
        {
            int count;
            while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, count);
            }
        }
    }
}
