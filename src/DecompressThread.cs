/*
 * Extracts a zip stream into a directory on a dedicated thread, which the constructor creates and
 * Start runs. The worker opens the archive and attaches a progress tracker that forwards to
 * onNotifyProgress. It checks that every file entry resolves inside the output directory, creates
 * that directory and writes the entries with full paths, overwriting files. On success it disposes
 * the archive and calls onFinished; any exception disposes it and goes to exceptionHandler, or to
 * the Unity log if none is set. The source stream is then closed when closeSourceStreamWhenDone is
 * set.
 */
using SharpCompress;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.Threading;

public class DecompressThread
{
    private Thread mTreadInstance;

    // 解压时任何一个例外退出之后，对应的文件流负责人也会跟着退出,不要单独调解Stream相关接口，否则出错
    public string outputDirectory { get; protected set; }
    public System.IO.Stream sourceStream { get; protected set; }      // 数据源

    public object userData;
    public bool closeSourceStreamWhenDone = true;
    /// <summary>
    /// All three callbacks are invoked from Process, so they run on the worker thread, not the
    /// caller's.
    /// </summary>
    public Action<Exception> exceptionHandler;          // 运行时解压文件报错拦截
    public Action<DecompressThread> onFinished;     // 正常解压结束后调用此Handler
    public Action<DecompressThread, ArchiveDecompressProgress> onNotifyProgress;     // 解压进度

    public DecompressThread(System.IO.Stream sourceStream, string outputDirectory, object userData = null, bool closeSourceStreamWhenDone = true)
    {
        this.sourceStream = sourceStream;
        this.outputDirectory = outputDirectory;

        this.userData = userData;
        this.closeSourceStreamWhenDone = closeSourceStreamWhenDone;

        mTreadInstance = new Thread(Process);
    }

    public void Start()
    {
        mTreadInstance.Start();
    }

    public void Abort()
    {
        mTreadInstance.Abort();
    }

    /// <summary>
    /// True only while the state is exactly Running; a worker that is blocked in a sleep or wait,
    /// not yet started, or already stopped reports false.
    /// </summary>
    public bool IsRunning()
    {
        return mTreadInstance.ThreadState == ThreadState.Running;
    }

    void Process()
    {
        SharpCompress.Archives.Zip.ZipArchive archive = null;
        try
        {
            archive = SharpCompress.Archives.Zip.ZipArchive.Open(sourceStream, null);
            
            //解压时设置进度监听
            new ArchiveDecompressProgress(archive, NofityProgress);

            // Runs before the directory is created or any file is written, so an entry escaping
            // the output directory aborts through the catch block with nothing extracted.
            EnsureEntriesInsideOutputDirectory(archive);
            System.IO.Directory.CreateDirectory(outputDirectory);
            
            archive.WriteToDirectory(outputDirectory,                                   // 解压目标文件目录
                                     new ExtractionOptions { ExtractFullPath = true, Overwrite = true });     // Options ExtractFullPath是以源文件流的负责目录为基础，创建目录并写入，Overwrite为文件覆盖模式

            archive.Dispose();

            //回调解压结束
            if (null != onFinished)
                onFinished(this);
        }
        catch (Exception ex)
        {
            if (null != archive)
                archive.Dispose();
            if (null != exceptionHandler)
                exceptionHandler(ex);
            else
                UnityEngine.Debug.LogException(ex);
        }

        // Reached after both the success and the failure path.
        if (closeSourceStreamWhenDone && null != sourceStream)
            sourceStream.Close();           // 关闭资源
    }

    private void EnsureEntriesInsideOutputDirectory(IArchive archive)
    {
        // An empty or null output directory resolves against the current directory; the trailing
        // separator keeps a sibling such as /out2 from matching the base /out.
        string baseDir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(outputDirectory) ? "." : outputDirectory);
        if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            baseDir += System.IO.Path.DirectorySeparatorChar;

        foreach (IArchiveEntry entry in archive.Entries)
        {
            if (entry.IsDirectory)
                continue;

            // Example: base /out/ with key ../x resolves to /x, which does not start with /out/,
            // so an IOException is thrown.
            string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, entry.Key));
            if (!target.StartsWith(baseDir, StringComparison.Ordinal))
                throw new System.IO.IOException(string.Format("Entry {0} is outside the output directory", entry.Key));
        }
    }

    void NofityProgress(ArchiveDecompressProgress adp)
    {
        if (null != onNotifyProgress)
        {
            onNotifyProgress(this, adp);
        }
    }
}
