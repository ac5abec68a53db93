/*
 * Builds the paths and URLs for the three places update data is kept: the StreamingAssets folder
 * of the installed package, the remote server, and the persistent data folder that updates are
 * written to. Remote files that can change get a tick-based query parameter, so each request URL
 * is different.
 */
using UnityEngine;
using System;

public static class HotUpdateURLs
{
    /// <summary>
    /// Stored in PlayerPrefs as 1 or 0, and reads as true when it was never set.
    /// </summary>
    public static bool FenvaTec
    {
        get
        {
            return PlayerPrefs.GetInt("FenvaTec", 1) != 0;
        }

        set
        {
            PlayerPrefs.SetInt("FenvaTec", value ? 1 : 0);
        }
    }

    /// <summary>
    /// Uses the HOTUPDATE_CDN_URL environment variable when it is set, otherwise a built-in
    /// default. branchFolder is appended with no separator, so the base must end with a slash.
    /// </summary>
    public static string cdnServerURL
    {
        get
        {
            // 这里设置Cdn地址
            return (Environment.GetEnvironmentVariable("HOTUPDATE_CDN_URL") ?? "http://203.0.113.10:8081/") + branchFolder;
        }
    }

    public static string branchFolder{
        get{
            return "hotupdate_branch";
        }
    }

    public static string platformFolder
    {
        get
        {
            return "Android";
        }
    }

    public static string wwwStreamingAssetsPath
    {
        get
        {
            return Application.streamingAssetsPath;
        }
    }

    /// <summary>
    /// For "version.bytes" this gives the server URL followed by
    /// /_AssetBundles/Android/version.bytes.
    /// </summary>
    public static string GetFullResourcePath(string relativePath)
    {
        return string.Format("{0}/_AssetBundles/{1}/{2}", cdnServerURL, platformFolder, relativePath);
    }

    /// <summary>
    /// Only spaces are escaped, as %20. For example, "a b" with the arguments "x=1" and "y=2"
    /// becomes "a%20b?x=1&amp;y=2".
    /// </summary>
    public static string EncodeURL(string path, params string[] args)
    {
        path = path.Replace(" ", "%20");
        if (args.Length > 0)
        {
            path = string.Format("{0}?{1}", path, string.Join("&", args));
        }
        return path;
    }

    /// <summary>
    /// The time's tick count becomes a t parameter, so each call with a new time gives a different
    /// URL.
    /// </summary>
    public static string EncodeURL(string path, DateTime time)
    {
        string t = "t=" + time.Ticks;
        return EncodeURL(path, t);
    }

    public static bool ShouldAddTimestampToURL(string url)
    {
        return url.StartsWith("http://");
    }

    public static string originalVersionFilePath
    {
        get {
            return string.Format("{0}/version.bytes", wwwStreamingAssetsPath);
        }
    }

    public static string cdnVersionFilePath
    {
        get {
            // DateTime.Now is read on every access, so each read of this property returns a new
            // URL.
            return EncodeURL(GetFullResourcePath("version.bytes"), DateTime.Now);
        }
    }

    public static string targetVersionFilePath
    {
        get
        {
            return Application.persistentDataPath + "/version.bytes";
        }
    }

    public static string originalManifestFilePath
    {
        get {
            return string.Format("{0}/manifest.bytes", wwwStreamingAssetsPath);
        }
    }

    public static string cdnManifestFilePath
    {
        get
        {
            return EncodeURL(GetFullResourcePath("manifest.bytes"), DateTime.Now);
        }
    }

    public static string targetManifestFilePath {
        get {
            return Application.persistentDataPath + "/manifest.bytes";
        }
    }

    public static string originalAssetBundlesPath
    {
        get
        {
            return string.Format("{0}/AssetBundles", wwwStreamingAssetsPath);
        }
    }

    public static string cdnAssetBundlesPath
    {
        get
        {
            return GetFullResourcePath("AssetBundles");
        }
    }

    public static string targetAssetBundlesPath
    {
        get
        {
            return Application.persistentDataPath + "/AssetBundles";
        }
    }

    /// <summary>
    /// Points to a file named AssetBundles inside the AssetBundles folder.
    /// </summary>
    public static string targetAssetBundleManifestPath
    {
        get
        {
            return targetAssetBundlesPath + "/AssetBundles";
        }
    }

    public static string cdnUpdateContentFilePath {
        get {
            return EncodeURL(GetFullResourcePath("updatecontent.bytes"), DateTime.Now);
        }
    }

    public static string targetAssemblyFilePath
    {
        get
        {
            return targetAssetBundlesPath + "/Assembly-CSharp.bytes";
        }
    }

    public static string originalSignFilePath {
        get {
            return string.Format("{0}/sign.bytes", wwwStreamingAssetsPath);
        }
    }
}
