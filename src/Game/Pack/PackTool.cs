/*
 * Gets the UTF-8 text that follows a packet's 8-byte head: a length field (bytes 2-3) of 1030
 * gives the 6 bytes from offset 8, and one of 1024 or less gives none.
 */
using System;
using System.Text;

namespace Game.Pack
{
    public static class PackTool
    {
        /// <summary>
        /// 读取包头后面连带的信息
        /// </summary>
        public static string ReadAllMsg(byte[] bytes)
        {
            int len = BitConverter.ToUInt16(bytes, 2) - PackHead.HeadSize;
            if (len <= 0)
            {
                return string.Empty;
            }
            return Encoding.UTF8.GetString(bytes, 8, len);
        }
    }
}
