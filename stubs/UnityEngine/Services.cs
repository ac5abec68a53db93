// Stand-in for the Unity engine (UnityEngine.dll), not the engine itself: Application, Debug and its
// logger, PlayerPrefs kept in a file, and WWW over HTTP or from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// From the least to the most severe.
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Unity numbers these Error 0, Assert 1, Warning 2, Log 3, Exception 4. Here they count
        /// from 0 in this order, so a cast to int gives other numbers.
        /// </summary>
        Log,
        Warning,
        Assert,
        Error,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        internal static bool sQuitting;

        /// <summary>
        /// In Unity these paths and the identifier are read-only and come from the platform; here
        /// the host sets them.
        /// </summary>
        public static string streamingAssetsPath { get; set; }
        public static string persistentDataPath { get; set; }
        public static string bundleIdentifier { get; set; }

        public static void Quit()
        {
            sQuitting = true;
        }

        internal static void Reset()
        {
            logMessageReceived = null;
            sQuitting = false;
        }

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            if (logMessageReceived != null)
                logMessageReceived(condition, stackTrace, type);
        }
    }

    public class Logger
    {
        public bool logEnabled = true;
        public LogType filterLogType = LogType.Log;

        /// <summary>
        /// Allows the filter's own type and the more severe ones while logging is on.
        /// </summary>
        public bool IsLogTypeAllowed(LogType logType)
        {
            return logEnabled && logType >= filterLogType;
        }
    }

    public static class Debug
    {
        private static readonly object sLock = new object();
        public static Logger logger = new Logger();

        public static void Log(object message)
        {
            Write(LogType.Log, message, "");
        }

        public static void LogFormat(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message, "");
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message, "");
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        }

        private static void Write(LogType type, object message, string stackTrace)
        {
            if (!logger.IsLogTypeAllowed(type))
                return;
            lock (sLock)
            {
                Console.WriteLine("[{0}] {1}", type, message);
                Application.RaiseLogMessage(Convert.ToString(message), stackTrace, type);
            }
        }
    }

    /// <summary>
    /// Kept in persistentDataPath/PlayerPrefs.txt, a "key=value" line each, written on each change.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> sValues;

        private static string filePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); }
        }

        private static Dictionary<string, string> values
        {
            get
            {
                if (sValues == null)
                {
                    string[] lines = File.Exists(filePath) ? File.ReadAllLines(filePath) : new string[0];
                    sValues = lines.Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
                }
                return sValues;
            }
        }

        internal static void Reset()
        {
            sValues = null;
        }

        public static bool HasKey(string key)
        {
            return values.ContainsKey(key);
        }

        public static string GetString(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            int value;
            // Unity keeps each key's type, so GetInt on a key set by SetString gives the default.
            // Here a stored string that parses as a number is returned.
            return int.TryParse(GetString(key), out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            values[key] = value;
            // Unity writes prefs to disk on quit or on PlayerPrefs.Save; here each change rewrites
            // the file at once.
            Save();
        }

        public static void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }

        public static void DeleteKey(string key)
        {
            values.Remove(key);
            Save();
        }

        private static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(filePath, values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    /// <summary>
    /// Loads on a background thread: "http://" by GET, a plain path or "file://" from disk.
    /// </summary>
    public class WWW : IDisposable
    {
        private volatile bool mDone;
        private long mLoaded;
        private long mLength = -1;

        public WWW(string url)
        {
            this.url = url;
            bytes = new byte[0];
            new Thread(Load) { IsBackground = true }.Start();
        }

        public string url { get; private set; }
        public byte[] bytes { get; private set; }
        public string error { get; private set; }

        public bool isDone
        {
            get { return mDone; }
        }

        public float progress
        {
            get { return mDone ? 1f : mLength > 0 ? (float)mLoaded / mLength : 0f; }
        }

        private void Load()
        {
            try
            {
                if (url.StartsWith("http://"))
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Proxy = null;
                    using (WebResponse response = request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        mLength = response.ContentLength;
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            memory.Write(buffer, 0, read);
                            mLoaded += read;
                        }
                        bytes = memory.ToArray();
                    }
                }
                else
                {
                    bytes = File.ReadAllBytes(url.StartsWith("file://") ? url.Substring(7) : url);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                HttpWebResponse response = (HttpWebResponse)e.Response;
                error = (int)response.StatusCode + " " + response.StatusDescription;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            mDone = true;
        }

        /// <summary>
        /// Unity's Dispose aborts a running download; here the load thread goes on.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
