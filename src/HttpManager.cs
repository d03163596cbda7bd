/*
 * Sends binary packets to a game server by HTTP POST from Unity coroutines and hands the response
 * text to a callback. A single private instance does the work, and the public static SendPack
 * overloads forward to it, turning the retry flag into a request counter. The private SendPack
 * lays out header and payload in head.bytes, posts them raw, retries on timeouts, and reports
 * either the response text or timeoutTag. The indexer and the DNS helper turn a server index into
 * an ip:port string, and the hex helpers convert between bytes and uppercase hex text.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Game.Pack;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.Networking;
using pb = global::Google.Protobuf;

public sealed class HttpManager
{
    const int port = 19666;          //服务器端口

    readonly string[] doMain = new string[] { "pz.game.example" };
    readonly string[] ips = new string[] { "203.0.113.10" };

    private static HttpManager instance = new HttpManager();

    /// <summary>
    /// This value is compared against the request error, and it is also the text passed to handle
    /// on any failure.
    /// </summary>
    public const string timeoutTag = "timeout";

    int idx;

    private HttpManager() { }

    /// <summary>
    /// Indices below the domain count resolve a domain by DNS; higher indices read from ips. With
    /// one domain and one IP, index 0 gives the resolved domain and index 1 gives ips[0], each with
    /// the port appended; index 2 throws from the array.
    /// </summary>
    private string this[int index]
    {
        get
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            string tmp = null;
            var doMainCnt = doMain.Length;
            if (index < doMainCnt)
            {
                tmp = doMainToIP(doMain[index]) + ":" + port;
            }
            else
            {
                tmp = ips[index - doMainCnt] + ":" + port;
            }
            return tmp;
        }
    }
    
    int m_netCount = -1;//网络的个数
    /// <summary>
    /// 网络的个数
    /// </summary>
    int netCount
    {
        // Computed on first use and then cached; it counts only the domains, not the fallback IPs.
        get
        {
            if (m_netCount == -1)
            {
                m_netCount = doMain.Length;
            }
            return m_netCount;
        }
    }
    /// <summary>
    /// DNS 解析域名 获取IP
    /// </summary>
    /// <param name="doMain">域名</param>
    /// <returns>xx.x.x.x</returns>
    private string doMainToIP(string doMain)
    {
        IPAddress[] ipAdds = null;
        //处理域名变成
        string defaultIP = ips[0];
        try
        {
            ipAdds = Dns.GetHostAddresses(doMain);
            // Takes the first address that is not IPv6 link-local; if DNS throws SocketException,
            // or returns only link-local addresses, the first fixed IP is used instead.
            foreach (var item in ipAdds)
            {
                if (!item.IsIPv6LinkLocal)
                {
                    defaultIP = item.ToString();
                    break;
                }
            }
        }
        catch (SocketException)
        {
            return defaultIP;
        }
        return defaultIP;
    }

    /// <summary>
    /// 发送友好UI消息
    /// </summary>
    /// <param name="head"></param>
    /// <param name="data"></param>
    /// <param name="handle"></param>
    /// <returns></returns>

    private IEnumerator SendPack(PackHead head, object data,Action<PackHead, string> handle,int rqstCnt = 0)
    {
        //确认分配请求数据包大小
        int bufSize = 0;
        if (head.bytes == null)//特殊数据包如接收图片，bytes直接获取共享数据池的引用
        {
            head.bytes = new byte[PackHead.HeadSize];
            // A new header starts with the two mask bytes; bytes 2-3 are filled with the packet
            // length further down.
            Buffer.BlockCopy(new byte[] { PackHead.HeadMask0, PackHead.HeadMask1, 0, 0 }, 0, head.bytes, 0, 4);
        }
        // Byte 4 carries only the lowest byte of packlx on little-endian platforms.
        head.bytes[4] = BitConverter.GetBytes(head.packlx)[0];
        // The payload starts at offset 8, and bufSize records its length for the length field.
        if (data is byte[])
        {
            Buffer.BlockCopy(data as byte[], 0, head.bytes, 8, (data as byte[]).Length);
            bufSize = (data as byte[]).Length;
        }
        else if (data is pb::IMessage)
        {
            var packBytes = (data as pb::IMessage).ToByteArray();
            Buffer.BlockCopy(packBytes, 0, head.bytes, 8, packBytes.Length);
            bufSize = packBytes.Length;
        }
        else if (data is int)
        {
            Buffer.BlockCopy(BitConverter.GetBytes((int)data), 0, head.bytes, 8, 4);
            bufSize = 4;
        }
        else if (data is string)
        {
            var packBytes = Encoding.UTF8.GetBytes((string)data);
            Buffer.BlockCopy(packBytes,0,head.bytes,8,packBytes.Length);
            bufSize = packBytes.Length;
        }
        else if (data != null)//没有数据时只发包头
        {
            Debug.LogError("SocketManager.SendPack.attention!!!!!!the type of data is not correct, the user can not to receve message.~~~packlx:" + head.packlx + "#cmd:" + head.cmdNum +
                    "#submitTime:" + head.submitTime + "#code:" + head.code + "#flag:" + head.flag + "  is not find ,please set~~~~error:",null);
            yield break;
        }
        // Bytes 2-3 get the low two bytes of HeadSize + bufSize, e.g. HeadSize + 4 for an int
        // payload, so the total must stay below 65536 to fit.
        Array.Copy(BitConverter.GetBytes(PackHead.HeadSize + bufSize), 0, head.bytes, 2, 2);

        head.remark = PackTool.ReadAllMsg(head.bytes);//自动检测是否又连带信息

        //****************************另一种方式发送
        using (UnityWebRequest request = new UnityWebRequest("http://321.api.example/HttpManager/Controller?command=AssemblComand", UnityWebRequest.kHttpVerbPOST))
        {
            // The timeout is one second, and a timeout counts as one only when the error text
            // equals timeoutTag.
            request.timeout = 1;
            WWWForm form = new WWWForm();
            form.AddField("commonHex", ByteToHex(head.bytes));
            Debug.Log("byteTOHex:----------->" + ByteToHex(head.bytes));
            Debug.Log("byteTOHex:----------->" + Encoding.UTF8.GetString(head.bytes));
            Debug.Log("byteTOHex:----------->"+head.bytes.Length);
            // The raw packet bytes form the request body.
            request.uploadHandler = new UploadHandlerRaw(head.bytes);
            request.downloadHandler = new DownloadHandlerBuffer();
            
            Debug.LogError("开始 发送数据");
            yield return request.Send();
            Debug.LogError("发送数据结束"+ request.url);
            Debug.LogError("发送数据结束"+ request.GetRequestHeader(""));
            string error = request.error;
            Debug.LogError("发送数据结束:" + error);
            if (!string.IsNullOrEmpty(error))
            {
                if (error.Equals(timeoutTag))
                {
                    // rqstCnt of -1 disables retries, so a timeout then ends silently with no
                    // handle call. Otherwise the counter goes 1, 2, 3 with a resend each time, for
                    // at most four sends; on the fourth timeout it becomes 4 and the code falls
                    // through to report failure.
                    if (rqstCnt == -1)//不需要重新请求
                    {
                        yield break;
                    }
                    else
                    {
                        rqstCnt++;
                        if (rqstCnt <= 3)
                        {
                            // The resend reuses head, whose bytes are already allocated, so its
                            // header is rewritten in place.
                            yield return SendPack(head, data, handle, rqstCnt);
                            yield break;
                        }
                    }
                    Debug.LogError("请求失败，，服务器关闭请求：" + DateTime.Now);
                }
                // Every failure, whether a timeout or not, reaches handle with timeoutTag rather
                // than the actual error text.
                Debug.LogError("服务器请求失败，错误信息：" + error);
                if (handle != null)
                {
                    handle(head, timeoutTag);
                }
                yield break;
            }
            Debug.LogError("服务器请求成功，错误信息：" + error);
            if (handle != null)
            {
                // On success, handle receives the response body decoded as text.
                var tmp = request.downloadHandler.text;
                Debug.LogError("处理请求:" + handle.GetHashCode());
                handle(head, tmp);
            }
        }
    }
    /// <summary>
    /// 发送数据
    /// </summary>
    /// <param name="head"></param>
    /// <param name="data"></param>
    /// <param name="handle"></param>
    /// <param name="retry">是否网络异常重试 长连接ws中 此项默认flase </param>
    /// <returns></returns>
    public static IEnumerator SendPack(PackHead head, object data = null, Action<PackHead, string> handle = null, bool retry = true)
    {
        // A retry value of true starts the counter at 0; false passes -1, which disables resends.
        yield return instance.SendPack(head, data, handle, retry ? 0 : -1);
    }
    public static IEnumerator SendPack( int packlx, Action<PackHead, string> handle = null, bool retry = true)
    {
        PackHead head = new PackHead();
        head.packlx = packlx;
        yield return instance.SendPack(head, null, handle, retry ? 0 : -1);
    }
    /// <summary>
    /// Produces two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF"; null gives an
    /// empty string.
    /// </summary>
    public static string ByteToHex(byte[] bytes)
    {
        string returnStr = "";
        if (bytes != null)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                returnStr += bytes[i].ToString("X2");
            }
        }
        return returnStr;
    }
    /// <summary>
    /// 二进制转字符串
    /// </summary>
    public static byte[] HexToByte(string msg)
    {
        // Spaces are removed first, so "0A FF" becomes "0AFF" and yields {0x0A, 0xFF}; an odd
        // number of digits makes the last Substring throw.
        msg = msg.Replace(" ", "");//移除空格
        byte[] comBuffer = new byte[msg.Length / 2];
        for (int i = 0; i < msg.Length; i += 2)
        {
            comBuffer[i / 2] = System.Convert.ToByte(msg.Substring(i, 2), 16);
        }
        return comBuffer;
    }
}
