/*
 * Writes timestamped lines tagged LOG, WARNING or ERROR to log.txt under the persistent data path.
 * Each write opens the writer lazily if needed, and it is reused until Close. Every public entry
 * point first checks the level against Unity's default logger, whose enabled flag and filter the
 * properties expose. UnityMessageReceived takes a Unity log message with its stack trace and
 * routes it to the matching tag by type.
 */
using UnityEngine;
using System;
using System.IO;

public static class Log
{
    private static StreamWriter sw;
    
    public static void Open()
    {
        if (sw == null)
            sw = new StreamWriter(Application.persistentDataPath + "/log.txt");
    }

    public static void Close()
    {
        if(sw != null)
        {
            sw.Close();
            sw = null;
        }
    }

    public static void Flush()
    {
        // The writer buffers lines; without Flush or Close, recent entries may not yet be on disk.
        if (sw != null)
            sw.Flush();
    }
    
    public static bool logEnabled
    {
        get { return Debug.logger.logEnabled; }
        set { Debug.logger.logEnabled = value; }
    }

    public static LogType filterLogType
    {
        get { return Debug.logger.filterLogType; }
        set { Debug.logger.filterLogType = value; }
    }

    public static bool IsLogTypeAllowed(LogType logType)
    {
        return Debug.logger.IsLogTypeAllowed(logType);
    }

    public static void UnityMessageReceived(string condition, string stackTrace, LogType type)
    {
        if (!IsLogTypeAllowed(type))
        {
            return;
        }

        string msg = string.Format("{0}\n{1}", condition, stackTrace);
        switch(type)
        {
            //Log
            case LogType.Log:
                WriteLog(msg);
                break;
            
            //Warning
            case LogType.Assert:
            // Asserts are written with the warning tag.
            case LogType.Warning:
                WriteWarning(msg);
                break;
            
            //Error
            case LogType.Error:
            case LogType.Exception:
                WriteError(msg);
                break;
        }
    }

    public static string Now()
    {
        return DateTime.Now.ToString("yyy-MM-dd HH:mm:ss fff");
    }

    public static void Print(string msg, bool debug = false)
    {
        if (!IsLogTypeAllowed(LogType.Log))
        {
            return;
        }

        // With debug set, the message goes to the Unity console instead of the file.
        if (debug)
        {
            Debug.Log(msg);
        }
        else
        {
            WriteLog(msg);
        }
    }

    private static void WriteLog(string msg)
    {
        Open();
        sw.WriteLine("[LOG][" + Log.Now() + "]  " + msg);
    }

	public static void Warning(string msg)
	{
        if (!IsLogTypeAllowed(LogType.Warning))
        {
            return;
        }

        WriteWarning(msg);
	}

    private static void WriteWarning(string msg)
    {
        Open();
        sw.WriteLine("[WARNING][" + Log.Now() + "]  " + msg);
    }
	
	public static void Error(string msg)
	{
        if (!IsLogTypeAllowed(LogType.Error))
        {
            return;
        }

        WriteError(msg);
	}

    private static void WriteError(string msg)
    {
        Open();
        sw.WriteLine("[ERROR][" + Log.Now() + "]  " + msg);
    }
}
