/*
 * Runs game scripts inside the test process: folder packing and unpacking with Compress, the
 * sliced fill mesh of childImage, the hex helpers and SendPack of HttpManager, and version lookup
 * and cloning in GameVerInfo. Coroutines go through Run, which loads a MonoBehaviour into Player,
 * starts the routine under a wrapper that calls Application.Quit once it finishes, and then runs
 * Player. The tests share static state such as Compress.scene, HttpClient.DefaultProxy and the
 * threaded log event, and the assembly attribute turns off parallel runs for every test class in
 * the assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using ConfigSever;
using Game.Pack;
using nativeCom;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The scripts run in this process, in the stand-in's frames where the game runs them so.</summary>
public class ScriptTests
{
    [Fact]
    public void PackedFolderUnpacksElsewhere()
    {
        string root = NewFolder();
        string folder = Path.Combine(root, "game", "game"); // its name stands in its path again
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "readme");
        File.WriteAllBytes(Path.Combine(folder, "data", "level.bin"), new byte[] { 0, 1, 2, 255 });
        Compress.CompressTo(folder);

        string install = Path.Combine(root, "install");
        Directory.CreateDirectory(install);
        // The package is moved into the install folder, and unpacking must place its contents
        // beside it with no exceptions logged.
        File.Move(Path.Combine(folder, "game.zip"), Path.Combine(install, "game.tmp"));
        Assert.Empty(Unpack(Path.Combine(install, "game.tmp")));
        Assert.Equal("readme", File.ReadAllText(Path.Combine(install, "readme.txt")));
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(install, "data", "level.bin")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void PackageOfAnotherTypeOrLeavingTheFolderIsRefused()
    {
        string root = NewFolder();
        string install = Path.Combine(root, "install");
        Directory.CreateDirectory(install);
        // A package whose header is an ArrayList instead of a file tree must be refused.
        WritePackage(Path.Combine(install, "other.tmp"), new ArrayList { "x" });
        Assert.Contains(Unpack(Path.Combine(install, "other.tmp")), e => e.Contains("不允许的类型"));

        string folder = Path.Combine(root, "gamefiles");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "a");
        FileTree tree = new FileTree(new DirectoryInfo(folder), string.Empty);
        // A first entry renamed to "../x" would write outside the install folder; unpacking must
        // refuse it and create nothing there.
        tree.tree[0].Name = "../x";
        WritePackage(Path.Combine(install, "escape.tmp"), tree);
        Assert.Contains(Unpack(Path.Combine(install, "escape.tmp")), e => e.Contains("无效的文件名"));
        Assert.False(Directory.Exists(Path.Combine(root, "x")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void SlicedBarFillsItsSpriteToFillAmount()
    {
        // A 64 by 32 sprite with a left border of 10 and a right border of 14 on a bar 200 wide.
        Sprite sprite = new Sprite(new Vector2(64, 32), new Rect(0, 0, 64, 32), new Vector4(10, 0, 14, 0));
        childImage bar = new childImage { type = Image.Type.Sliced, sprite = sprite, rect = new Rect(0, 0, 200, 20) };
        Player.Load(bar);

        bar.fillAmount = 0.05f; // below the borders' share, (10 + 14) / 200
        Player.Frame();
        // Twelve vertices make three quads of four.
        Assert.Equal(12, bar.mesh.currentVertCount);
        // Filling 0.05 of 200 gives 10 units, split 5 and 5 with an empty middle; the UVs follow
        // at 5/64 = 0.078125 and 59/64 = 0.921875.
        Assert.Equal(new[] { 0f, 5f, 5f, 10f }, Edges(bar.mesh.positions.Select(p => p.x).ToList()));
        Assert.Equal(new[] { 0f, 0.078125f, 0.921875f, 1f }, Edges(bar.mesh.uvs.Select(p => p.x).ToList()));

        bar.fillAmount = 0.5f;
        Player.Frame();
        // At 0.5 the bar is 100 wide: borders keep 10 and 14, so 86 = 100 - 14, with UVs 10/64 =
        // 0.15625 and 50/64 = 0.78125.
        Assert.Equal(new[] { 0f, 10f, 86f, 100f }, Edges(bar.mesh.positions.Select(p => p.x).ToList()));
        Assert.Equal(new[] { 0f, 0.15625f, 0.78125f, 1f }, Edges(bar.mesh.uvs.Select(p => p.x).ToList()));

        bar.sprite = new Sprite(new Vector2(128, 64), new Rect(64, 32, 64, 32), new Vector4(10, 0, 14, 0)); // packed in an atlas
        bar.fillAmount = 0.05f;
        Player.Frame();
        // In a 128-wide atlas the sprite covers u 0.5 to 1, so the edges are 0.5 + 5/128 =
        // 0.5390625 and 1 - 5/128 = 0.9609375; v runs from 32/64 = 0.5 to 1.
        Assert.Equal(new[] { 0.5f, 0.5390625f, 0.9609375f, 1f }, Edges(bar.mesh.uvs.Select(p => p.x).ToList()));
        Assert.Equal(new[] { 0.5f, 1f }, bar.mesh.uvs.Select(p => p.y).Distinct().OrderBy(y => y));
    }

    [Fact]
    public void HexConvertsBothWays()
    {
        // Output is uppercase, while input may mix cases and contain spaces.
        Assert.Equal("00FF1A", HttpManager.ByteToHex(new byte[] { 0, 255, 26 }));
        Assert.Equal(new byte[] { 0, 255, 26 }, HttpManager.HexToByte("00 ff1A"));
    }

    [Fact]
    public void SendPackSendsPayloadAfterHeader_AndSendsATimedOutRequestThreeTimesMore()
    {
        WebProxy proxy = new WebProxy(); // the setting that points the code's URL at this machine
        // DefaultProxy is process-wide, so the address set on this proxy later decides where
        // SendPack connects.
        HttpClient.DefaultProxy = proxy;
        string site = NewFolder();
        File.WriteAllText(Path.Combine(site, "versions.json"), "pong");
        byte[] sent = null;
        int port = LauncherTests.FreePort();
        // The callback keeps only the last request body.
        HttpListener server = GameServer.Start(port, site, (line, body) => sent = body);
        proxy.Address = new Uri("http://127.0.0.1:" + port);
        PackHead answered = null;
        string answer = null;
        Run(HttpManager.SendPack(new PackHead { packlx = 7 }, "你好", (head, text) => { answered = head; answer = text; }));
        server.Close();
        Directory.Delete(site, true);

        byte[] payload = Encoding.UTF8.GetBytes("你好");
        Assert.Equal("pong", answer);
        Assert.Equal("你好", answered.remark);
        // The body begins with two mask bytes, then a 16-bit total of head size plus the 6 UTF-8
        // bytes of the payload, then packlx at byte 4, with the payload from byte 8.
        Assert.Equal(new[] { PackHead.HeadMask0, PackHead.HeadMask1 }, sent.Take(2));
        Assert.Equal(PackHead.HeadSize + payload.Length, BitConverter.ToUInt16(sent, 2));
        Assert.Equal(7, sent[4]);
        Assert.Equal(payload, sent.Skip(8).Take(payload.Length));

        TcpListener silent = new TcpListener(IPAddress.Loopback, 0); // takes requests, never answers
        silent.Start();
        List<Socket> taken = new List<Socket>();
        // Accepted sockets stay open so each request waits until it times out; Stop makes
        // AcceptSocket throw, which ends the loop.
        Task.Run(() => { try { while (true) { taken.Add(silent.AcceptSocket()); } } catch (SocketException) { } });
        proxy.Address = new Uri("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
        string handled = null;
        Run(HttpManager.SendPack(new PackHead { packlx = 7 }, 1, (head, text) => handled = text));
        silent.Stop();
        taken.ForEach(s => s.Dispose());
        Assert.Equal(HttpManager.timeoutTag, handled);
        // Four connections are the first attempt and three more, after which the callback gets
        // timeoutTag.
        Assert.Equal(4, taken.Count);
    }

    [Fact]
    public void VersionFoundById_CloneCopiesDeeply()
    {
        GameVerInfo info = new GameVerInfo();
        info.Vers.Add(new GameVersionInfo { id = 1, ver = "1.0", downLoadPath = { "http://a.example/1" } });
        info.Vers.Add(new GameVersionInfo { id = 2, ver = "2.0" });
        Assert.Same(info.Vers[1], info[2]);
        // The indexer finds entries by id and gives null for an id with no entry.
        Assert.Null(info[3]);

        GameVerInfo copy = info.Clone();
        // The copy's changes must not reach the original, so Clone copies each entry and each URL
        // list.
        copy.Vers[0].ver = "9";
        copy.Vers[0].downLoadPath[0] = "changed";
        Assert.Equal("1.0", info.Vers[0].ver);
        Assert.Equal("http://a.example/1", info.Vers[0].downLoadPath[0]);
        Assert.Equal("2.0", copy[2].ver);
    }

    static float[] Edges(List<float> values)
    {
        return new[] { values[0], values[4], values[8], values[10] }; // each quad's left, then the last one's right
    }

    /// <summary>Runs Compress.DeCompressTo in the stand-in's frames; returns the exceptions it logged.</summary>
    static List<string> Unpack(string package)
    {
        MonoBehaviour host = new MonoBehaviour();
        // The static Compress.scene is set before the unpacking runs.
        Compress.scene = host;
        List<string> errors = new List<string>();
        // Only Exception-type messages are kept; the threaded event also catches logs from other
        // threads.
        Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Exception) errors.Add(message); };
        Application.logMessageReceivedThreaded += onLog;
        Run(Compress.DeCompressTo(package));
        // Unsubscribing stops later runs from adding to this list.
        Application.logMessageReceivedThreaded -= onLog;
        return errors;
    }

    static void Run(IEnumerator routine)
    {
        MonoBehaviour host = new MonoBehaviour();
        Player.Load(host);
        // The outer coroutine waits for the inner one and then calls Application.Quit, which is
        // what ends Player.Run.
        host.StartCoroutine(QuitAfter(host.StartCoroutine(routine)));
        Player.Run(null);
    }

    static IEnumerator QuitAfter(Coroutine routine)
    {
        yield return routine;
        Application.Quit();
    }

    static void WritePackage(string path, object header)
    {
        MemoryStream raw = new MemoryStream();
        new BinaryFormatter().Serialize(raw, header);
        raw.Position = 0;
        MemoryStream packed = new MemoryStream();
        cls_nativeCom.Instance.Compress_(raw, packed, new byte[4096]);
        using (FileStream fs = File.Create(path))
        {
            // The file holds the compressed length as 8 bytes (packed.Length is a long), then the
            // compressed BinaryFormatter stream.
            fs.Write(BitConverter.GetBytes(packed.Length));
            fs.Write(packed.ToArray());
        }
    }

    internal static string NewFolder()
    {
        // Each call makes a new, uniquely named temp folder, and the caller deletes it.
        return Directory.CreateTempSubdirectory("hjha-test-").FullName;
    }
}
