/*
 * Each case copies the sample StreamingAssets and cdn trees into its own temp root, starts a
 * Server on the cdn copy at a free loopback port, points both URL settings at it, and then runs a
 * Player frame by frame. To pick a path, cases edit the copied files or PlayerPrefs. They then
 * wait for a view to open, click buttons by path and run on until the player ends. Finally they
 * check the data folder, PlayerPrefs, the player's text output and the reports the server
 * received, and Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SharpCompress.Archives.Zip;
using UnityEngine;
using Xunit;

/// <summary>
/// The panel's jobs through the player's scene and frames, on temp copies of player/'s sample data,
/// with the stand-in server in-process.
/// </summary>
public class PlayerTests : IDisposable
{
    const string Download = "UpdateContent/Content/DownloadButton";
    readonly string mRoot = Path.Combine(Path.GetTempPath(), "hotupdate-" + Guid.NewGuid().ToString("N"));
    readonly Server mServer;
    readonly StringWriter mOutput = new StringWriter();
    Player mPlayer;

    public PlayerTests()
    {
        // The sample folder is found four levels above the folder holding the test binaries.
        string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../player");
        Copy(Path.Combine(sample, "StreamingAssets"), Path.Combine(mRoot, "StreamingAssets"));
        Copy(Path.Combine(sample, "cdn"), Path.Combine(mRoot, "cdn"));
        // Binding to port 0 lets the system pick a free port; the listener is stopped again so
        // that Server can take that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        mServer = new Server(Path.Combine(mRoot, "cdn"), port);
        // Both the CDN and the step-report URLs go to the same local server.
        Environment.SetEnvironmentVariable("HOTUPDATE_CDN_URL", "http://127.0.0.1:" + port + "/");
        Environment.SetEnvironmentVariable("HOTUPDATE_FOOTSTEP_URL", "http://127.0.0.1:" + port + "/");
    }

    public void Dispose()
    {
        mServer.Stop();
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from))
            Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Files the server gives out live under the same branch and platform folders that the library
    /// adds to the CDN URL.
    /// </summary>
    string Cdn(string file)
    {
        return Path.Combine(mRoot, "cdn/hotupdate_branch/_AssetBundles/Android", file);
    }

    string Data(string file)
    {
        return Path.Combine(mRoot, "data", file);
    }

    bool ViewOpen(string view)
    {
        return mPlayer.root.Find(view).gameObject.activeSelf;
    }

    /// <summary>
    /// Starts the player anew, or goes on with it, and runs frames until it ends (false) or the
    /// condition holds (true).
    /// </summary>
    bool Run(bool start, Func<bool> until = null)
    {
        if (start)
        {
            // Output is cleared on a new start, so assertions see only this run.
            mOutput.GetStringBuilder().Clear();
            mPlayer = new Player(Path.Combine(mRoot, "StreamingAssets"), Path.Combine(mRoot, "data"), mOutput);
        }
        Stopwatch watch = Stopwatch.StartNew();
        // Frame returns false once the player has ended; after 30 seconds of neither ending nor
        // meeting the condition, the output so far becomes the timeout's message.
        while (watch.Elapsed.TotalSeconds < 30)
        {
            if (!mPlayer.Frame())
                return false;
            if (until != null && until())
                return true;
            System.Threading.Thread.Sleep(1);
        }
        throw new TimeoutException(mOutput.ToString());
    }

    void SetCdnVersion(string version)
    {
        // With this build line, 1.0.0 equals the shipped version seen in the first-run checks.
        File.WriteAllText(Cdn("version.bytes"), version + "\n202612010000\n");
    }

    static string StepReport(int step, string str)
    {
        // The key is the MD5 of "100", the step and the fixed key text, printed as uppercase hex
        // without dashes.
        byte[] key = System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("100" + step + "YOUR_MD5_KEY"));
        return string.Format("log_type=100 step={0} str={1} key={2}", step, str, BitConverter.ToString(key).Replace("-", ""));
    }

    [Fact]
    public void FirstRunInstallsTheShippedPackage()
    {
        // The sample cdn holds a newer version, so the first run installs the shipped package and
        // then stops at UpdateContent; both version keys get the shipped version and the package
        // flag is 0.
        Run(true, () => ViewOpen("UpdateContent"));
        Assert.Equal("ui bundle 1.0.0\n", File.ReadAllText(Data("AssetBundles/ui.bundle")));
        Assert.True(File.Exists(Data("AssetBundles/AssetBundles")));
        UpdateManifest manifest = UpdateManifest.Parse(Data("manifest.bytes"));
        Assert.Equal("base.zip", manifest.GetAllPackageEntries()[0].Key);
        Assert.Equal(3, manifest.GetAllFileEntries().Length);
        Assert.Equal("1.0.0.202612010000", PlayerPrefs.GetString("DRIVER_OriginalGameVersion"));
        Assert.Equal("1.0.0.202612010000", PlayerPrefs.GetString("DRIVER_GameVersion"));
        Assert.Equal(0, PlayerPrefs.GetInt("DRIVER_GamePackageFlag", -1));
        string output = mOutput.ToString();
        Assert.Contains("Loading/Tips: 正在为您的首次使用配置资源，请稍候(不消耗流量)", output);
        Assert.Contains("Loading/SubTips: 正在提取base.zip...", output);
        Assert.Contains("Loading/SubTips: 正在解压base.zip...", output);
        Assert.Contains("Loading/SubSlider/Text: 100", output);
        Assert.Contains(StepReport(108, "com.example.hotupdate"), mServer.reports);
    }

    [Fact]
    public void LaterRunsReinstallOnlyForANewVersionOrAMissingFile()
    {
        SetCdnVersion("1.0.0");
        Run(true);
        // The second run doesn't repeat the first run's base.zip tip.
        Run(true);
        Assert.DoesNotContain("正在提取", mOutput.ToString());

        // Removing one installed file makes the next run reinstall, under a different tip.
        File.Delete(Data("AssetBundles/Assembly-CSharp.bytes"));
        Run(true);
        Assert.Contains("Loading/Tips: 检测到重要文件丢失，正在重新配置资源，请稍候(不消耗流量)", mOutput.ToString());
        Assert.True(File.Exists(Data("AssetBundles/Assembly-CSharp.bytes")));

        PlayerPrefs.SetInt("DRIVER_IsActiveUpdate", 1);
        // A newer shipped build reinstalls as on first use, clears DRIVER_IsActiveUpdate and
        // records the new shipped version.
        File.WriteAllText(Path.Combine(mRoot, "StreamingAssets/version.bytes"), "1.0.0\n202612020000\n");
        Run(true);
        Assert.Contains("Loading/Tips: 正在为您的首次使用配置资源，请稍候(不消耗流量)", mOutput.ToString());
        Assert.False(PlayerPrefs.HasKey("DRIVER_IsActiveUpdate"));
        Assert.Equal("1.0.0.202612020000", PlayerPrefs.GetString("DRIVER_OriginalGameVersion"));
    }

    [Fact]
    public void NewerCdnVersionDownloadsTheChangedAndNewFiles()
    {
        Run(true, () => ViewOpen("UpdateContent"));
        // The sample cdn is 1.0.1 with 47 bytes of changed or new files.
        Assert.Contains("UpdateContent/Content/SizeText: 47B", mOutput.ToString());
        Assert.Contains("UpdateContent/Content/ScrollText/Content/Text: 版本 1.0.1 更新内容：", mOutput.ToString());
        mPlayer.Click(Download);
        Assert.False(Run(false));
        Assert.Equal(File.ReadAllText(Cdn("AssetBundles/hero.bundle")), File.ReadAllText(Data("AssetBundles/hero.bundle")));
        Assert.Equal(File.ReadAllText(Cdn("AssetBundles/ui.bundle")), File.ReadAllText(Data("AssetBundles/ui.bundle")));
        // The cdn manifest now adds nothing over the local one.
        Assert.Empty(UpdateManifest.Parse(Data("manifest.bytes")).GetNewFiles(UpdateManifest.Parse(Cdn("manifest.bytes"))));
        Assert.Equal("1.0.1.202612100000", PlayerPrefs.GetString("DRIVER_GameVersion"));
        Assert.Equal(1, PlayerPrefs.GetInt("DRIVER_IsPackageComplete"));

        // A later run finds nothing to update and never opens UpdateContent.
        Run(true);
        Assert.DoesNotContain("[view] UpdateContent", mOutput.ToString());
    }

    [Fact]
    public void QuitOnTheUpdateContentQuits()
    {
        Run(true, () => ViewOpen("UpdateContent"));
        mPlayer.Click("UpdateContent/Content/QuitButton");
        // Quitting downloads nothing and leaves the panel enabled.
        Assert.False(Run(false));
        Assert.False(File.Exists(Data("AssetBundles/hero.bundle")));
        Assert.True(mPlayer.panel.enabled);
    }

    [Fact]
    public void IncompatibleCdnVersionShowsTheVersionFailure()
    {
        // 1.1.0 differs in minor from the installed 1.0.0, so it isn't compatible and
        // UpdateFailure opens; its download button only logs the message checked below.
        SetCdnVersion("1.1.0");
        Run(true, () => ViewOpen("UpdateFailure"));
        string logged = null;
        Application.logMessageReceived += (condition, stackTrace, type) => logged = condition;
        mPlayer.Click("UpdateFailure/Content/DownloadButton");
        Assert.Equal("Download game hasn't implementation.", logged);
        mPlayer.Click("UpdateFailure/Content/QuitButton");
        Assert.False(Run(false));
        Assert.False(File.Exists(Data("AssetBundles/hero.bundle")));
        Assert.Equal("1.0.0.202612010000", PlayerPrefs.GetString("DRIVER_GameVersion"));
    }

    [Fact]
    public void UnreachableCdnShowsTheNetworkFailureUntilContinueSucceeds()
    {
        // With the served folder moved away, the check fails and DownloadFailure opens; moving the
        // folder back and pressing Continue reaches UpdateContent.
        Directory.Move(Path.Combine(mRoot, "cdn"), Path.Combine(mRoot, "cdn-away"));
        Run(true, () => ViewOpen("DownloadFailure"));
        Assert.Contains("DownloadFailure/Content/Content: 更新失败！请检查网络连接和设置后重试", mOutput.ToString());
        Directory.Move(Path.Combine(mRoot, "cdn-away"), Path.Combine(mRoot, "cdn"));
        mPlayer.Click("DownloadFailure/Content/ContinueButton");
        Run(false, () => ViewOpen("UpdateContent"));

        // A file missing at download time also ends on DownloadFailure, with the panel still
        // enabled.
        File.Delete(Cdn("AssetBundles/hero.bundle"));
        mPlayer.Click(Download);
        Run(false, () => ViewOpen("DownloadFailure"));
        Assert.True(mPlayer.panel.enabled);
    }

    [Fact]
    public void PackageEntryOutsideTheFolderShowsTheStorageFailure()
    {
        using (ZipArchive archive = ZipArchive.Create())
        using (FileStream zip = File.Create(Path.Combine(mRoot, "StreamingAssets/AssetBundles/base.zip")))
        {
            // The replaced base.zip has a single entry that points outside the extraction folder.
            archive.AddEntry("../outside.bundle", new MemoryStream(Encoding.UTF8.GetBytes("x")), true);
            archive.SaveTo(zip, new SharpCompress.Writers.WriterOptions(SharpCompress.Common.CompressionType.Deflate));
        }
        Run(true, () => ViewOpen("DownloadFailure"));
        // The second Run waits on the output for the failure text rather than on the view.
        Run(false, () => mOutput.ToString().Contains("DownloadFailure/Content/Content: 更新失败！请检查手机存储空间和状态后重试"));
        Assert.False(File.Exists(Data("outside.bundle")));
    }

    [Fact]
    public void FirstPackageUpdatesAtTheSameVersion()
    {
        // sign.bytes holds 2, and PlayerPrefs.txt is seeded with the active-update flag before
        // start; with the cdn at the installed version, the update is still offered and ends with
        // step 113 reported.
        File.WriteAllText(Path.Combine(mRoot, "StreamingAssets/sign.bytes"), "2\n");
        SetCdnVersion("1.0.0");
        Directory.CreateDirectory(Path.Combine(mRoot, "data"));
        File.WriteAllText(Data("PlayerPrefs.txt"), "DRIVER_IsActiveUpdate=1\n");
        Run(true, () => ViewOpen("UpdateContent"));
        mPlayer.Click(Download);
        Assert.False(Run(false));
        Assert.Equal(1, PlayerPrefs.GetInt("DRIVER_IsPackageComplete"));
        Assert.Contains(StepReport(113, "com.example.hotupdate"), mServer.reports);
    }

    [Fact]
    public void HandsOverToTheGameOnItsMainLoadingView()
    {
        SetCdnVersion("1.0.0");
        // With nothing to update, the player ends, the panel is disabled and the last output is
        // the main loading tip; the panel still takes progress afterwards, with 0.5 shown as 50 %.
        Assert.False(Run(true));
        Assert.False(mPlayer.panel.enabled);
        Assert.EndsWith("Loading/Tips: 正在加载...", mOutput.ToString().Trim());
        mPlayer.panel.SetLoadingProgress(0.5f);
        Assert.Equal("50 %", mPlayer.root.Find("Loading/Slider/Text").GetComponent<UnityEngine.UI.Text>().text);
    }

    [Fact]
    public void StepReportReachesThePlatform()
    {
        Host.Reset();
        // Frames run while Host.busy is set; kLogin with "hello" arrives as step 103.
        HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kLogin, "hello");
        while (Host.busy)
            Host.Frame();
        Assert.Equal(StepReport(103, "hello"), mServer.reports[0]);
    }
}
