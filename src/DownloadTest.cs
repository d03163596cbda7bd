/*
 * Unity component that, on Start, fetches one URL with UnityWebRequest in a coroutine. If the
 * request fails it logs the error; otherwise it logs the body as text, logs every byte, and writes
 * the raw bytes to a fixed local path.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.IO;

public class DownloadTest : MonoBehaviour {
    // Use this for initialization
    void Start () {
        StartCoroutine(GetText());
    }

    IEnumerator GetText()
    {
        using (UnityWebRequest www = UnityWebRequest.Get(""))
        {
            // Yielding on Send resumes the coroutine only after the request has finished.
            yield return www.Send();

            if (www.isError)
            {
                Debug.Log(www.error);
            }
            else
            {
                // Show results as text
                Debug.Log(www.downloadHandler.text);
                var bts =www.downloadHandler.data;
                foreach (var item in bts)
                {
                    Debug.Log(item);
                }
                string path = @"D:\My Documents\桌面\ellaza_new_bootloader\ellaza_new_bootloader\Assets";
                
                File.WriteAllBytes(path,bts);
            }
        }
    }
}
