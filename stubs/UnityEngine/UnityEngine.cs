// Stand-in for the Unity engine, not the engine: only the members that the boot scene's scripts call,
// written from those callers, plus the small player loop (Player.cs) that a host needs to run them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Empty here; Unity's Object has a name and an == that reports destroyed objects as null.
    /// </summary>
    public class Object
    {
    }

    public class GameObject : Object
    {
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class MonoBehaviour : Object
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            // Coroutines here belong to no behaviour; Unity stops a behaviour's coroutines when
            // its GameObject is deactivated or destroyed.
            return Player.StartCoroutine(routine);
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;

        public bool isDone { get { return done; } internal set { done = value; } }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class HideInInspector : Attribute
    {
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    /// <summary>Messages go to the log callback and to Player.log in persistentDataPath, as a player's do.</summary>
    public static class Debug
    {
        static StreamWriter playerLog;

        public static void Log(object message)
        {
            Write(message, LogType.Log, string.Empty);
        }

        public static void LogError(object message)
        {
            Write(message, LogType.Error, string.Empty);
        }

        public static void LogError(object message, Object context)
        {
            // context is ignored here; Unity uses it to point at the object in the Editor.
            Write(message, LogType.Error, string.Empty);
        }

        /// <summary>An exception that ended a routine or a call: logged, as Unity does, with its stack trace.</summary>
        internal static void LogException(Exception ex)
        {
            Write(ex.GetType().Name + ": " + ex.Message, LogType.Exception, ex.StackTrace);
        }

        internal static void Write(object message, LogType type, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (typeof(Debug))
            {
                if (playerLog == null)
                {
                    string path = Path.Combine(Application.persistentDataPath, "Player.log");
                    playerLog = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }
                playerLog.WriteLine(type == LogType.Log ? text : type + ": " + text);
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    playerLog.WriteLine(stackTrace);
                }
            }
            Application.Logged(text, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        static string dataPath;

        /// <summary>A folder beside the running program, so that each install folder has its own.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (dataPath == null)
                {
                    // Unity's persistentDataPath lies in a per-user location, not beside the
                    // program.
                    dataPath = Path.Combine(AppContext.BaseDirectory, "persistentData");
                    Directory.CreateDirectory(dataPath);
                }
                return dataPath;
            }
        }

        /// <summary>No browser here: prints the address that would be opened.</summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL " + url);
        }

        public static void Quit()
        {
            Player.quitRequested = true;
        }

        internal static void Logged(string message, string stackTrace, LogType type)
        {
            LogCallback callback = logMessageReceivedThreaded;
            if (callback != null)
            {
                callback(message, stackTrace, type);
            }
        }
    }

    public static class Time
    {
        static readonly DateTime started = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup
        {
            get { return (float)(DateTime.Now - started).TotalSeconds; }
        }
    }

    public static class GUILayout
    {
        /// <summary>What OnGUI drew this frame, for the host to show.</summary>
        public static readonly List<string> labels = new List<string>();

        public static void Label(string text)
        {
            labels.Add(text);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float this[int index]
        {
            // Read-only here; Unity's Vector2 indexer can also be set.
            get { return index == 0 ? x : index == 1 ? y : throw new IndexOutOfRangeException(); }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Vector4 zero
        {
            get { return new Vector4(0f, 0f, 0f, 0f); }
        }

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static Vector4 operator /(Vector4 a, float d)
        {
            return new Vector4(a.x / d, a.y / d, a.z / d, a.w / d);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 size
        {
            get { return new Vector2(width, height); }
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    /// <summary>A sprite: its rect within a texture of textureSize, and its borders (left, bottom, right, top).</summary>
    public class Sprite : Object
    {
        internal readonly Vector2 textureSize;

        /// <summary>
        /// Unity's Sprite has no public constructor; sprites there come from Sprite.Create or from
        /// imported assets.
        /// </summary>
        public Sprite(Vector2 textureSize, Rect rect, Vector4 border)
        {
            this.textureSize = textureSize;
            this.rect = rect;
            this.border = border;
        }

        public Rect rect { get; private set; }

        public Vector4 border { get; private set; }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            Rect r = sprite.rect;
            return UV(sprite, r.x, r.y, r.x + r.width, r.y + r.height);
        }

        public static Vector4 GetInnerUV(Sprite sprite)
        {
            Rect r = sprite.rect;
            Vector4 b = sprite.border;
            return UV(sprite, r.x + b.x, r.y + b.y, r.x + r.width - b.z, r.y + r.height - b.w);
        }

        /// <summary>The sprite fills its rect (nothing was trimmed from it), so it has no padding.</summary>
        public static Vector4 GetPadding(Sprite sprite)
        {
            return Vector4.zero;
        }

        static Vector4 UV(Sprite sprite, float left, float bottom, float right, float top)
        {
            Vector2 t = sprite.textureSize;
            return new Vector4(left / t.x, bottom / t.y, right / t.x, top / t.y);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only here so that the namespace the scripts import exists; they use nothing of it.</summary>
    public static class SceneManager
    {
    }
}
