/*
 * Holds one manifest line for a single file: its key, its size in bytes and its hash. The line is
 * read and written as "key,size,hash", so Parse and ToString round-trip.
 */
using UnityEngine;
using System;

public class UpdateFileEntry
{
    public string Key { get; set; }
    public long FileSize { get; set; }
    public string Hash { get; set; }

    public static UpdateFileEntry Parse(string s)
    {
        // Null or empty input yields null instead of an entry.
        if (string.IsNullOrEmpty(s)) return null;
        UpdateFileEntry entry = new UpdateFileEntry();
        string[] ss = s.Split(',');
        entry.Key = ss[0];
        entry.FileSize = Convert.ToInt64(ss[1]);
        entry.Hash = ss[2];
        return entry;
    }

    public override string ToString()
    {
        return string.Format("{0},{1},{2}", Key, FileSize, Hash);
    }
}
