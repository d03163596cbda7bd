/*
 * Downloads one file inside a Unity coroutine by trying a list of URLs in turn, and exposes
 * progress figures for display. DownLoad first estimates the total size from early progress. It
 * then polls progress every 0.1 seconds into lastProcess and nowProcess, from which speed, sizes
 * and remaining time are derived. ToString renders these figures, using Format's scaling by 1024.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
public class downLoad
{
    /// <summary>
    /// 最大的文件大小
    /// </summary>
    public double downLoadmaxSize { get; protected set; }
    /// <summary>
    /// 上一次更新的进度
    /// </summary>
    private double lastProcess { get; set; }
    /// <summary>
    /// 当前进度
    /// </summary>
    public double nowProcess { get; protected set; }
    /// <summary>
    /// 下载速度
    /// </summary>
    public double speed { get{ return (nowProcess-lastProcess)*downLoadmaxSize/0.1f; } }
    /// <summary>
    /// 当前下载的进度
    /// </summary>
    public double nowDownLoadSize { get { return nowProcess * downLoadmaxSize; } }
    /// <summary>
    /// 剩下的尺寸
    /// </summary>
    public double leftSize { get { return downLoadmaxSize-nowDownLoadSize; } }
    /// <summary>
    /// 剩下的时间
    /// </summary>
    public double leftTime { get { return leftSize/speed; } }
    /// <summary>
    /// 下载耗费的时间
    /// </summary>
    public double downTime { get;private set; }
    /// <summary>
    /// 下载文件
    /// </summary>
    /// <param name="urls"></param>
    public IEnumerator DownLoad(string [] urls,Action<byte[]> downOver)
    {
        int idx = 0;
        // Set once, so downTime counts from the first URL and includes failed attempts.
        float lastTime = Time.realtimeSinceStartup;
        while (idx<urls.Length)
        {
            // The date appended as a query string makes the URL change from day to day.
            using (UnityWebRequest request = UnityWebRequest.Get(urls[idx] + "?" + DateTime.Now.ToShortDateString()))
            {
                Debug.Log("下载路径:" + urls[idx]);
                request.Send();
                int count = 0;
                downLoadmaxSize = 0;
                // Polls once a second, at most four times (count 1 to 4), to estimate the total
                // size as downloadedBytes / progress, e.g. 2000 bytes at 0.25 gives 8000.
                do
                {
                    Debug.Log("为什么不执行!!!!!!!!!");
                    yield return new WaitForSeconds(1);
                    float progress =request.downloadProgress;
                    Debug.Log("下载的大小" + request.downloadProgress);
                    if (progress > 0)
                    {
                        downLoadmaxSize = (double)request.downloadedBytes / progress;

                        Debug.Log("下载的大小:" + downLoadmaxSize);
                    }
                    count++;
                    //这种情况就是超时
                } while (downLoadmaxSize.Equals(0) && count <= 3);
                // A size still at zero after four polls counts as a timeout; leaving through
                // continue disposes this request and tries the next URL.
                if (downLoadmaxSize.Equals(0))
                {
                    idx++;
                    continue;
                }
                while (!request.isDone)
                {
                    downTime = Time.realtimeSinceStartup - lastTime;
                    Debug.Log("下载时间:" + downTime);
                    // Moving nowProcess into lastProcess before reading the new value gives speed
                    // its change over one 0.1 s step: 0.30 to 0.32 of 8000 bytes is 0.02 × 8000 /
                    // 0.1 = 1600 B/s. leftTime divides by this speed, so a step with no progress
                    // gives an infinite or NaN value.
                    lastProcess = nowProcess;
                    nowProcess = request.downloadProgress;
                    Debug.Log("当前进度:" + nowProcess);
                    yield return new WaitForSeconds(0.1f);
                }
                // An error, or an HTTP status of 400 or above, moves on to the next URL; success
                // hands the bytes to downOver and stops.
                if (request.isError || request.responseCode >= 400)
                {
                    idx++;
                    Debug.Log(request.error);
                }
                else
                {
                    if (downOver != null)
                    {
                        downOver(request.downloadHandler.data);
                    }
                    yield break;
                }
            }
        }
        // Reached only when every URL has failed; downOver then receives null.
        if (downOver != null)
        {
            downOver(null);
        }
    }
    private string Format(double bt)
    {
        if (bt <= 1)
        {
            return bt.ToString("F2") + "B";
        }
        int destIdx = 0;
        double tmp = bt;
        string[] str = { "B", "KB", "MB", "GB", "T" };
        // Divides by 1024 while the value exceeds 1, keeping the last value above 1: 1536 becomes
        // 1.5 after one step and about 0.0015 after two, so the result is "1.50KB". Values of 1 or
        // less return early with "B".
        while (tmp > 1 && destIdx < str.Length)
        {
            Debug.Log("大小:" + tmp);
            bt = tmp;
            tmp = bt / 1024;
            destIdx++;
        }
        return bt.ToString("f2") + str[destIdx - 1];
    }
    /// <summary>
    /// 打印数据
    /// </summary>
    /// <param name="format">
    /// 数据分为下面几种
    /// speed 速度
    /// maxSize 下载量 文件大小
    /// nowSize 当前下载量
    /// leftSize 剩下下载量
    /// leftTime 预计下载的时间
    /// doTime 已经耗费的时间
    /// </param>
    /// <returns></returns>
    public string ToString(string format)
    {
        // Unknown keys return an empty string; leftTime and doTime are shown in seconds without
        // unit scaling.
        switch (format)
        {
            case "speed":
                return Format(speed) + "/s";
            case "maxSize":
                return Format(downLoadmaxSize);
            case "nowSize":
                return Format(nowDownLoadSize);
            case "leftSize":
                return Format(leftSize);
            case "leftTime":
                return leftTime.ToString("f2")+"s";
            case "doTime":
                return downTime.ToString("f2")+"s";
            default:
                return string.Empty;
        }
    }
}
