/*
 * Exercises the update library's parts that need no running player: UpdateManifest parsing,
 * saving, diffing and building from a bundle folder; GameVersion parsing, storage, ordering and
 * compatibility; URL and size formatting; and zip extraction on DecompressThread. Parallel runs
 * are off for the whole assembly because cases share process-wide state such as environment
 * variables, Application.persistentDataPath and Host. Manifests are built from "key,size,hash"
 * lines and compared by sorted keys, so entry order inside a manifest doesn't matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SharpCompress.Archives.Zip;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibraryTests
{
    /// <summary>
    /// Each call returns a unique temp folder named by a GUID; other test classes use it too, and
    /// nothing here deletes it.
    /// </summary>
    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "hotupdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static UpdateManifest Manifest(params string[] files)
    {
        UpdateManifest manifest = new UpdateManifest();
        foreach (string file in files)
            manifest.AddFileEntry(UpdateFileEntry.Parse(file));
        return manifest;
    }

    static string[] Keys(UpdateFileEntry[] entries)
    {
        return entries.Select(entry => entry.Key).OrderBy(key => key).ToArray();
    }

    [Fact]
    public void ManifestRoundTripsDiffsAndListsAssetBundles()
    {
        UpdateManifest manifest = Manifest("a,10,h1", "b,20,h2");
        manifest.AddPackageEntry("p.zip", 5, 30, "ph");
        MemoryStream stream = new MemoryStream();
        manifest.SaveTo(stream);
        UpdateManifest parsed = UpdateManifest.Parse(stream.ToArray());
        // A package entry prints as key, size, uncompressed size and hash; file sizes add up to 10
        // + 20 = 30, and the package totals come from that one entry.
        Assert.Equal("p.zip,5,30,ph", parsed.GetPackageEntry("p.zip").ToString());
        Assert.Equal(new[] { "a", "b" }, Keys(parsed.GetAllFileEntries()));
        Assert.Equal(30, parsed.TotalFileSize);
        Assert.Equal(5, parsed.TotalPackageSize);
        Assert.Equal(30, parsed.TotalPackageUncompressSize);

        UpdateManifest newer = Manifest("a,10,h1", "b,21,h3", "c,7,h4");
        newer.AddPackageEntry("p.zip", 6, 31, "ph2");
        // b changed its size and hash and c is new, while a is unchanged; the sizes of those two
        // add up to 21 + 7 = 28 below.
        Assert.Equal(new[] { "b", "c" }, Keys(parsed.GetNewFiles(newer)));
        Assert.Equal("p.zip", parsed.GetNewPackages(newer).Single().Key);
        Assert.True(UpdateManifest.IsAnyFileNew(parsed, newer));
        // The second manifest is checked against the first: one that holds only an unchanged a
        // brings nothing new.
        Assert.False(UpdateManifest.IsAnyFileNew(newer, Manifest("a,10,h1")));
        Assert.Equal(28, UpdateManifest.CalculateFilesSize(parsed.GetNewFiles(newer)));

        string folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "AssetBundles"), "ui");
        File.WriteAllText(Path.Combine(folder, "ui"), "bundle");
        UpdateManifest built = new UpdateManifest();
        // Sizes are the file lengths, 2 and 6 bytes; a bundle's hash is its Hash128 written as
        // four eight-digit hex numbers (1, 2, 3 and 0xabcdef), while the AssetBundles file's hash
        // doesn't come from the AssetBundleManifest.
        built.AddAssetbundleFiles(folder, new AssetBundleManifest(new Dictionary<string, Hash128> { { "ui", new Hash128(1, 2, 3, 0xabcdef) } }));
        Assert.Equal("AssetBundles,2,7d5c009e4eb8bbc78647caeca308e61b", built.GetFileEntry("AssetBundles").ToString());
        Assert.Equal("ui,6,00000001000000020000000300abcdef", built.GetFileEntry("ui").ToString());
    }

    [Fact]
    public void NewFilesCountHashChangesOnlyWhenAsked()
    {
        UpdateManifest old = Manifest("a,1,h1", "b,1,h2");
        UpdateManifest newer = Manifest("a,1,h1", "b,1,changed", "c,1,h3");
        // With true, b's hash-only change counts; with false only the new key c does. With no old
        // manifest, every file of the new one is to be updated.
        Assert.Equal(new[] { "b", "c" }, Keys(old.GetNewFiles(newer, true)));
        Assert.Equal(new[] { "c" }, Keys(old.GetNewFiles(newer, false)));
        Assert.Equal(new[] { "a", "b", "c" }, Keys(Updater.GetFilesToUpdate(newer, null)));
    }

    [Fact]
    public void StripFilesKeepsOrDropsTheReference()
    {
        UpdateManifest kept = Manifest("a,1,h", "b,1,h", "c,1,h");
        // By default StripFiles keeps only the listed keys; with true it removes them instead.
        kept.StripFiles(new List<string> { "a", "c" });
        Assert.Equal(new[] { "a", "c" }, Keys(kept.GetAllFileEntries()));
        UpdateManifest dropped = Manifest("a,1,h", "b,1,h", "c,1,h");
        dropped.StripFiles(new List<string> { "a", "c" }, true);
        Assert.Equal(new[] { "b" }, Keys(dropped.GetAllFileEntries()));
    }

    [Fact]
    public void VersionRoundTripsThroughFileAndPlayerPrefs()
    {
        Host.Reset();
        Application.persistentDataPath = NewFolder();
        // The version file holds the number on one line and the build on the next; ToString joins
        // the two with a dot.
        GameVersion version = GameVersion.Parse(Encoding.UTF8.GetBytes("1.2.3\n202601021530\n"));
        Assert.Equal("1.2.3.202601021530", version.ToString());
        string path = Path.Combine(Application.persistentDataPath, "version.bytes");
        version.SaveTo(path);
        Assert.True(GameVersion.Parse(path) == version);

        // Nothing is stored before the save, and the saved value is read back under the named key
        // after Host.Reset.
        Assert.Null(GameVersion.LoadFromPlayerPrefs());
        version.SaveToPlayerPrefs();
        Host.Reset();
        Assert.Equal(version, GameVersion.LoadFromPlayerPrefs("DRIVER_GameVersion"));
    }

    [Fact]
    public void VersionsOrderByEachNumberThenBuildTime()
    {
        // Main, minor and patch are compared in turn, and a higher earlier number wins whatever
        // the build; the build decides only when all three match, and equal versions are <= but
        // not >.
        GameVersion version = new GameVersion(1, 2, 3, "202601010000");
        Assert.True(new GameVersion(2, 0, 0, "202001010000") > version);
        Assert.True(new GameVersion(1, 3, 0, "202001010000") > version);
        Assert.True(new GameVersion(1, 2, 4, "202001010000") > version);
        Assert.True(new GameVersion(1, 2, 3, "202601010001") > version);
        Assert.True(new GameVersion(1, 2, 2, "203001010000") < version);
        Assert.True(new GameVersion(1, 2, 3, "202601010000") <= version);
        Assert.False(new GameVersion(1, 2, 3, "202601010000") > version);
    }

    [Fact]
    public void CompatibleVersionsShareMainAndMinor()
    {
        GameVersion version = new GameVersion(1, 2, 3);
        Assert.True(new GameVersion(1, 2, 9).IsCompatiblyWith(version));
        Assert.False(new GameVersion(1, 3, 3).IsCompatiblyWith(version));
        Assert.False(new GameVersion(2, 2, 3).IsCompatiblyWith(version));
    }

    [Fact]
    public void UrlsFollowTheSettingAndSizesReadWell()
    {
        Host.Reset();
        Environment.SetEnvironmentVariable("HOTUPDATE_CDN_URL", "http://127.0.0.1:9/");
        // URLs are the environment setting's base plus a fixed branch and platform path; the
        // version file also gets a ?t= query. EncodeURL escapes the space and appends the given
        // time's ticks.
        Assert.Equal("http://127.0.0.1:9/hotupdate_branch/_AssetBundles/Android/AssetBundles", HotUpdateURLs.cdnAssetBundlesPath);
        Assert.StartsWith("http://127.0.0.1:9/hotupdate_branch/_AssetBundles/Android/version.bytes?t=", HotUpdateURLs.cdnVersionFilePath);
        Assert.Equal("a%20b?t=" + new DateTime(2026, 1, 1).Ticks, HotUpdateURLs.EncodeURL("a b", new DateTime(2026, 1, 1)));
        Assert.True(HotUpdateURLs.ShouldAddTimestampToURL(HotUpdateURLs.cdnServerURL));
        Assert.False(HotUpdateURLs.ShouldAddTimestampToURL("/data/AssetBundles"));
        // Sizes step by 1024 and drop trailing zeros: 1536 / 1024 = 1.5KB, 2097152 / 1048576 =
        // 2MB, 1342177280 / 1073741824 = 1.25GB, while 1023 stays in bytes.
        Assert.Equal("1023B", HotUpdateUtility.GetReadableSizeString(1023));
        Assert.Equal("1.5KB", HotUpdateUtility.GetReadableSizeString(1536));
        Assert.Equal("2MB", HotUpdateUtility.GetReadableSizeString(2 * 1048576));
        Assert.Equal("1.25GB", HotUpdateUtility.GetReadableSizeString(1342177280));
    }

    /// <summary>
    /// Builds a Deflate zip in memory whose entries each hold "data of " plus their name, rewinds
    /// it because SaveTo leaves the position at the end, and returns the thread unstarted.
    /// </summary>
    static DecompressThread Extract(string output, params string[] entries)
    {
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = ZipArchive.Create())
        {
            foreach (string entry in entries)
                archive.AddEntry(entry, new MemoryStream(Encoding.UTF8.GetBytes("data of " + entry)), true);
            archive.SaveTo(zip, new SharpCompress.Writers.WriterOptions(SharpCompress.Common.CompressionType.Deflate));
        }
        zip.Position = 0;
        return new DecompressThread(zip, output);
    }

    [Fact]
    public void ExtractsIntoANewFolderAndReportsProgress()
    {
        string output = Path.Combine(NewFolder(), "AssetBundles");
        DecompressThread thread = Extract(output, "AssetBundles", "sub/ui.bundle");
        float progress = 0;
        bool finished = false;
        thread.onNotifyProgress += (t, p) => progress = p.totalProgress;
        thread.onFinished += t => finished = true;
        thread.exceptionHandler += e => Assert.Null(e);
        thread.Start();
        // Polls the flag that onFinished sets; there is no time limit.
        while (!finished)
            Thread.Sleep(10);
        Assert.Equal(1f, progress);
        Assert.Equal("data of sub/ui.bundle", File.ReadAllText(Path.Combine(output, "sub/ui.bundle")));
    }

    [Fact]
    public void EntryOutsideTheFolderWritesNothing()
    {
        string root = NewFolder();
        // "../x" resolves outside out; the check below shows that neither a nor the out folder is
        // left in root.
        DecompressThread thread = Extract(Path.Combine(root, "out"), "a", "../x");
        Exception error = null;
        thread.exceptionHandler += e => error = e;
        thread.Start();
        while (error == null)
            Thread.Sleep(10);
        Assert.IsType<IOException>(error);
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }
}
