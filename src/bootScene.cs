/*
 * Drives the launcher screen for UpdateGame. It mirrors each log message to a log file beside the
 * executable and, on every GUI pass, shows the progress and text for UpdateGame's current state.
 * It also turns UpdateGame's jump calls into a one- or two-button dialog. The dialog's logic key
 * decides what the buttons do, and a retry repeats the step that matches UpdateGame.state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class bootScene : MonoBehaviour
{
    public UpdateGame ug;
    public Text speedTxt;
    public Text downSize;
    public Text stateContext;
    public Image Process;
    public GameObject jumpObj;
    public GameObject[] btns;
    public Text txtContext;
    public Text[] btnTxt;
    public Text[] verText;
    private System.IO.StreamWriter sw;
    public object[] obj;
    private string dots = ".";
    /// <summary>
    /// Resolved through UpdateGame.currpath when this component is created.
    /// </summary>
    string logPath = UpdateGame.currpath + "/bootLog.txt";
    /// <summary>
    /// A log over 1 MiB is deleted. Either way the writer opens with append set to false, so each
    /// run starts the log empty. Assigning ug.jump here, in Awake, makes the dialog available
    /// before UpdateGame's Start begins its check.
    /// </summary>
    void Awake()
    {
        if (System.IO.File.Exists(logPath))
        {
            System.IO.FileInfo fileinfo = new System.IO.FileInfo(logPath);
            if (fileinfo.Length > 1024 * 1024)
            {
                fileinfo.Delete();
            }
        }
        if (!System.IO.File.Exists(logPath))
        {
            System.IO.File.WriteAllText(logPath, " ");
            sw = new System.IO.StreamWriter(logPath, false);
        }
        else
        {
            sw = new System.IO.StreamWriter(logPath, false);
        }
        // The threaded event can fire from worker threads, which is why OnLog locks the writer.
        Application.logMessageReceivedThreaded += OnLog;
        Debug.Log("初始化!");
        ug.jump = Jump;
    }
    void Start()
    {
        verText[0].text = "抵制不良诱惑 拒绝盗版游戏 注意自我保护 谨防上当受骗 适度游戏益脑 沉迷游戏伤身 合理安排时间 享受健康生活";
        verText[1].text = "赣网（2017）3214-011";
        Compress.scene = this;
        StartCoroutine(UpdatePo());
    }
    /// <summary>
    /// Cycles the trailing dots through ".", ".." and "..." once per second for the status text.
    /// </summary>
    IEnumerator UpdatePo()
    {
        while (true)
        {
            yield return new WaitForSeconds(1);
            dots += ".";
            if (dots.Length > 3)
            {
                dots = ".";
            }
        }
    }
    void OnGUI()
    {
        UpdateGUI();
    }
    string logic { get; set; }
    /// <summary>
    /// A null or empty cancel text selects btns[1], labelled through btnTxt[2]; otherwise btns[0]
    /// is used, labelled through btnTxt[0] and btnTxt[1]. Only the chosen button object is active,
    /// and the key is stored for ChongShi and QuXiao.
    /// </summary>
    public void Jump(string logic, string str, string queding, string quxiao)
    {
        int tp = 0;
        if (string.IsNullOrEmpty(quxiao))
        {
            tp = 1;
        }
        jumpObj.SetActive(true);
        for (int i = 0; i < btns.Length; i++)
        {
            btns[i].SetActive(i == tp);
        }
        this.logic = logic;
        txtContext.text = str;
        if (tp == 0)
        {
            btnTxt[0].text = queding;
            btnTxt[1].text = quxiao;
        }
        else
        {
            btnTxt[2].text = queding;
        }
    }
    /// <summary>
    /// Confirm handler. For mult and netError it retries the step of the current state; states 3
    /// and 6 have no entry here and only close the dialog. UpUp opens the download page and quits.
    /// </summary>
    public void ChongShi()
    {
        switch (logic)
        {
            case "mult":
            case "netError":
                switch (ug.state)
                {
                    case 0:
                    case 1:
                        ug.checkGame_fun();
                        break;
                    case 2:
                        ug.UpdateBoot_fun();
                        break;
                    case 7:
                        ug.SaveBoot();
                        break;
                    case 4:
                        ug.UpdateGame_fun();
                        break;
                    case 5:
                        ug.SaveGame();
                        break;
                    case 8:
                        ug.Update_DLL_fun();
                        break;
                }
                break;
            case "UpUp":
                Application.OpenURL("http://www.game-portal.example/down.se");
                Application.Quit();
                break;
            case "exeNotError":
                Application.Quit();
                break;
        }
        jumpObj.SetActive(false);
    }
    /// <summary>
    /// Cancel quits only for the two retryable keys; the one-button dialogs have no cancel button.
    /// </summary>
    public void QuXiao()
    {
        switch (logic)
        {
            case "mult":
            case "netError":
                Application.Quit();
                break;
        }
    }
    /// <summary>
    /// States 2 and 4 read ug.dld, which the same update call creates right after setting the
    /// state. State 8 has no case, so the texts from the previous state stay on screen.
    /// </summary>
    void UpdateGUI()
    {
        switch (ug.state)
        {
            case 0:
            case 1:
                {
                    speedTxt.text = string.Empty;
                    downSize.text = string.Empty;
                    stateContext.text = "正在检测更新" + dots;
                    Debug.Log("检测更新:" + ug.checkProcess);
                    Process.fillAmount = ug.checkProcess;
                }
                break;
            case 2:
            case 4:
                {
                    speedTxt.text = ug.dld.ToString("speed");
                    downSize.text = ug.dld.ToString("nowSize") + "/" + ug.dld.ToString("maxSize");
                    stateContext.text = "正在下载更新" + dots;
                    Debug.Log("下载:" + ug.dld.nowProcess);
                    Process.fillAmount = (float)ug.dld.nowProcess;
                }
                break;
            case 3:
                {
                    Debug.Log("重启");
                    speedTxt.text = "0B";
                    stateContext.text = "正在重新启动" + dots;
                    Process.fillAmount = ug.reStartProcess;

                }
                break;
            case 5:
            case 7:
                {
                    speedTxt.text = string.Empty;
                    downSize.text = string.Empty;
                    stateContext.text = "正在解压安装" + dots;
                    Debug.Log("安装进度:" + ug.setupProcess);
                    Process.fillAmount = ug.setupProcess;
                }
                break;
            case 6:
                {
                    stateContext.text = "正在启动游戏" + dots;
                }
                break;
        }
    }
    /// <summary>
    /// Opens one of four site pages by index; any other value does nothing.
    /// </summary>
    public void JumpWeb(int style)
    {
        switch (style)
        {
            case 0:
                Application.OpenURL("http://www.game-portal.example/hjha1.se");
                break;
            case 1:
                Application.OpenURL("http://www.game-portal.example/join.se");
                break;
            case 2:
                Application.OpenURL("http://www.game-portal.example/pay.se");
                break;
            case 3:
                Application.OpenURL("http://www.game-portal.example/newinfo.se");
                break;

        }
    }
    /// <summary>
    /// Exceptions get their stack trace appended. Every entry is flushed at once, so the log keeps
    /// what was written before UpdateGame kills the process.
    /// </summary>
    private void OnLog(string message, string stacktrace, LogType type)
    {
        lock (sw)
        {
            if (type == LogType.Exception)
                message = message + "," + stacktrace + "\r\n";
            sw.WriteLine(message);
            sw.Flush();
        }
    }
}
