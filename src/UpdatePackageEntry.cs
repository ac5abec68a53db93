/*
 * Holds one manifest line for a compressed package: its key, download size, uncompressed size and
 * hash, stored as "key,size,uncompressedSize,hash". Parse reads the fields in that order, ToString
 * writes them back the same way, and null or empty input parses to null.
 */
using UnityEngine;
using System;

public class UpdatePackageEntry
{
    public string Key { get; set; }
    public long FileSize { get; set; }
    public long UncompressSize { get; set; }
    public string Hash { get; set; }

    public static UpdatePackageEntry Parse(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        UpdatePackageEntry entry = new UpdatePackageEntry();
        string[] ss = s.Split(',');
        entry.Key = ss[0];
        entry.FileSize = Convert.ToInt64(ss[1]);
        entry.UncompressSize = Convert.ToInt64(ss[2]);
        entry.Hash = ss[3];
        return entry;
    }

    public override string ToString()
    {
        return string.Format("{0},{1},{2},{3}", Key, FileSize, UncompressSize, Hash);
    }
}
