/*
 * Runs the launcher's update check, applies whichever update the server reports as needed, then
 * starts the game. Start begins checkGame. checkGame reads the local three-line version file, ends
 * this process if another copy is running, and deletes the queued old-resource paths one per
 * frame. It then sends a request whose reply reaches CheckUpdate, which compares the boot, game
 * and dll versions in that order and acts only on the first mismatch. The shared state number
 * tells bootScene what to show and which step a retry repeats; failures go through the jump
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Game.Net;
using Game.Pack;
using UnityEngine;
using UnityEngine.SceneManagement;

public class UpdateGame : MonoBehaviour
{
    /// <summary>
    /// When a file exists here, Awake sets isDebug, and DeloldRes then sends pack 60005 instead of
    /// 60046.
    /// </summary>
    static string csPath;
    /// <summary>
    /// Text file listing one file or directory path per line; DeloldRes deletes each entry and then
    /// the list itself.
    /// </summary>
    string oldResPath;
    /// <summary>
    /// Leftover file that CheckUpdate deletes, ignoring any failure, before comparing versions.
    /// </summary>
    string bootOldPath;
    string bootOldPath_dir;
    /// <summary>
    /// Executable that SaveDll launches after replacing the dll, just before this process kills
    /// itself.
    /// </summary>
    string nowBootPath;
    /// <summary>
    /// Destination for the downloaded boot setup; StartBoot runs the file at this path.
    /// </summary>
    string bootDownPath;
    string gameVer;
    /// <summary>
    /// The downloaded game archive is written here, unpacked by DeCompressTo and then deleted.
    /// </summary>
    string gameDownTmp;
    string gameFilePath;
    /// <summary>
    /// Dialog callback taking a logic key, a message, the confirm text and the cancel text; a null
    /// cancel text asks for a one-button dialog. bootScene assigns it in Awake, which runs before
    /// this component's Start.
    /// </summary>
    public Action<string, string, string, string> jump;
    /// <summary>
    /// Check progress from 0 to 1, shown by bootScene in states 0 and 1.
    /// </summary>
    [HideInInspector]
    public float checkProcess = 0f;
    /// <summary>
    /// Set to 1 by SaveBoot just before restarting; bootScene shows it in state 3.
    /// </summary>
    [HideInInspector]
    public float reStartProcess = 0f;

    public downLoad dld;
    public const string codeVersion = "1.0009";
    /// <summary>
    /// Directory of the running executable, resolved once from the process main module and cached
    /// in m_Path; every launcher path is built from it.
    /// </summary>
    public static string currpath
    {
        get
        {
            if(string.IsNullOrEmpty(m_Path))
            {
                m_Path = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            }
            return m_Path;
        }
    }
   
    /// <summary>
    /// All paths are built here, so no method that uses them may run before Awake; isDebug is fixed
    /// for the session at this point.
    /// </summary>
    void Awake()
    {
        csPath = Application.persistentDataPath + "/hjhacs";
        oldResPath = Application.persistentDataPath + "/oldres";
        bootOldPath = currpath + "/hjhabootold";
        nowBootPath = currpath + "/hjha888.exe";
        bootOldPath_dir = currpath + "/hjha_tmp";
        bootDownPath = currpath + "/setup.exe";
        gameVer = currpath + "/gamever";
        gameDownTmp = currpath + "/game.tmp";
        gameFilePath = currpath + "/hjha.exe";
        isDebug = File.Exists(csPath);
        Debug.Log("游戏版本文件路径:" + currpath + ",isDebug:" + isDebug);
    }
    void OnGUI()
    {
        GUILayout.Label("当前版本-:" + bootVersion);
    }


    void Start()
    {
        checkGame_fun();
    }


    public void checkGame_fun()
    {
        StartCoroutine(checkGame());
    }
    /// <summary>
    /// ReadVersion must run before CheckLegal, because the reply handler compares against the
    /// versions it loads. The loop only animates the bar in 0.1 steps every 0.1 s. DeloldRes runs
    /// as a separate coroutine and sets checkProcess to 1 when its request finishes, which also
    /// ends this loop.
    /// </summary>
    IEnumerator checkGame()
    {
        print("检查更新!" + Time.realtimeSinceStartup);
        state = 1;
        ReadVersion();
        CheckLegal();
        while (checkProcess < 1)
        {
            checkProcess += 0.1f;
            yield return new WaitForSeconds(0.1f);
        }
        print("检测完成!" + Time.realtimeSinceStartup);
    }
    public bool isDebug { get; set; }

    /// <summary>
    /// A missing file sets only bootVersion, to codeVersion, and leaves gameVersion and dllVersion
    /// at their current values (null on first run). A file with fewer than three lines sets only
    /// the leading versions; for example, two lines leave dllVersion unchanged.
    /// </summary>
    void ReadVersion()
    {
        if (File.Exists(gameVer))
        {
            string[] strs = File.ReadAllLines(gameVer);
            // An empty file is treated as all three versions "0".
            if (strs == null || strs.Length == 0)
            {
                strs = new string[] { "0", "0", "0" };
            }
            if (strs.Length > 0)
            {
                bootVersion = strs[0];
            }
            if (strs.Length > 1)
            {
                gameVersion = strs[1];
            }
            if (strs.Length > 2)
            {
                dllVersion = strs[2];
            }
            Debug.Log("存在版本号文本:" + strs[0]);
        }
        else
        {
            bootVersion = codeVersion;
            Debug.Log("得到代码版本号:" + codeVersion);
        }
        Debug.Log("大版本:" + bootVersion + "," + codeVersion);
    }
    /// <summary>
    /// Counts processes that share this process's name; if there is more than one, this instance
    /// kills itself and the cleanup and server request never start.
    /// </summary>
    void CheckLegal()
    {
        System.Diagnostics.Process currPro = System.Diagnostics.Process.GetCurrentProcess();
        System.Diagnostics.Process[] pros = System.Diagnostics.Process.GetProcessesByName(currPro.ProcessName);
        if (pros != null && pros.Length > 1)
        {
            currPro.Kill();
            return;
        }
        StartCoroutine(DeloldRes());
    }
    /// <summary>
    /// Deletes the single entry at idx from the old-resource list and advances idx, returning true
    /// while entries may remain. The list is reread on every call. Once idx reaches the line count
    /// (at once for an empty file), the list file is deleted and false ends the loop. A missing
    /// list file, or any exception, also returns false; after an exception the list stays for the
    /// next launch.
    /// </summary>
    bool DeloldRes(ref int idx)
    {
        try
        {
            if (File.Exists(oldResPath))
            {
                string[] strs = File.ReadAllLines(oldResPath);
                if (strs == null || idx >= strs.Length)
                {
                    File.Delete(oldResPath);
                    return false;
                }
                // Entries that are neither an existing directory nor an existing file are skipped,
                // but they still advance idx.
                if (Directory.Exists(strs[idx]))
                {
                    Directory.Delete(strs[idx], true);
                }
                else if (File.Exists(strs[idx]))
                {
                    File.Delete(strs[idx]);
                }
                idx++;
                return true;
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError("删除老的资源文件时出现异常!" + ex.ToString());
        }
        return false;
    }
    /// <summary>
    /// Decompression progress from Compress, read by bootScene in states 5 and 7.
    /// </summary>
    public float setupProcess
    {
        get
        {
            return Compress.deComProcess;
        }
    }
    /// <summary>
    /// Yields one frame per deleted entry, so a long list is spread over many frames.
    /// </summary>
    IEnumerator DeloldRes()
    {
        print("删除老的资源!");
        int idx = 0;
        while (DeloldRes(ref idx))
        {
            yield return null;
        }
        // The request id differs between debug and normal mode; the reply is handed to
        // CheckUpdate.
        int packlx = 60046;
        if (isDebug)
        {
            packlx = 60005;
        }
        print("发包检查!" + packlx);
        yield return StartCoroutine(HttpManager.SendPack(packlx, CheckUpdate, true));
        yield return new WaitForSeconds(0.05f);
        // Completes the progress bar even if checkGame's loop has not reached 1.
        checkProcess = 1f;

    }
    /// <summary>
    /// Handles the server's version reply. Vers[0], Vers[1] and Vers[2] hold the boot, game and dll
    /// versions with their download paths. Only the first differing level is acted on: a boot
    /// change wins over game and dll, and a server dll version of "0" means no dll update. Each
    /// branch first refuses to go on while the game is running, then reuses a matching file from
    /// the update folder if one is already there.
    /// </summary>
    void CheckUpdate(PackHead pk, string jsondata)
    {
        print("收到包!");
        ConfigSever.GameVerInfo info = JsonPack.GetData<ConfigSever.GameVerInfo>(jsondata);
        // A null header, a null parse result or the timeout marker all end in the retryable
        // netError dialog.
        if (pk == null || info == null || jsondata == HttpManager.timeoutTag)
        {
            if (jump != null)
            {
                jump("netError", "网络故障", "重试", "取消");
            }
            return;
        }
        foreach (ConfigSever.GameVersionInfo item in info.Vers)
        {
            print("版本信息：" + item);
        }
        netVersion = info;
        print("版本信息:" + netVersion.Vers[0].ver + "," + netVersion.Vers[1].ver);
        print("当前信息: " + bootVersion + "," + gameVersion);
        if (netVersion == null)
        {
            if (jump != null)
            {
                jump("netError", "网络故障", "重试", "取消");
            }
            return;
        }
        try
        {
            if (File.Exists(bootOldPath))
            {
                File.Delete(bootOldPath);
            }
        }
        catch (System.Exception ex)
        {
            Debug.Log("存在老的引导程序，删除他!" + ex.ToString());
        }

        if (bootVersion != netVersion.Vers[0].ver)
        {
            if (MultProcess())
            {
                return;
            }
            // If setup.<ver>.exe is already in the update folder, it is moved over bootDownPath
            // and run, skipping the download; a move failure shows a one-button error instead.
            string bootdown = GetBootDownPath(netVersion.Vers[0].ver);
            bool bootisExist = false;
            try
            {
                if (File.Exists(bootdown))
                {
                    File.Move(bootdown, bootDownPath, true);
                    bootisExist = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("检查是否有更新引导程序时出现错误:" + ex.ToString());
                jump("exeNotError", "操作失败，请关闭多余程序后再试!", "确定", null);
                return;
            }
            if (bootisExist)
            {
                Debug.Log("本地已经下载好引导程序，直接使用！");
                StartBoot();
                return;
            }

            Debug.Log("大版本号不一致!" + netVersion.Vers[0].ver + "," + bootVersion);
            // Only the part before the first dot is compared. Local "1.0009" against server
            // "2.0001" sends the user to the website, while "1.0009" against "1.0012" downloads
            // the new boot setup.
            string[] thisArr = bootVersion.Split('.');
            string[] netArr = netVersion.Vers[0].ver.Split('.');
            if (thisArr[0] != netArr[0])
            {
                if (jump != null)
                {
                    jump("UpUp", "请到官网下载最新版本", "去下载", null);
                }
                return;
            }

            UpdateBoot_fun();
        }
        else if (gameVersion != netVersion.Vers[1].ver)
        {
            if (MultProcess())
            {
                return;
            }

            // A cached game.<ver>.tmp is moved to gameDownTmp and unpacked directly in state 5.
            string gamedown = GetGameDownTmp(netVersion.Vers[1].ver);
            bool gameisExist = false;
            try
            {
                if (File.Exists(gamedown))
                {
                    File.Move(gamedown, gameDownTmp, true);
                    gameisExist = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("检查是否有更新游戏程序时出现错误:" + ex.ToString());
                jump("exeNotError", "操作失败，请关闭多余程序后再试!", "确定", null);
                return;
            }
            if (gameisExist)
            {
                state = 5;
                Debug.Log("已经下载好游戏程序，直接更新使用!");
                StartCoroutine(DeCompressTo());
                return;
            }

            Debug.Log("小版本号不一致!" + netVersion.Vers[1].ver);
            UpdateGame_fun();
        }
        else if (dllVersion != netVersion.Vers[2].ver && netVersion.Vers[2].ver != "0")
        {
            if (MultProcess())
            {
                return;
            }

            // A cached dll is moved straight into this process's managed folder, and the game is
            // then started.
            string dlldown = GetDllDownPath(netVersion.Vers[2].ver);
            bool dllisExist = false;
            try
            {
                if (File.Exists(dlldown))
                {
                    string dllpath = GetDllPath(System.Diagnostics.Process.GetCurrentProcess());
                    File.Move(dlldown, dllpath, true);
                    dllisExist = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("检查是否有更新dll出现错误:" + ex.ToString());
                jump("exeNotError", "操作失败，请关闭多余程序后再试!", "确定", null);
                return;
            }
            if (dllisExist)
            {
                Debug.Log("已更新完成dll");
                StartCoroutine(StartGame());
                return;
            }

            Debug.Log("DLL版本号不一致!");
            Update_DLL_fun();
        }
        else
        {
            StartCoroutine(StartGame());
        }
    }

    /// <summary>
    /// Returns true when any process named hjha is running, which is the name of gameFilePath's
    /// executable, and shows the retryable mult dialog; updating therefore waits until the game is
    /// closed.
    /// </summary>
    public bool MultProcess()
    {
        System.Diagnostics.Process[] pros = System.Diagnostics.Process.GetProcessesByName("hjha");
        if (pros != null && pros.Length > 0)
        {
            jump("mult", "发现正在运行游戏,请关闭游戏后重试!", "重试", "取消");
            return true;
        }
        return false;
    }
    public string updatePath
    {
        get
        {
            return currpath + "/update/";
        }
    }
    /// <summary>
    /// Cached downloads are keyed by version; for example, GetBootDownPath("1.0012") gives currpath
    /// + "/update/setup.1.0012.exe". StartGame deletes the whole folder.
    /// </summary>
    public string GetBootDownPath(string ver)
    {
        return updatePath + "setup." + ver + ".exe";
    }
    public string GetGameDownTmp(string ver)
    {
        return updatePath + "game." + ver + ".tmp";
    }
    public string GetDllDownPath(string ver)
    {
        return updatePath + "Assembly-CSharp." + ver + ".dll";
    }
    /// <summary>
    /// Each update starter first sets its state, so a retry from bootScene repeats this download.
    /// It then replaces dld, so the UI reads the new download's progress, and passes every download
    /// path of its version entry to downLoad.
    /// </summary>
    public void UpdateBoot_fun()
    {
        state = 2;
        dld = new downLoad();
        StartCoroutine(dld.DownLoad(netVersion.Vers[0].downLoadPath.ToArray(), DownBootOver));
    }
    public void UpdateGame_fun()
    {
        state = 4;
        dld = new downLoad();
        StartCoroutine(dld.DownLoad(netVersion.Vers[1].downLoadPath.ToArray(), DownGameOver));
    }
    public void Update_DLL_fun()
    {
        state = 8;
        dld = new downLoad();
        StartCoroutine(dld.DownLoad(netVersion.Vers[2].downLoadPath.ToArray(), DownDllOver));
    }
    /// <summary>
    /// Last downloaded bytes, kept so a retry in state 7 or 5 saves them again without downloading.
    /// </summary>
    byte[] data_tmp;
    void DownBootOver(byte[] data)
    {
        // A null result means the download failed; the state stays 2, so a retry downloads again.
        if (data == null)
        {
            if (jump != null)
            {
                jump("netError", "网络故障", "重试", "取消");
            }
            return;
        }
        state = 7;
        data_tmp = data;
        SaveBoot();
    }
    public void SaveBoot()
    {
        SaveBoot(data_tmp);
    }
    void SaveBoot(byte[] data)
    {
        // On a failed save, SaveFile has already shown the error and the state stays 7.
        if (!SaveFile(data, bootDownPath))
        {
            return;
        }
        state = 3;
        reStartProcess = 1f;
        StartBoot();
        return;
    }
    /// <summary>
    /// Runs the boot setup and ends this process at once; nothing after this call executes.
    /// </summary>
    void StartBoot()
    {
        System.Diagnostics.Process.Start(bootDownPath);
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }
    IEnumerator UpdateReStartProcess()
    {
        reStartProcess = 0;
        while (reStartProcess < 1)
        {
            yield return new WaitForSeconds(0.05f);
            reStartProcess += 0.05f;
        }
    }
    void DownGameOver(byte[] data)
    {
        if (data == null)
        {
            if (jump != null)
            {
                jump("netError", "网络故障", "重试", "取消");
            }
            return;
        }
        state = 5;
        data_tmp = data;
        SaveGame();
    }
    void DownDllOver(byte[] data)
    {
        if (data == null)
        {
            if (jump != null)
            {
                jump("netError", "网络故障", "重试", "取消");
            }
            return;
        }
        SaveDll(data);
    }
    /// <summary>
    /// Follows the Unity player layout &lt;ProcessName&gt;_Data/Managed next to the executable.
    /// </summary>
    string GetDllPath(System.Diagnostics.Process pro)
    {
        return currpath + "/" + pro.ProcessName + "_Data/Managed/Assembly-CSharp.dll";
    }
    /// <summary>
    /// Writes the new dll, records its version in slot 2, then launches nowBootPath and kills this
    /// process, so the replaced assembly loads on the next start.
    /// </summary>
    void SaveDll(byte[] data)
    {
        System.Diagnostics.Process currPro = System.Diagnostics.Process.GetCurrentProcess();
        string dllpath = GetDllPath(currPro);
        if (!SaveFile(data, dllpath))
        {
            return;
        }
        SaveVersion(2, netVersion.Vers[2].ver);
        System.Diagnostics.Process.Start(nowBootPath);
        currPro.Kill();
    }
    public void SaveGame()
    {
        StartCoroutine(SaveGame(data_tmp));
    }
    /// <summary>
    /// Stops when SaveFile fails and leaves state 5, so a retry calls SaveGame again with data_tmp.
    /// </summary>
    IEnumerator SaveGame(byte[] data)
    {
        if (!SaveFile(data, gameDownTmp))
        {
            yield break;
        }
        yield return DeCompressTo();
    }
    /// <summary>
    /// Shared by fresh downloads and cached archives. The game version is written only after
    /// Compress finishes unpacking, so an interrupted unpack leaves the old version recorded and
    /// the next check repeats the update.
    /// </summary>
    IEnumerator DeCompressTo()
    {
        yield return (Compress.DeCompressTo(gameDownTmp));
        if (File.Exists(gameDownTmp))
        {
            File.Delete(gameDownTmp);
        }
        SaveVersion(1, netVersion.Vers[1].ver);
        yield return (StartGame());
    }
    /// <summary>
    /// style picks the slot to change: 0 boot, 1 game, 2 dll. The other two keep their in-memory
    /// values, and null ones are written as empty lines. Example: SaveVersion(1, "7") with boot
    /// "1.0009" and dll "3" writes 1.0009, 7 and 3 on three CRLF-separated lines.
    /// </summary>
    void SaveVersion(int style,string ver)
    {
        string[] savever = new string[] { bootVersion, gameVersion, dllVersion };
        savever[style] = ver;
        using (FileStream verPath = new FileStream(gameVer, FileMode.Create, FileAccess.Write))
        {
            string verStr = string.Empty;
            for (int i = 0; i < savever.Length; i++)
            {
                verStr += savever[i];
                if (i + 1 < savever.Length)
                {
                    verStr += "\r\n";
                }
            }
            print("保存路径:" + verStr);
            byte[] verData = Encoding.UTF8.GetBytes(verStr);

            verPath.Write(verData, 0, verData.Length);
            verPath.Close();
            verPath.Dispose();
        }
    }
    /// <summary>
    /// Writes data to path + ".tmp" in chunks of oneWrite bytes, then replaces path with that file,
    /// so path changes only after every byte is written. Example: 4,500,000 bytes are written as
    /// 2,000,000, 2,000,000 and 500,000. Empty data produces an empty file. Any exception shows the
    /// one-button save-failed dialog and returns false, which every caller treats as a stop.
    /// </summary>
    bool SaveFile(byte[] data, string path)
    {
        try
        {
            using (FileStream fs = new FileStream(path + ".tmp", FileMode.Create, FileAccess.ReadWrite))
            {
                int startPoint = 0;
                int readlen = oneWrite;
                bool isRun = true;
                while (isRun)
                {
                    // The last chunk is whatever remains, and it also ends the loop, so the loop
                    // always runs at least once.
                    if (startPoint + oneWrite > data.Length)
                    {
                        readlen = data.Length - startPoint;
                        isRun = false;
                        print("写入完毕!" + readlen);
                    }
                    fs.Write(data, startPoint, readlen);
                    startPoint += readlen;
                    print("写文件:" + startPoint);
                }
                print("前面报错aaaax");
                fs.Close();
                fs.Dispose();
            }
            print("前面报错xxx");
            // File.Move without overwrite needs the old target gone first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(path + ".tmp", path);
            return true;
        }
        catch (System.Exception ex)
        {
            jump("exeNotError", "保存失败!", "退出", null);
            Debug.LogError("保存失败!" + ex.ToString() + "," + path);
        }
        return false;
    }
    /// <summary>
    /// State 6 shows the launch message. If the game executable is missing, the game version is set
    /// to -1 so it differs from the server's on the next check, and the user is asked to restart.
    /// Otherwise the game starts with -popupwindow, the update folder is removed, and this launcher
    /// ends itself half a second later.
    /// </summary>
    IEnumerator StartGame()
    {
        state = 6;
        yield return new WaitForSeconds(0.5f);
        if (File.Exists(gameFilePath))
        {
            System.Diagnostics.Process.Start(gameFilePath, "-popupwindow");
        }
        else
        {
            SaveVersion(1, "-1");
            if (jump != null)
            {
                jump("exeNotError", "重启完成安装", "确定", null);
            }
            yield break;
        }

        DelUpdate();
        yield return new WaitForSeconds(0.5f);
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }
    void DelUpdate()
    {
        try
        {
            if (Directory.Exists(updatePath))
            {
                Directory.Delete(updatePath, true);
            }
        }
        catch (Exception ex)
        {
            Debug.Log("删除更新文件时出现错误!" + ex.ToString());
        }
    }
    /// <summary>
    /// Bytes per Write call in SaveFile.
    /// </summary>
    const int oneWrite = 2000000;
    public ConfigSever.GameVerInfo netVersion { get; set; }
    public string bootVersion { get; set; }
    public string dllVersion { get; set; }
    public string gameVersion { get; set; }
    /// <summary>
    /// Step number that bootScene reads for display and retry: 1 checking, 2 boot download, 7
    /// saving boot, 3 restarting, 4 game download, 5 unpacking, 8 dll download, 6 starting the
    /// game.
    /// </summary>
    public int state
    {
        get;
        set;
    }
    static string m_Path = null;
}
