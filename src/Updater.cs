/*
 * Runs a hot update as a coroutine-driven state machine on a Unity component. DoLoad fetches the
 * remote manifest unless one was assigned, reads the local manifest and diffs the two. It can then
 * show update notes and wait for continueFromInqury. Next it downloads either packages, each
 * unpacked on a DecompressThread, or single files into targetAssetBundlePath. Each finished item
 * is recorded in the local manifest, which is saved after each package and on focus loss, quit and
 * destroy. Errors set error and errorMessage, call exceptionHandler and switch the state to Abort.
 */
using UnityEngine;
using System.Collections;
using System.Text;
using System.IO;
using System;

public class Updater : MonoBehaviour
{
    public enum ExecuteState
    {
        NotInit,
        Start,
        PreLoadManifest,
        PreLoadUpdateContent,
        PreLoadAllPackages,
        PostLoadAllPackages,

        PreLoadAllFiles,

        Abort,
        Finished
    }

    public enum UpdateError
    {
        None,
        NetworkException,
        IOException,
        UnauthorizedAccessException,
        Unknown = ushort.MaxValue
    }

    /// <summary>
    /// The local manifest. DoLoad loads it from targetManifestPath when it is null, it is updated
    /// as items finish, and it is set to null after the final save or on destroy.
    /// </summary>
    public UpdateManifest targetManifest = null;
    public string targetManifestPath = null;
    /// <summary>
    /// When this is assigned before Start, the download from sourceManifestURL is skipped.
    /// </summary>
    public UpdateManifest sourceManifest = null;

    public string sourceManifestURL = null;
    public string updateContentURL = null;
    public string sourceAssetBundleURL = null;
    public string targetAssetBundlePath = null;
    /// <summary>
    /// True selects package mode: compressed archives, two progress steps each. False selects file
    /// mode: one download per file.
    /// </summary>
    public bool isPackageUpdate;

    public Action<Updater> exceptionHandler;
    public Action<Updater> executeStateChanged;
    public Action<Updater, long, string> onShowUpdateContent;
    public Action<Updater, float, float> progressNotification;
    public Action<Updater, UpdatePackageEntry> preLoadPackageEntry;
    public Action<Updater, UpdatePackageEntry> preUncompressPackageEntry;
    public Action<Updater, UpdatePackageEntry> postLoadPackageEntry;
    public Action<Updater, UpdateFileEntry> preLoadFileEntry;
    public Action<Updater, UpdateFileEntry> postLoadFileEntry;

    public float progress
    {
        get
        {
            // With fewer than two steps, the current step's own progress is returned. Otherwise
            // finished steps plus the current fraction are divided by the total and capped at 1.
            // Example: 4 steps, 1 done, current at 0.5 gives 1.5 / 4 = 0.375.
            return totalStep < 2 ? currentStepProgress : Math.Min(1.0f, (finishedStep + currentStepProgress) / totalStep);
        }
    }

    /// <summary>
    /// While a WWW is in flight its live progress is used. Otherwise the stored value is used,
    /// which decompression callbacks set and FinishedStep resets.
    /// </summary>
    public float currentStepProgress { get { return mCurrentStepWWW != null ? mCurrentStepWWW.progress : mCurrentStepProgress; } protected set { mCurrentStepProgress = value; } }
    public int finishedStep { get; protected set; }
    public int totalStep { get; protected set; }

    public float fileSizeProgress
    {
        get
        {
            // A total of zero returns 0 to avoid dividing by zero. Package example: package of 100
            // bytes, total 400, 100 already loaded, finishedStep 3 (odd, so decompressing),
            // current 0.5: (100 + 100 × (1 + 0.5) / 2) / 400 = 0.4375.
            if (totalFileSize <= 0) return 0.0f;
            // A package takes two steps, its download and its decompression, each half of its size.
            return (float)((loadedFileSize + (double)loadingFileSize * (isPackageUpdate ? (finishedStep % 2 + currentStepProgress) / 2 : currentStepProgress)) / totalFileSize);
        }
    }
    public long loadingFileSize { get; protected set; }
    public long loadedFileSize { get; protected set; }
    public long totalFileSize { get; protected set; }
    public ExecuteState excuteState { get; protected set; }
    public string errorMessage { get; protected set; }
    public UpdateError error { get; protected set; }

    /// <summary>
    /// Reset to false just before onShowUpdateContent is called. The handler, or later code, must
    /// set it to true for the update to continue.
    /// </summary>
    public bool continueFromInqury { get; set; }

    /// <summary>
    /// Non-null only while a package is being unpacked, so OnDestroy can abort it.
    /// </summary>
    protected DecompressThread mDecompressThread;
    protected float mCurrentStepProgress;
    protected WWW mCurrentStepWWW;

    protected virtual void Start()
    {
        ChangeExecuteState(ExecuteState.Start);
        StartCoroutine(DoLoad());
    }

    protected virtual void Update()
    {
        // Progress is polled once per frame; WWW progress is read live through
        // currentStepProgress.
        if (ShouldNofityProgress())
        {
            PerformAction(progressNotification, currentStepProgress, progress);
        }
    }

    protected bool ShouldNofityProgress()
    {
        // Only the four download states report progress; states such as Start, PostLoadAllPackages
        // and Abort stay silent.
        return progressNotification != null
            && (excuteState == ExecuteState.PreLoadManifest
            || excuteState == ExecuteState.PreLoadUpdateContent
            || excuteState == ExecuteState.PreLoadAllPackages
            || excuteState == ExecuteState.PreLoadAllFiles
            );
    }

    protected virtual IEnumerator DoLoad()
    {
        yield return null;
        IEnumerator loadCoroutine = null;
        if (sourceManifest == null)
        {
            loadCoroutine = LoadManifest();
            // Sub-coroutines are stepped by hand and their yields passed through, so they run
            // inside this one without StartCoroutine. error is checked after each one because a
            // failing step only records the error and stops.
            while (loadCoroutine.MoveNext())
                yield return loadCoroutine.Current;
            if (error != UpdateError.None) yield break;
        }

        if (targetManifest == null)
        {
            // Null when the local file is missing, which makes the diff below select every entry.
            targetManifest = UpdateManifest.Parse(targetManifestPath);
        }

        UpdatePackageEntry[] packagesToUpdate = null;
        UpdateFileEntry[] filesToUpdate = null;

        if (isPackageUpdate)
        {
            packagesToUpdate = GetPackagesToUpdate(sourceManifest, targetManifest);
            // Nothing to fetch ends in Finished without writing the manifest or showing notes.
            if (packagesToUpdate == null || packagesToUpdate.Length == 0)
            {
                ChangeExecuteState(ExecuteState.Finished);
                yield break;
            }
        }
        else
        {
            filesToUpdate = GetFilesToUpdate(sourceManifest, targetManifest);
            if (filesToUpdate == null || filesToUpdate.Length == 0)
            {
                ChangeExecuteState(ExecuteState.Finished);
                yield break;
            }
        }

        // In package mode the total is the compressed package sizes; in file mode it is the file
        // sizes.
        totalFileSize = isPackageUpdate ? UpdateManifest.CalculatePackagesSize(packagesToUpdate) : UpdateManifest.CalculateFilesSize(filesToUpdate);

        if (!string.IsNullOrEmpty(updateContentURL) && onShowUpdateContent != null)
        {
            loadCoroutine = LoadAndShowUpdateContent(totalFileSize);
            while (loadCoroutine.MoveNext())
                yield return loadCoroutine.Current;
            if (error != UpdateError.None) yield break;
        }

        // Gives the loaders a fresh manifest to record into when none existed locally.
        targetManifest = targetManifest ?? new UpdateManifest();
        loadCoroutine = isPackageUpdate ? LoadAllPackages(packagesToUpdate) : LoadAllFiles(filesToUpdate);
        while (loadCoroutine.MoveNext())
            yield return loadCoroutine.Current;
        if (error != UpdateError.None) yield break;

        if (isPackageUpdate)
        {
            // Package mode records only package entries while unpacking, so the file entries are
            // copied from the remote manifest once all packages are done.
            targetManifest.RefreshFileEntries(sourceManifest);
        }

        targetManifest.SaveTo(targetManifestPath);
        // Cleared so that SaveManifest, called from quit, focus and destroy, won't write it again.
        targetManifest = null;
        ChangeExecuteState(ExecuteState.Finished);
    }

    protected IEnumerator LoadManifest()
    {
        ChangeExecuteState(ExecuteState.PreLoadManifest);
        using (WWW www = new WWW(sourceManifestURL))
        {
            mCurrentStepWWW = www;
            yield return www;
            mCurrentStepWWW = null;
            if (!string.IsNullOrEmpty(www.error))
            {
                HandleException(www);
                yield break;
            }
            sourceManifest = UpdateManifest.Parse(www.bytes);
        }
    }

    protected IEnumerator LoadAndShowUpdateContent(long totalUpdateSize)
    {
        string updateContent = null;
        ChangeExecuteState(ExecuteState.PreLoadUpdateContent);
        using (WWW www = new WWW(updateContentURL))
        {
            mCurrentStepWWW = www;
            yield return www;
            mCurrentStepWWW = null;
            // A failed notes download is only logged. The handler then gets null text and error
            // stays None, so the update goes on.
            if (string.IsNullOrEmpty(www.error))
            {
                updateContent = Encoding.UTF8.GetString(www.bytes);
            }
            else
            {
                Debug.LogErrorFormat("{0} occur in :{1}", www.error, www.url);
            }
        }

        // Reset before the call so a flag left from an earlier run can't skip the wait. If the
        // handler sets it during the call, the loop below spends no frames.
        continueFromInqury = false;
        onShowUpdateContent(this, totalUpdateSize, updateContent);
        while (!continueFromInqury)
        {
            yield return null;
        }
    }

    protected IEnumerator LoadAllPackages(UpdatePackageEntry[] packagesToUpdate)
    {
        // Two steps per package, download and decompression, each ended by FinishedStep.
        totalStep = packagesToUpdate.Length * 2;
        finishedStep = 0;
        loadingFileSize = 0;
        loadedFileSize = 0;
        ChangeExecuteState(ExecuteState.PreLoadAllPackages);
        IEnumerator subCoroutine = null;
        for (int i = 0, imax = packagesToUpdate.Length; i < imax; ++i)
        {
            UpdatePackageEntry entry = packagesToUpdate[i];
            loadingFileSize = entry.FileSize;
            subCoroutine = LoadPackage(sourceAssetBundleURL, entry);
            while (subCoroutine.MoveNext())
                yield return subCoroutine.Current;
            if (error != UpdateError.None) yield break;
            // Runs only after both steps succeed. The package is then recorded and the manifest
            // saved, so a later run skips it.
            loadedFileSize += loadingFileSize;
            targetManifest.RefreshPackageEntry(entry);
            SaveManifest();
        }
        ChangeExecuteState(ExecuteState.PostLoadAllPackages);
    }

    protected IEnumerator LoadPackage(string packageDir, UpdatePackageEntry entry)
    {
        string sourcePath = packageDir + "/" + entry.Key;
        if (HotUpdateURLs.ShouldAddTimestampToURL(sourcePath))
        {
            sourcePath = HotUpdateURLs.EncodeURL(sourcePath, System.DateTime.Now);
        }

        MemoryStream zipStream = null;
        PerformAction(preLoadPackageEntry, entry);
        using (WWW www = new WWW(sourcePath))
        {
            mCurrentStepWWW = www;
            yield return www;
            mCurrentStepWWW = null;
            // The download step is counted even if it failed; the abort follows right after.
            FinishedStep();
            if (!string.IsNullOrEmpty(www.error))
            {
                HandleException(www);
                yield break;
            }
            // The whole package is kept in memory as the decompressor's input.
            zipStream = new MemoryStream(www.bytes);
        }

        PerformAction(preUncompressPackageEntry, entry);
        mDecompressThread = new DecompressThread(zipStream, targetAssetBundlePath, null, true);
        mDecompressThread.exceptionHandler += HandleException;
        mDecompressThread.onNotifyProgress += OnNotifyDecompressProgress;
        mDecompressThread.Start();
        // The coroutine yields a frame at a time until the thread stops. Errors reach
        // HandleException through exceptionHandler and are checked after cleanup.
        while (mDecompressThread.IsRunning())
        {
            yield return null;
        }
        mDecompressThread = null;
        zipStream.Close();
        zipStream = null;
        if (error != UpdateError.None) yield break;

        // The collection runs after the stream and thread references are dropped, so their memory
        // can be reclaimed before the next package.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        PerformAction(postLoadPackageEntry, entry);
        FinishedStep();
    }

    protected void OnNotifyDecompressProgress(DecompressThread thread, ArchiveDecompressProgress archiveDecompressProgress)
    {
        // WWW is null during decompression, so currentStepProgress returns this stored value.
        currentStepProgress = archiveDecompressProgress.totalProgress;
    }

    protected IEnumerator LoadAllFiles(UpdateFileEntry[] filesToUpdate)
    {
        totalStep = filesToUpdate.Length;
        finishedStep = 0;
        loadingFileSize = 0;
        loadedFileSize = 0;
        ChangeExecuteState(ExecuteState.PreLoadAllFiles);

        // One timestamp for the whole batch, so every file URL in a run is encoded with the same
        // time.
        System.DateTime timeNow = System.DateTime.Now;
        for (int i = 0, imax = filesToUpdate.Length; i < imax; ++i)
        {
            UpdateFileEntry entry = filesToUpdate[i];
            loadingFileSize = entry.FileSize;
            PerformAction(preLoadFileEntry, entry);
            string sourcePath = string.Format("{0}/{1}", sourceAssetBundleURL, entry.Key);
            sourcePath = HotUpdateURLs.EncodeURL(sourcePath, timeNow);
            using (WWW www = new WWW(sourcePath))
            {
                mCurrentStepWWW = www;
                yield return www;
                mCurrentStepWWW = null;
                if (!string.IsNullOrEmpty(www.error))
                {
                    HandleException(www);
                    yield break;
                }
                // Keys containing slashes produce nested paths; SaveBytesToFile creates the
                // missing folders.
                string targetPath = string.Format("{0}/{1}", targetAssetBundlePath, entry.Key);
                try
                {
                    // Rejects keys that resolve outside the target folder. For example, "../x"
                    // with target "/data/ab" resolves to "/data/x", which does not start with
                    // "/data/ab/". The thrown IOException is mapped to UpdateError.IOException.
                    if (!IsPathUnderDirectory(targetAssetBundlePath, targetPath))
                    {
                        throw new IOException(string.Format("File entry {0} points outside of {1}", entry.Key, targetAssetBundlePath));
                    }
                    SaveBytesToFile(www.bytes, targetPath);
                }
                catch (Exception e)
                {
                    HandleException(e);
                    yield break;
                }
                // Recorded in memory only. It reaches disk at the end of DoLoad or through
                // SaveManifest on focus loss, quit or destroy.
                targetManifest.RefreshFileEntry(entry);
            }
            loadedFileSize += loadingFileSize;
            PerformAction(postLoadFileEntry, entry);
            FinishedStep();
        }
    }

    protected void ChangeExecuteState(ExecuteState targetState)
    {
        excuteState = targetState;
        PerformAction(executeStateChanged);
    }

    protected void FinishedStep()
    {
        // Resets the stored fraction so the next step starts from zero.
        finishedStep++;
        currentStepProgress = 0;
    }

    /// <summary>
    /// Returns whether a handler was attached, so callers can fall back when none is.
    /// </summary>
    protected bool PerformAction(Action<Updater> action)
    {
        if (action != null)
            action(this);
        return action != null;
    }

    protected bool PerformAction<T>(Action<Updater, T> action, T arg)
    {
        if (action != null)
            action(this, arg);
        return action != null;
    }

    protected bool PerformAction<T1, T2>(Action<Updater, T1, T2> action, T1 arg1, T2 arg2)
    {
        if (action != null)
            action(this, arg1, arg2);
        return action != null;
    }

    protected void HandleException(Exception e)
    {
        // Types other than IOException and UnauthorizedAccessException become Unknown. ToString
        // keeps the stack trace in errorMessage.
        if (e is IOException)
        {
            error = UpdateError.IOException;
        }
        else if (e is UnauthorizedAccessException)
        {
            error = UpdateError.UnauthorizedAccessException;
        }
        else
        {
            error = UpdateError.Unknown;
        }
        errorMessage = e.ToString();
        HandleException();
    }

    protected void HandleException(WWW www)
    {
        // A WWW with no error leaves error unchanged; the inner call then returns early if error
        // is still None.
        if (!string.IsNullOrEmpty(www.error))
        {
            errorMessage = string.Format("{0} occur in {1}", www.error, www.url);
            error = UpdateError.NetworkException;
        }
        HandleException();
    }

    protected void HandleException()
    {
        // Without an exceptionHandler the error is logged instead. Either way the state ends as
        // Abort.
        if (error == UpdateError.None) return;

        if (!PerformAction(exceptionHandler))
        {
            Debug.LogError(string.Format("更新错误：{0}->{1}", error, errorMessage));
        }
        ChangeExecuteState(ExecuteState.Abort);
    }

    public void SaveManifest()
    {
        if (targetManifest != null && !string.IsNullOrEmpty(targetManifestPath))
        {
            targetManifest.SaveTo(targetManifestPath);
        }
    }

    public void Destroy()
    {
        // Removes only this component, not its GameObject. OnDestroy then aborts decompression and
        // saves.
        Destroy(this);
    }

    void OnApplicationFocus(bool focusStatus)
    {
        // Progress is written when the app loses focus, not when it regains it.
        if (focusStatus == false)
        {
            SaveManifest();
        }
    }

    void OnApplicationQuit()
    {
        SaveManifest();
    }

    protected virtual void OnDestroy()
    {
        // Stops any running decompression before the final save and release.
        if (mDecompressThread != null)
        {
            mDecompressThread.Abort();
        }
        SaveManifest();
        targetManifest = null;
    }

    /// <summary>
    /// Argument order is new manifest first, old second. A null old manifest selects every file.
    /// </summary>
    public static UpdateFileEntry[] GetFilesToUpdate(UpdateManifest newManifest, UpdateManifest oldManifest)
    {
        UpdateFileEntry[] filesToUpdate = null;
        if (oldManifest == null)
        {
            filesToUpdate = newManifest.GetAllFileEntries();
        }
        else
        {
            filesToUpdate = oldManifest.GetNewFiles(newManifest, true);
        }
        return filesToUpdate;
    }

    public static UpdatePackageEntry[] GetPackagesToUpdate(UpdateManifest newManifest, UpdateManifest oldManifest)
    {
        UpdatePackageEntry[] packagesToUpdate = null;
        if (oldManifest == null)
        {
            packagesToUpdate = newManifest.GetAllPackageEntries();
        }
        else
        {
            packagesToUpdate = oldManifest.GetNewPackages(newManifest);
        }
        return packagesToUpdate;
    }

    private static bool IsPathUnderDirectory(string baseDir, string path)
    {
        // The trailing slash keeps "/data/ab" from matching a sibling such as "/data/abc". The
        // ordinal comparison is case-sensitive.
        string basePath = Path.GetFullPath(baseDir + "/");
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(basePath, StringComparison.Ordinal);
    }

    public static void SaveBytesToFile(byte[] data, string filePath)
    {
        FileStream fileStream = null;
        string dir = Path.GetDirectoryName(filePath);
        try
        {
            // Creates missing parent folders, and FileMode.Create overwrites an existing file. On
            // failure the stream is closed and the exception rethrown to LoadAllFiles, which maps
            // it to an UpdateError.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            fileStream = new FileStream(filePath, FileMode.Create);
            fileStream.Write(data, 0, data.Length);
            fileStream.Close();
        }
        catch (Exception e)
        {
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }
            throw e;
        }
    }
}
