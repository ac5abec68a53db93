/*
 * Holds a three-part version number plus a build time stamp, converts it to and from text,
 * streams, files and PlayerPrefs, and compares versions. The short text form is a.b.c, and the
 * full form adds the time stamp as a fourth dot-separated part. Streams and files carry the short
 * form on the first line and the time stamp on the second, while PlayerPrefs holds the full form
 * in one string. Equality and ordering use all four parts, and compatibility uses only the first
 * two.
 */
using System.IO;
using UnityEngine;
using System;

public class GameVersion : IEquatable<GameVersion>
{
    public int mainVersion;
    public int minorVersion;
    public int publishedVersion;
    /// <summary>
    /// Defaults to the moment the object is created, so a parsed version without a time line keeps
    /// that creation time.
    /// </summary>
    public DateTime buildTime = DateTime.Now;

    public GameVersion(int mainVer, int minorVer, int publishedVer, string buildTimeStr = null)
    {
        mainVersion = mainVer;
        minorVersion = minorVer;
        publishedVersion = publishedVer;
        if (!string.IsNullOrEmpty(buildTimeStr)) {
            buildTimeString = buildTimeStr;
        }
    }

    public GameVersion()
    {
    }

    /// <summary>
    /// The text form is twelve digits, from year to minute, so seconds and smaller parts of
    /// buildTime are lost on a round trip. Because the setter passes buildTime as TryParseExact's
    /// out argument, non-matching text sets it to DateTime.MinValue.
    /// </summary>
    public string buildTimeString
    {
        get
        {
            return buildTime.ToString("yyyyMMddHHmm");
        }

        set
        {
            DateTime.TryParseExact(value, "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out buildTime);
        }
    }

    public string ToShortString()
    {
        return string.Format("{0}.{1}.{2}", mainVersion, minorVersion, publishedVersion);
    }

    public override string ToString()
    {
        return string.Format("{0}.{1}.{2}.{3}", mainVersion, minorVersion, publishedVersion, buildTimeString);
    }

    /// <summary>
    /// Input "1.2.3" sets the fields to 1, 2 and 3. Fewer than three parts leaves every field
    /// unchanged, and extra parts are ignored. Convert.ToInt32 throws on a non-numeric part after
    /// any earlier fields have already been assigned.
    /// </summary>
    public void FromShortString(string s)
    {
        string[] ss = s.Split(new []{ '.' });
        if (ss.Length < 3) return;

        mainVersion = Convert.ToInt32(ss[0]);
        minorVersion = Convert.ToInt32(ss[1]);
        publishedVersion = Convert.ToInt32(ss[2]);
    }

    public void FromString(string s)
    {
        string[] ss = s.Split(new []{ '.' });
        if (ss.Length < 4) return;

        mainVersion = Convert.ToInt32(ss[0]);
        minorVersion = Convert.ToInt32(ss[1]);
        publishedVersion = Convert.ToInt32(ss[2]);
        buildTimeString = ss[3];
    }

    /// <summary>
    /// Missing or empty lines leave the defaults in place: 0.0.0 and the creation time. Closing the
    /// reader also closes the given stream.
    /// </summary>
    public static GameVersion Parse(Stream stream) {
        StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8);
        GameVersion version = new GameVersion();
        string str = sr.ReadLine();
        if (!string.IsNullOrEmpty(str)) {
            version.FromShortString(str);
        }
        str = sr.ReadLine();
        if (!string.IsNullOrEmpty(str)) {
            version.buildTimeString = str;
        }

        sr.Close();
        return version;
    }

    public static GameVersion Parse(byte[] bytes) {
        var stream = new MemoryStream(bytes);
        var gameVersion = Parse(stream);
        stream.Close();
        return gameVersion;
    }

    /// <summary>
    /// Returns null instead of throwing when the file does not exist.
    /// </summary>
    public static GameVersion Parse(string filePath) {
        if (!File.Exists(filePath)) return null;

        using (FileStream fs = new FileStream(filePath, FileMode.Open)) {
            return Parse(fs);
        }
    }

    public static GameVersion LoadFromPlayerPrefs()
    {
        return LoadFromPlayerPrefs(FirstPlayerPrefKeys.GameVersion);
    }

    /// <summary>
    /// Returns null when the key was never saved. Otherwise it reads the four-part string that
    /// SaveToPlayerPrefs writes.
    /// </summary>
    public static GameVersion LoadFromPlayerPrefs(string prefKey)
    {
        if (!PlayerPrefs.HasKey(prefKey)) return null;

        GameVersion version = new GameVersion();
        string str = PlayerPrefs.GetString(prefKey);
        version.FromString(str);
        return version;
    }

    public void SaveToPlayerPrefs()
    {
        SaveToPlayerPrefs(FirstPlayerPrefKeys.GameVersion);
    }

    public void SaveToPlayerPrefs(string prefKey)
    {
        PlayerPrefs.SetString(prefKey, ToString());
    }

    /// <summary>
    /// Writes the two-line layout that Parse(Stream) reads back. Closing the writer flushes and
    /// closes the given stream.
    /// </summary>
    public void SaveTo(Stream stream) {
        StreamWriter sw = new StreamWriter(stream, System.Text.Encoding.UTF8);
        sw.WriteLine(ToShortString());
        sw.WriteLine(buildTimeString);
        sw.Close();
    }

    public void SaveTo(string filePath) {
        FileStream fs = new FileStream(filePath, FileMode.Create);
        SaveTo(fs);
        fs.Close();
    }

    public override bool Equals(object obj)
    {
        if (obj is GameVersion) {
            return Equals(obj as GameVersion);
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Shifting minor and published into higher bits keeps 1.2.0 and 2.1.0 apart, giving 513
        // and 258 before the time hash is mixed in. A plain XOR would give 3 for both.
        return mainVersion ^ (minorVersion << 8) ^ (publishedVersion << 16) ^ buildTime.GetHashCode();
    }

    public bool Equals(GameVersion other)
    {
        if(ReferenceEquals(other, null)) 
            return ReferenceEquals(this, null);

        return mainVersion==other.mainVersion 
            && minorVersion == other.minorVersion 
            && publishedVersion == other.publishedVersion
            && buildTime == other.buildTime;
    }

    /// <summary>
    /// Matches on main and minor only, so 1.2.7 is compatible with 1.2.0 but not with 1.3.0.
    /// </summary>
    public bool IsCompatiblyWith(GameVersion targetVersion) {
        return mainVersion == targetVersion.mainVersion && minorVersion == targetVersion.minorVersion;
    }

    public static bool operator==(GameVersion lhs, GameVersion rhs)
    {
        if (ReferenceEquals(lhs, null))
            return ReferenceEquals(rhs, null);

        return lhs.Equals(rhs);
    }

    public static bool operator!=(GameVersion lhs, GameVersion rhs)
    {
        return !(lhs == rhs);
    }

    /// <summary>
    /// Compares main, then minor, then published, then build time, and stops at the first part that
    /// differs. For example, 1.2.9 is less than 1.3.0 because minor decides first. Equal versions
    /// give false.
    /// </summary>
    public static bool operator<(GameVersion lhs, GameVersion rhs)
    {
        if (lhs.mainVersion < rhs.mainVersion) return true;
        if (lhs.mainVersion > rhs.mainVersion) return false;

        if (lhs.minorVersion < rhs.minorVersion) return true;
        if (lhs.minorVersion > rhs.minorVersion) return false;

        if (lhs.publishedVersion < rhs.publishedVersion) return true;
        if (lhs.publishedVersion > rhs.publishedVersion) return false;

        if (lhs.buildTime < rhs.buildTime) return true;
        if (lhs.buildTime > rhs.buildTime) return false;
        return false;
    }

    public static bool operator<=(GameVersion lhs, GameVersion rhs)
    {
        return lhs == rhs || lhs < rhs;
    }

    /// <summary>
    /// Greater-or-equal is built on less-than and greater-than on less-or-equal, so all four
    /// operators follow the same part-by-part order.
    /// </summary>
    public static bool operator>=(GameVersion lhs, GameVersion rhs)
    {
        return !(lhs < rhs);
    }

    public static bool operator>(GameVersion lhs, GameVersion rhs)
    {
        return !(lhs <= rhs);
    }
}
