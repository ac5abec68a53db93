/*
 * Runs the startup update check and switches its screens. Start caches the UI parts and launches
 * CheckUpdate. CheckUpdate reinstalls resources from the installed package when the packaged
 * version differs from the saved one or a key file is missing. It then fetches the remote version
 * and runs an Updater against the remote server when that version is newer or a first-package
 * update is flagged. Update copies progress into the sliders, and once mAllProcessDone is set with
 * no recorded error it calls gameStart.StartGame. Errors go through HandleException, whose failure
 * view offers a Continue button that resets and reruns the check.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using UnityEngine.UI;
using System;
using System.Reflection;

public class HotUpdatePanel : MonoBehaviour
{
    /// <summary>
    /// Read by ShouldShowProgress, so Updater progress reaches the sliders only while the Loading
    /// view is shown.
    /// </summary>
    private ViewType mCurrentViewType;
    public GameStart gameStart;

    private Transform mLoadingTrans;
    private Slider mSlider;
    private Text mSliderText;
    private Slider mSubSlider;
    private Text mSubSliderText;
    private Text mTips;
    private Text mSubTips;

    private Transform mUpdateContentTrans;
    private Button mDownloadButton;
    private Button mQuitButton;
    private Text mSizeText;
    private Text mContentText;

    private Transform mUpdateFailureTrans;
    private Button mFailureDownloadButton;
    private Button mFailureQuitButton;

    private Transform mDownloadFailureTrans;
    private Button mDownloadFailureContinueButton;
    private Button mDownloadFailureFailureQuitButton;
    private Text mDownloadFailureContentText;

    /// <summary>
    /// Stays None on success. Any other value keeps Update from starting the game even after
    /// mAllProcessDone is set.
    /// </summary>
    private Updater.UpdateError mUpdateError;

    /// <summary>
    /// MainStepLoading shows the loading panel without the sub slider and sub tips, while Loading
    /// shows both.
    /// </summary>
    private enum ViewType
    {
        MainStepLoading,
        ShowUpdateContent,
        ShowVersionFailure,
        ShowDownloadFailure,
        Loading,
    }

    private Updater mCurrentUpdater;
    /// <summary>
    /// Set only while the remote version file downloads, so Update shows its progress ahead of any
    /// Updater progress.
    /// </summary>
    private WWW mCurrentWWW;

    private void Start()
    {
        InitView();
        StartCoroutine(CheckUpdate());
    }

    private void Update()
    {
        if (mCurrentWWW != null)
        {
            ShowProgress(mCurrentWWW.progress);
        }
        else if (ShouldShowProgress())
        {
            ShowSubProgress(mCurrentUpdater.currentStepProgress);
            ShowProgress(mCurrentUpdater.progress);
        }

        // Disabling the component first stops Update from running again, so StartGame is called
        // once.
        if (mAllProcessDone && mUpdateError == Updater.UpdateError.None)
        {
            enabled = false;
            Reset();
            gameStart.StartGame();
        }
    }

    private bool ShouldShowProgress()
    {
        return mCurrentViewType == ViewType.Loading && mCurrentUpdater != null && mCurrentUpdater.excuteState != Updater.ExecuteState.NotInit;
    }

    /// <summary>
    /// Clears the error, download and completion state and destroys any running Updater, so
    /// CheckUpdate can start over.
    /// </summary>
    private void Reset()
    {
        mUpdateError = Updater.UpdateError.None;
        if (mCurrentUpdater != null)
        {
            mCurrentUpdater.Destroy();
            mCurrentUpdater = null;
        }
        mCurrentWWW = null;
        mAllProcessDone = false;
    }

    /// <summary>
    /// Set either at the end of CheckUpdate or by HandleException. CheckUpdate tests it after each
    /// nested load to stop early.
    /// </summary>
    private bool mAllProcessDone = false;
    /// <summary>
    /// Refreshed only when the file check in CheckUpdate actually runs. It picks the reinstall tip
    /// over the install tip.
    /// </summary>
    private bool mImportantFileMissing;
    IEnumerator CheckUpdate()
    {
        SetViewType(ViewType.MainStepLoading);
        ShowTips(FirstpassLanguage.CheckingVersion);

        GameVersion originalVersion = null;
        GameVersion savedOrignialVersion = GameVersion.LoadFromPlayerPrefs(FirstPlayerPrefKeys.OriginalGameVersion);
        GameVersion currentVersion = GameVersion.LoadFromPlayerPrefs();
        // The packaged version is read from StreamingAssets through WWW, in the same way as the
        // package sign file below.
        using (WWW www = new WWW(HotUpdateURLs.originalVersionFilePath))
        {
            yield return www;
            originalVersion = GameVersion.Parse(www.bytes);
        }

        Debug.LogFormat("已保存原始版本号：{0}，当前原始版本号：{1}", savedOrignialVersion, originalVersion);

        //如果游戏包的原始版本号更新了或丢失重要文件则重新加载首包资源
        bool needReloadOriginal = savedOrignialVersion == null || originalVersion != savedOrignialVersion || (mImportantFileMissing = ImportantFileMissing());

        // The file check runs only when a saved original version exists and matches the packaged
        // one, because || stops at the first true condition.
        if (needReloadOriginal)
        {
            // A first install has nothing to clear. Otherwise the old target manifest and every
            // key listed in FirstPlayerPrefKeys are removed before reinstalling, and the version
            // keys are written again after the install.
            if(savedOrignialVersion != null)
            {
                File.Delete(HotUpdateURLs.targetManifestFilePath);
                ResetGamePrefsForNewPackage();
            }

            GameSign sign = null;
            using (WWW www = new WWW(HotUpdateURLs.originalSignFilePath))
            {
                yield return www;
                sign = GameSign.Parse(www.bytes);
            }

            // Saved so that ShouldUpdateForFirstPackage can test it for flag value 2 on later
            // checks.
            PlayerPrefs.SetInt(FirstPlayerPrefKeys.GamePackageFlag, sign.packageFlag);
            Debug.Log("包标志：" + sign.packageFlag);

            if (sign.IsEmptyPackage())
            {
                yield return StartCoroutine(LoadOriginalFromCDN());
                // A true flag here means the Updater aborted and HandleException has already shown
                // the error, so the rest of the check is skipped.
                if (mAllProcessDone) yield break;
            }
            else
            {
                yield return StartCoroutine(LoadOriginal());
                if (mAllProcessDone) yield break;
            }

            // After a successful reinstall, the packaged version becomes both the saved original
            // and the current version.
            originalVersion.SaveToPlayerPrefs(FirstPlayerPrefKeys.OriginalGameVersion);
            savedOrignialVersion = originalVersion;
            currentVersion = savedOrignialVersion;
            currentVersion.SaveToPlayerPrefs();
        }

        // Reached when a saved original exists but the current version key is absent.
        if (currentVersion == null) currentVersion = savedOrignialVersion;
        GameVersion newVersion = null;

        // The enumerator is stepped by hand so that the GameVersion it yields can be captured.
        // Each yielded value is still passed on to Unity.
        var loadEnumerator = LoadCDNVersion();
        while (loadEnumerator.MoveNext())
        {
            var enumObj = loadEnumerator.Current;
            if (enumObj != null && enumObj is GameVersion)
            {
                newVersion = enumObj as GameVersion;
            }

            yield return enumObj;
        }

        // Both download attempts failed, so this is reported as a network error.
        if (newVersion == null)
        {
            HandleException(Updater.UpdateError.NetworkException);
            yield break;
        }

        Debug.LogFormat("当前游戏版本号：{0}，网络最新版本号：{1}", currentVersion, newVersion);
        var isFirstPackageUpdate = false;
        // ShouldUpdateForFirstPackage is called only when the remote version is not newer, so
        // isFirstPackageUpdate is true only in the forced case.
        if (newVersion != null && (newVersion > currentVersion || (isFirstPackageUpdate = ShouldUpdateForFirstPackage())))
        {
            if (isFirstPackageUpdate)
            {
                Debug.Log("触发首包更新的强制更新！！");
            }

            // A different main or minor number, such as current 1.2.x against remote 1.3.0, is not
            // updated here. The version failure view is shown and the check stops without setting
            // mAllProcessDone.
            if (!newVersion.IsCompatiblyWith(currentVersion))
            {
                SetViewType(ViewType.ShowVersionFailure);
                yield break;
            }

            yield return StartCoroutine(LoadFromCDN());
            if (mAllProcessDone) yield break;
            // The remote version is saved only after LoadFromCDN finishes without an abort.
            newVersion.SaveToPlayerPrefs();

            // Marking the package complete makes ShouldUpdateForFirstPackage false for as long as
            // this key stays 1.
            PlayerPrefs.SetInt(FirstPlayerPrefKeys.IsPackageComplete, 1);

            if (isFirstPackageUpdate)
            {
                HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kEndHotUpdateDownload);
            }
        }

        mAllProcessDone = true;
    }

    /// <summary>
    /// Tries the remote version file at most twice. On success it yields the parsed GameVersion and
    /// stops, and after two failures it ends without yielding one.
    /// </summary>
    IEnumerator LoadCDNVersion()
    {
        GameVersion cdnVersion = null;
        int tryTimes = 0;
        while(tryTimes < 2)
        {
            tryTimes++;

            using (WWW www = new WWW(HotUpdateURLs.cdnVersionFilePath))
            {
                mCurrentWWW = www;
                yield return www;
                mCurrentWWW = null;
                if (!string.IsNullOrEmpty(www.error))
                {
                    Debug.LogErrorFormat("{0} occur in :{1}", www.error, www.url);
                    continue;
                }

                cdnVersion = GameVersion.Parse(www.bytes);
                yield return cdnVersion;
                break;
            }
        }
    }

    IEnumerator LoadOriginalFromCDN() {
        throw new NotImplementedException("空包功能在现有版本已经被弃用!!");
    }

    /// <summary>
    /// Adds an Updater that works from the packaged manifest and asset bundles to the persistent
    /// data paths, then waits one frame at a time until it reports Finished or Abort. An abort
    /// reaches HandleException through UpdaterExecuteStateChanged.
    /// </summary>
    IEnumerator LoadOriginal()
    {
        mCurrentUpdater = gameObject.AddComponent<Updater>();
        mCurrentUpdater.isPackageUpdate = true;
        mCurrentUpdater.sourceManifestURL = HotUpdateURLs.originalManifestFilePath;
        mCurrentUpdater.sourceAssetBundleURL = HotUpdateURLs.originalAssetBundlesPath;
        mCurrentUpdater.targetManifestPath = HotUpdateURLs.targetManifestFilePath;
        mCurrentUpdater.targetAssetBundlePath = HotUpdateURLs.targetAssetBundlesPath;
        mCurrentUpdater.executeStateChanged += UpdaterExecuteStateChanged;
        mCurrentUpdater.preLoadPackageEntry += PreLoadPackageEntry;
        mCurrentUpdater.preUncompressPackageEntry += PreUncompressPackageEntry;

        while (mCurrentUpdater.excuteState != Updater.ExecuteState.Finished && mCurrentUpdater.excuteState != Updater.ExecuteState.Abort)
        {
            yield return null;
        }

        mCurrentUpdater.Destroy();
        mCurrentUpdater = null;
    }

    /// <summary>
    /// Uses the same wait loop as LoadOriginal, but the source is the remote server. It also sets
    /// the update content URL and adds handlers for per-file progress and the update content
    /// prompt. The Download button sets continueFromInqury on this Updater.
    /// </summary>
    IEnumerator LoadFromCDN()
    {
        mCurrentUpdater = gameObject.AddComponent<Updater>();
        mCurrentUpdater.isPackageUpdate = false;
        mCurrentUpdater.sourceManifestURL = HotUpdateURLs.cdnManifestFilePath;
        mCurrentUpdater.sourceAssetBundleURL = HotUpdateURLs.cdnAssetBundlesPath;
        mCurrentUpdater.updateContentURL = HotUpdateURLs.cdnUpdateContentFilePath;
        mCurrentUpdater.targetManifestPath = HotUpdateURLs.targetManifestFilePath;
        mCurrentUpdater.targetAssetBundlePath = HotUpdateURLs.targetAssetBundlesPath;
        mCurrentUpdater.executeStateChanged += UpdaterExecuteStateChanged;
        mCurrentUpdater.preLoadFileEntry += PreLoadFileEntry;
        mCurrentUpdater.onShowUpdateContent += OnShowUpdateContent;

        while (mCurrentUpdater.excuteState != Updater.ExecuteState.Finished && mCurrentUpdater.excuteState != Updater.ExecuteState.Abort)
        {
            yield return null;
        }

        mCurrentUpdater.Destroy();
        mCurrentUpdater = null;
    }

    /// <summary>
    /// 检测重要文件是否丢失
    /// </summary>
    bool ImportantFileMissing()
    {
        // True if the target manifest, the assembly file or the asset bundle manifest is missing
        // from persistent data.
        return !File.Exists(HotUpdateURLs.targetManifestFilePath)
            || !File.Exists(HotUpdateURLs.targetAssemblyFilePath)
            || !File.Exists(HotUpdateURLs.targetAssetBundleManifestPath);
    }

    /// <summary>
    /// 检测首包更新
    /// </summary>
    bool ShouldUpdateForFirstPackage() {
        // All three conditions must hold: package flag 2, IsActiveUpdate set to 1, and
        // IsPackageComplete still 0. Missing keys read as 0.
        var result = PlayerPrefs.GetInt(FirstPlayerPrefKeys.GamePackageFlag) == 2
                     && PlayerPrefs.GetInt(FirstPlayerPrefKeys.IsActiveUpdate, 0) == 1
                     && PlayerPrefs.GetInt(FirstPlayerPrefKeys.IsPackageComplete, 0) == 0;
        return result;
    }

    /// <summary>
    /// 重置游戏设置
    /// </summary>
    void ResetGamePrefsForNewPackage() {
        // Uses reflection over the public fields of FirstPlayerPrefKeys and deletes each non-empty
        // string value as a PlayerPrefs key, so any key added there is reset as well.
        FieldInfo[] fields = typeof(FirstPlayerPrefKeys).GetFields();
        for(int i = 0, length = fields.Length; i < length; i++) {
            string key = fields[i].GetValue(null) as string;
            if(!string.IsNullOrEmpty(key)) {
                PlayerPrefs.DeleteKey(key);
            }
        }
    }

    void UpdaterExecuteStateChanged(Updater updater)
    {
        switch (updater.excuteState)
        {
            case Updater.ExecuteState.Abort:
                HandleException(updater.error);
                break;
            case Updater.ExecuteState.PreLoadManifest:
                ShowTips(FirstpassLanguage.LoadingManifest);
                break;
            case Updater.ExecuteState.PreLoadAllPackages:
                // Comparing the source manifest URL tells a reinstall from the installed package
                // apart from a remote update.
                if (updater.sourceManifestURL == HotUpdateURLs.originalManifestFilePath)
                {
                    ShowTips(mImportantFileMissing ? FirstpassLanguage.MissingReinstall : FirstpassLanguage.Installing);
                }
                else
                {
                    ShowTips(FirstpassLanguage.Updating);
                }
                SetViewType(ViewType.Loading);
                break;
            case Updater.ExecuteState.PostLoadAllPackages:
                HttpFootStep.Instance.AddBeforeGameStep(kBeforeGameRecord.kGameDecompress);
                break;
            case Updater.ExecuteState.PreLoadAllFiles:
                ShowTips(FirstpassLanguage.Updating);
                SetViewType(ViewType.Loading);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// IO, access and network errors show the download failure view with a matching message, and
    /// any other value is only recorded. In every case mAllProcessDone is set so callers stop, and
    /// the recorded error keeps the game from starting.
    /// </summary>
    void HandleException(Updater.UpdateError error)
    {
        mUpdateError = error;
        switch (error)
        {
            case Updater.UpdateError.IOException:
            case Updater.UpdateError.UnauthorizedAccessException:
                SetDownloadFailContentText(FirstpassLanguage.FailedIO);
                SetViewType(ViewType.ShowDownloadFailure);
                break;
            case Updater.UpdateError.NetworkException:
                SetDownloadFailContentText(FirstpassLanguage.FailedNetwork);
                SetViewType(ViewType.ShowDownloadFailure);
                break;
            default:
                break;
        }

        mAllProcessDone = true;
    }

    void PreLoadPackageEntry(Updater updater, UpdatePackageEntry entry)
    {
        bool isOriginal = updater.sourceManifestURL == HotUpdateURLs.originalManifestFilePath;
        string msg = string.Format(isOriginal ? FirstpassLanguage.Extracting_A1 : FirstpassLanguage.Loading_A1, entry.Key);
        ShowSubTips(msg);
    }

    void PreUncompressPackageEntry(Updater updater, UpdatePackageEntry entry)
    {
        string msg = string.Format(FirstpassLanguage.Uncompressing_A1, entry.Key);
        ShowSubTips(msg);
    }

    void PreLoadFileEntry(Updater updater, UpdateFileEntry entry)
    {
        // The size shown is capped at 150 MB, so a total of 200 MB shows as 150MB (157286400 bytes
        // divided by 1048576 is 150).
        string msg = string.Format(FirstpassLanguage.Loading2_A2, HotUpdateUtility.GetReadableSizeString(updater.totalFileSize > 150 * 1024 * 1024 ? 150 * 1024 * 1024 : updater.totalFileSize));
        ShowSubTips(msg);
    }

    void OnShowUpdateContent(Updater updater, long size, string content)
    {
        SetUpdateSizeText(size);
        SetUpdateContentText(content);
        SetViewType(ViewType.ShowUpdateContent);
    }

    /// <summary>
    /// Looks up the child objects by name under this transform. A renamed or missing child makes
    /// Find return null, and the GetComponent call that follows throws.
    /// </summary>
    void InitView()
    {
        var ui = transform;

        mLoadingTrans = ui.Find("Loading");
        mSlider = mLoadingTrans.Find("Slider").GetComponent<Slider>();
        mSliderText = mSlider.transform.Find("Text").GetComponent<Text>();
        // Each slider updates its own percent label through onValueChanged, so ShowProgress only
        // has to set the value.
        mSlider.onValueChanged.AddListener(OnSliderValueChanged);
        mSlider.value = 0;

        mSubSlider = mLoadingTrans.Find("SubSlider").GetComponent<Slider>();
        mSubSliderText = mSubSlider.transform.Find("Text").GetComponent<Text>();
        mSubSlider.onValueChanged.AddListener(OnSubSliderValueChanged);
        mSubSlider.value = 0;

        mTips = mLoadingTrans.Find("Tips").GetComponent<Text>();
        mSubTips = mLoadingTrans.Find("SubTips").GetComponent<Text>();

        mUpdateContentTrans = ui.Find("UpdateContent");
        mDownloadButton = mUpdateContentTrans.Find("Content/DownloadButton").GetComponent<Button>();
        mDownloadButton.onClick.AddListener(OnDownloadUpdateButtonClick);
        mQuitButton = mUpdateContentTrans.Find("Content/QuitButton").GetComponent<Button>();
        mQuitButton.onClick.AddListener(OnQuitGameButtonClick);
        mSizeText = mUpdateContentTrans.Find("Content/SizeText").GetComponent<Text>();
        mContentText = mUpdateContentTrans.Find("Content/ScrollText").GetComponent<ScrollRect>().content.Find("Text").GetComponent<Text>();

        mUpdateFailureTrans = ui.Find("UpdateFailure");
        mFailureDownloadButton = mUpdateFailureTrans.Find("Content/DownloadButton").GetComponent<Button>();
        mFailureDownloadButton.onClick.AddListener(OnDownloadGameButtonClick);
        mFailureQuitButton = mUpdateFailureTrans.Find("Content/QuitButton").GetComponent<Button>();
        mFailureQuitButton.onClick.AddListener(OnQuitGameButtonClick);

        mDownloadFailureTrans = ui.Find("DownloadFailure");
        mDownloadFailureContinueButton = mDownloadFailureTrans.Find("Content/ContinueButton").GetComponent<Button>();
        mDownloadFailureContinueButton.onClick.AddListener(OnContinueButtonClick);
        mDownloadFailureFailureQuitButton = mDownloadFailureTrans.Find("Content/QuitButton").GetComponent<Button>();
        mDownloadFailureFailureQuitButton.onClick.AddListener(OnQuitGameButtonClick);
        mDownloadFailureContentText = mDownloadFailureTrans.Find("Content/Content").GetComponent<Text>();
    }

    /// <summary>
    /// Has an effect only while an Updater exists, because the flag is set on that Updater.
    /// </summary>
    void OnDownloadUpdateButtonClick()
    {
        if (mCurrentUpdater != null)
        {
            mCurrentUpdater.continueFromInqury = true;
        }
    }

    void OnDownloadGameButtonClick()
    {
        Debug.LogWarning("Download game hasn't implementation.");
    }

    /// <summary>
    /// Reset has to run first so that the old Updater is destroyed and mAllProcessDone is false
    /// before the check starts again.
    /// </summary>
    void OnContinueButtonClick()
    {
        Reset();
        StartCoroutine(CheckUpdate());
    }

    void OnQuitGameButtonClick()
    {
        Application.Quit();
    }

    /// <summary>
    /// Formats with p0, so 0.456 becomes 46 percent in the current culture's percent layout.
    /// </summary>
    public static string ProgressToPercentText(float p)
    {
        return string.Format("{0:p0}", p);
    }

    void OnSliderValueChanged(float v)
    {
        mSliderText.text = ProgressToPercentText(v);
    }

    void OnSubSliderValueChanged(float v)
    {
        mSubSliderText.text = ProgressToPercentText(v);
    }

    /// <summary>
    /// Shows one panel group for the view, and the loading panel serves both MainStepLoading and
    /// Loading.
    /// </summary>
    void SetViewType(ViewType vt)
    {
        mLoadingTrans.gameObject.SetActive(vt == ViewType.MainStepLoading || vt == ViewType.Loading);
        mSubSlider.gameObject.SetActive(vt == ViewType.Loading);
        mSubTips.gameObject.SetActive(vt == ViewType.Loading);
        mUpdateContentTrans.gameObject.SetActive(vt == ViewType.ShowUpdateContent);
        mUpdateFailureTrans.gameObject.SetActive(vt == ViewType.ShowVersionFailure);
        mDownloadFailureTrans.gameObject.SetActive(vt == ViewType.ShowDownloadFailure);
        mCurrentViewType = vt;
    }

    void SetUpdateSizeText(long size)
    {
        mSizeText.text = HotUpdateUtility.GetReadableSizeString(size);
    }

    void SetUpdateContentText(string text)
    {
        mContentText.text = text;
    }

    void SetDownloadFailContentText(string text)
    {
        mDownloadFailureContentText.text = text;
    }

    /// <summary>
    /// Unity's null check also skips sliders that have been destroyed.
    /// </summary>
    void ShowProgress(float progress)
    {
        if (mSlider)
            mSlider.value = progress;
    }

    void ShowSubProgress(float progress)
    {
        if (mSubSlider)
            mSubSlider.value = progress;
    }

    void ShowTips(string msg)
    {
        if (mTips)
            mTips.text = msg;
    }

    void ShowSubTips(string msg)
    {
        if (mSubTips)
            mSubTips.text = msg;
    }


    /// <summary>
    /// 切换到主加载界面
    /// </summary>
    public void SetViewToLoadingMain()
    {
        // Does nothing before InitView has run, since mLoadingTrans is still null at that point.
        if (mLoadingTrans)
        {
            SetViewType(ViewType.MainStepLoading);
            ShowTips(FirstpassLanguage.Loading);
            ShowProgress(0f);                     
        }        
    }

    /// <summary>
    /// 设置加载进度
    /// </summary>
    public void SetLoadingProgress(float progress)
    {
        ShowProgress(progress);     
    }
}
