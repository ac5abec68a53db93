/*
 * Keeps two keyed tables, one of packages and one of files, that describe an update set, and moves
 * them between a UTF-8 text stream and memory. The stream holds a package count line and that many
 * package lines, then a file count line and that many file lines; Parse and SaveTo use the same
 * order. Add methods refuse duplicate keys, while Refresh methods insert or overwrite. GetNewFiles
 * and GetNewPackages compare two manifests by key and hash to list what must be fetched.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class UpdateManifest
{
    /// <summary>
    /// Keyed by entry Key. SaveTo and the GetAll methods emit entries in the dictionary's
    /// enumeration order.
    /// </summary>
    private Dictionary<string, UpdatePackageEntry> mPackages =
        new Dictionary<string, UpdatePackageEntry>();

    private Dictionary<string, UpdateFileEntry> mFiles =
        new Dictionary<string, UpdateFileEntry>();

    /// <summary>
    /// Sum of the compressed download sizes of all packages; zero when there are none.
    /// </summary>
    public long TotalPackageSize
    {
        get
        {
            long size = 0;
            foreach (UpdatePackageEntry package in mPackages.Values)
                size += package.FileSize;
            return size;
        }
    }

    public long TotalPackageUncompressSize
    {
        get
        {
            long size = 0;
            foreach (UpdatePackageEntry package in mPackages.Values)
                size += package.UncompressSize;
            return size;
        }
    }

    public long TotalFileSize
    {
        get
        {
            long size = 0;
            foreach (UpdateFileEntry file in mFiles.Values)
                size += file.FileSize;
            return size;
        }
    }

    public void ClearPackages()
    {
        mPackages.Clear();
    }

    public void ClearFiles()
    {
        mFiles.Clear();
    }

    public UpdatePackageEntry AddPackageEntry(string key, long fileSize, long uncompressSize, string hash)
    {
        // A duplicate key leaves the existing entry untouched, logs a warning and returns null, so
        // callers must treat null as "rejected".
        if (mPackages.ContainsKey(key))
        {
            Debug.LogWarning(string.Format("Package Entry {0} is already exist.", key));
            return null;
        }
        UpdatePackageEntry newEntry = new UpdatePackageEntry();
        newEntry.Key = key;
        newEntry.FileSize = fileSize;
        newEntry.UncompressSize = uncompressSize;
        newEntry.Hash = hash;
        mPackages[key] = newEntry;
        return newEntry;
    }

    public UpdatePackageEntry AddPackageEntry(UpdatePackageEntry newEntry)
    {
        // Same duplicate rule as above. The given object itself is stored, so later changes to it
        // show up in the manifest.
        if (mPackages.ContainsKey(newEntry.Key))
        {
            Debug.LogWarning(string.Format("Package Entry {0} is already exist.", newEntry.Key));
            return null;
        }
        mPackages.Add(newEntry.Key, newEntry);
        return newEntry;
    }

    public UpdatePackageEntry RefreshPackageEntry(string key, long fileSize, long uncompressSize, string hash)
    {
        UpdatePackageEntry entry = null;
        // Upsert: a missing key gets a new entry. An existing entry keeps its object but has its
        // sizes and hash overwritten, so references already handed out see the new values.
        if (!mPackages.TryGetValue(key, out entry))
        {
            entry = new UpdatePackageEntry();
            entry.Key = key;
            mPackages.Add(key, entry);
        }
        entry.FileSize = fileSize;
        entry.UncompressSize = uncompressSize;
        entry.Hash = hash;
        return entry;
    }

    public UpdatePackageEntry RefreshPackageEntry(UpdatePackageEntry newEntry)
    {
        // Copies the fields into the stored entry rather than storing newEntry itself.
        return RefreshPackageEntry(newEntry.Key, newEntry.FileSize, newEntry.UncompressSize, newEntry.Hash);
    }

    public bool RemovePackageEntry(string key)
    {
        return mPackages.Remove(key);
    }

    public UpdateFileEntry AddFileEntry(string key, long fileSize, string hash)
    {
        if (mFiles.ContainsKey(key))
        {
            Debug.LogWarning(string.Format("File Entry {0} is already exist.", key));
            return null;
        }
        UpdateFileEntry newEntry = new UpdateFileEntry();
        newEntry.Key = key;
        newEntry.FileSize = fileSize;
        newEntry.Hash = hash;
        mFiles[key] = newEntry;
        return newEntry;
    }

    public UpdateFileEntry AddFileEntry(UpdateFileEntry newEntry)
    {
        if (mFiles.ContainsKey(newEntry.Key))
        {
            Debug.LogWarning(string.Format("File Entry {0} is already exist.", newEntry.Key));
            return null;
        }
        mFiles.Add(newEntry.Key, newEntry);
        return newEntry;
    }

    public UpdateFileEntry RefreshFileEntry(string key, long fileSize, string hash)
    {
        UpdateFileEntry entry = null;
        // Same upsert as for packages: the stored object is reused and only its size and hash are
        // replaced.
        if (!mFiles.TryGetValue(key, out entry))
        {
            entry = new UpdateFileEntry();
            entry.Key = key;
            mFiles.Add(key, entry);
        }
        entry.FileSize = fileSize;
        entry.Hash = hash;
        return entry;
    }

    public void RefreshFileEntries(UpdateFileEntry[] files)
    {
        // Each element goes through the single-entry upsert, so a later duplicate key in the array
        // overwrites an earlier one.
        for (int i = 0, imax = files.Length; i < imax; ++i)
        {
            RefreshFileEntry(files[i]);
        }
    }

    public void RefreshFileEntries(UpdateManifest otherManifest)
    {
        // Adds or overwrites every file entry from otherManifest; entries that exist only here are
        // kept.
        RefreshFileEntries(otherManifest.GetAllFileEntries());
    }

    public UpdateFileEntry RefreshFileEntry(UpdateFileEntry newEntry)
    {
        return RefreshFileEntry(newEntry.Key, newEntry.FileSize, newEntry.Hash);
    }

    public bool RemoveFileEntry(string key)
    {
        return mFiles.Remove(key);
    }

    public UpdatePackageEntry GetPackageEntry(string key)
    {
        UpdatePackageEntry item;
        // TryGetValue leaves item null when the key is absent, so a miss returns null instead of
        // throwing.
        mPackages.TryGetValue(key, out item);
        return item;
    }

    public UpdateFileEntry GetFileEntry(string key)
    {
        UpdateFileEntry item;
        mFiles.TryGetValue(key, out item);
        return item;
    }

    public bool ContainsPackageEntry(string key)
    {
        return mPackages.ContainsKey(key);
    }

    public bool ContainsFileEntry(string key)
    {
        return mFiles.ContainsKey(key);
    }

    public UpdatePackageEntry[] GetAllPackageEntries()
    {
        // Returns a snapshot array. Later changes to the manifest don't alter it, which lets
        // StripFiles remove entries while walking it.
        UpdatePackageEntry[] entries = new UpdatePackageEntry[mPackages.Count];
        int index = 0;
        foreach (UpdatePackageEntry package in mPackages.Values)
            entries[index++] = package;
        return entries;
    }

    public UpdateFileEntry[] GetAllFileEntries()
    {
        UpdateFileEntry[] entries = new UpdateFileEntry[mFiles.Count];
        int index = 0;
        foreach (UpdateFileEntry file in mFiles.Values)
            entries[index++] = file;
        return entries;
    }

    public void AddAssetbundleFiles(string assetbundleDir, AssetBundleManifest abManifest)
    {
        // The bundle named "AssetBundles" is recorded with an MD5 of its file contents. Every
        // bundle listed by the AssetBundleManifest is recorded with the hash that manifest
        // reports, so the two kinds of hash differ in form. FileInfo.Length throws
        // FileNotFoundException if a file is missing. Add is used, so keys already present are
        // skipped with a warning.
        string key = "AssetBundles";
        string filePath = Path.Combine(assetbundleDir, key);
        FileInfo info = new FileInfo(filePath);
        AddFileEntry(key, info.Length, CalculateFileMD5(filePath));

        string[] bundles = abManifest.GetAllAssetBundles();
        for (int i = 0, imax = bundles.Length; i < imax; ++i)
        {
            key = bundles[i];
            filePath = Path.Combine(assetbundleDir, key);
            info = new FileInfo(filePath);
            AddFileEntry(key, info.Length, abManifest.GetAssetBundleHash(key).ToString());
        }
    }

    public static string CalculateFileMD5(string filePath)
    {
        // Hashes the whole file and returns 32 lowercase hex characters, unlike the uppercase
        // output of HttpFootStep.GetMd5.
        FileStream fileStream = new FileStream(filePath, FileMode.Open);
        MD5 md5 = MD5.Create();
        byte[] md5Hash = md5.ComputeHash(fileStream);
        fileStream.Close();

        StringBuilder sBuilder = new StringBuilder();

        for (int i = 0, imax = md5Hash.Length; i < imax; ++i)
        {
            sBuilder.AppendFormat("{0:x2}", md5Hash[i]);
        }

        return sBuilder.ToString();
    }

    public static UpdateManifest Parse(Stream stream)
    {
        // Reads the package count, then that many package lines, then the file count and that many
        // file lines. For example, the text "1", "a,10,20,h", "0" yields one package and no files.
        // Closing the reader also closes the passed stream.
        StreamReader sr = new StreamReader(stream, Encoding.UTF8);
        UpdateManifest manifest = new UpdateManifest();
        string line = sr.ReadLine();
        int count = Convert.ToInt32(line);
        for (int i = 0; i < count; ++i)
        {
            line = sr.ReadLine();
            manifest.AddPackageEntry(UpdatePackageEntry.Parse(line));
        }
        line = sr.ReadLine();
        count = Convert.ToInt32(line);
        for (int i = 0; i < count; ++i)
        {
            line = sr.ReadLine();
            manifest.AddFileEntry(UpdateFileEntry.Parse(line));
        }
        sr.Close();
        return manifest;
    }

    public static UpdateManifest Parse(string filePath)
    {
        // A missing file gives null. Updater then treats the local manifest as absent and selects
        // everything in the remote one.
        if (!File.Exists(filePath)) return null;

        using (FileStream fs = new FileStream(filePath, FileMode.Open))
        {
            return Parse(fs);
        }
    }

    public static UpdateManifest Parse(byte[] bytes)
    {
        MemoryStream ms = new MemoryStream(bytes);
        UpdateManifest manifest = Parse(ms);
        ms.Close();
        return manifest;
    }


    public void SaveTo(Stream stream)
    {
        // Writes the same layout that Parse reads. Closing the writer flushes it and also closes
        // the passed stream, so the caller cannot use the stream afterwards.
        StreamWriter sw = new StreamWriter(stream, Encoding.UTF8);
        sw.WriteLine(mPackages.Count);
        foreach (UpdatePackageEntry entry in mPackages.Values)
        {
            sw.WriteLine(entry.ToString());
        }
        sw.WriteLine(mFiles.Count);
        foreach (UpdateFileEntry entry in mFiles.Values)
        {
            sw.WriteLine(entry.ToString());
        }
        sw.Close();
    }

    public void SaveTo(string filePath)
    {
        // FileMode.Create truncates an existing file, so the manifest is replaced whole.
        // FileShare.None blocks other opens of the file while it is written.
        FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        SaveTo(fs);
        fs.Close();
    }

    public UpdateFileEntry[] GetNewFiles(UpdateManifest newManifest, bool includeHashDifferentFiles = true)
    {
        return GetNewFiles(this, newManifest, includeHashDifferentFiles);
    }

    public static UpdateFileEntry[] GetNewFiles(UpdateManifest oldManifest, UpdateManifest newManifest, bool includeHashDifferentFiles = true)
    {
        List<UpdateFileEntry> newFileEntries = new List<UpdateFileEntry>();
        foreach (UpdateFileEntry newEntry in newManifest.mFiles.Values)
        {
            UpdateFileEntry old = oldManifest.GetFileEntry(newEntry.Key);
            // A file counts as new when its key is missing from the old manifest, or, with
            // includeHashDifferentFiles set, when the hashes differ. Keys found only in the old
            // manifest are ignored, so deletions never appear. Example: old {a:h1, b:h2} and new
            // {a:h1, b:h3, c:h4} give [b, c] with the flag set and [c] without it.
            if ((old == null) || (includeHashDifferentFiles && (old.Hash != newEntry.Hash)))
            {
                newFileEntries.Add(newEntry);
            }
        }
        return newFileEntries.ToArray();
    }

    public UpdatePackageEntry[] GetNewPackages(UpdateManifest newManifest)
    {
        return GetNewPackages(this, newManifest);
    }

    public static UpdatePackageEntry[] GetNewPackages(UpdateManifest oldManifest, UpdateManifest newManifest)
    {
        List<UpdatePackageEntry> newPackageEntries = new List<UpdatePackageEntry>();
        foreach (UpdatePackageEntry newEntry in newManifest.mPackages.Values)
        {
            UpdatePackageEntry old = oldManifest.GetPackageEntry(newEntry.Key);
            // Packages always compare the hash as well as presence; there is no flag to skip the
            // hash check.
            if ((old == null) || (old.Hash != newEntry.Hash))
            {
                newPackageEntries.Add(newEntry);
            }
        }
        return newPackageEntries.ToArray();
    }

    public static bool IsAnyFileNew(UpdateManifest oldManifest, UpdateManifest newManifest)
    {
        // Stops at the first missing key or hash mismatch. The answer matches GetNewFiles with
        // hash comparison returning a non-empty array, without building that array.
        foreach (UpdateFileEntry newEntry in newManifest.mFiles.Values)
        {
            UpdateFileEntry old = oldManifest.GetFileEntry(newEntry.Key);
            if ((old == null) || ((old.Hash != newEntry.Hash)))
            {
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Sums FileSize, which for packages is the compressed size. An empty array gives 0.
    /// </summary>
    public static long CalculatePackagesSize(UpdatePackageEntry[] packages)
    {
        long totalSize = 0;
        for (int i = 0, imax = packages.Length; i < imax; ++i)
        {
            totalSize += packages[i].FileSize;
        }
        return totalSize;
    }

    public static long CalculateFilesSize(UpdateFileEntry[] files)
    {
        long totalSize = 0;
        for (int i = 0, imax = files.Length; i < imax; ++i)
        {
            totalSize += files[i].FileSize;
        }
        return totalSize;
    }

    public static void StripFiles(UpdateManifest source, List<string> stripReference, bool stripExist = false)
    {
        UpdateFileEntry[] files = source.GetAllFileEntries();
        for (int i = 0, imax = files.Length; i < imax; ++i)
        {
            UpdateFileEntry file = files[i];
            // With stripExist false the list is a keep-list, and every file not in it is removed;
            // with true it is a remove-list. Example: files {a, b, c} and list [a]: false leaves
            // {a}, true leaves {b, c}. List.Contains is linear, so the cost grows with files times
            // list length.
            bool needRemove = stripExist ? stripReference.Contains(file.Key) : !stripReference.Contains(file.Key);
            if (needRemove)
            {
                source.RemoveFileEntry(file.Key);
            }
        }
    }

    public void StripFiles(List<string> stripReference, bool stripExist = false)
    {
        StripFiles(this, stripReference, stripExist);
    }
}
