namespace Game.Pack
{
    /// <summary>
    /// 数据包: 8字节包头(0-1 标记, 2-3 包长, 4 包类型) 加上数据
    /// </summary>
    public class PackHead
    {
        public const byte HeadMask0 = 0x48;
        public const byte HeadMask1 = 0x4A;
        /// <summary>
        /// 包的缓冲区大小
        /// </summary>
        public const int HeadSize = 1024;

        public byte[] bytes;
        public int packlx;
        public int cmdNum;
        public long submitTime;
        public int code;
        public int flag;
        /// <summary>
        /// 包中连带的信息
        /// </summary>
        public string remark;
    }
}
