/*
 * Drives the GCloud Puffer resource manager for one resource folder through three Unity
 * coroutines: initialization, restore of local files, and batch download. Each coroutine reports
 * progress and errors through UpdateGlobalVariables and leaves a final state in
 * resourceFinalState. InitParams must first return true to build the PufferConfig and obtain the
 * manager; InitPufferResourceProgress then passes this object as the callback sink. The
 * IPufferCallBack methods log at once and enqueue their state changes on
 * GcloudCallbacksQueueManager, while the coroutines poll those shared fields with WaitWhile until
 * a queued action moves a state off eWaiting. Update pumps the manager every frame and can
 * periodically kill processes with a fixed name, and OnDestroy tears the manager down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Diagnostics;
using System.Text;
using GCloud.Puffer;
using ICSharpCode.SharpZipLib.Zip;

public class PufferRestoreMgr : MonoBehaviour, IPufferCallBack
{

    /// <summary>
    /// Set by InitParams from the factory; Update and OnDestroy check it for null, while the
    /// coroutines call it without checking.
    /// </summary>
    private IPufferMgrInterface pufferMgr;

    private PufferConfig pufferConfig;

    /// <summary>
    /// Read by the caller after a coroutine ends: finalState is written at the end of each
    /// coroutine, and the file-list counters grow as OnPufferFileListItem actions run.
    /// </summary>
    public ResourceDownloadResult resourceFinalState = new ResourceDownloadResult();

    /// <summary>
    /// Each coroutine writes only its own success or failure pair, so the value reflects whichever
    /// coroutine finished last.
    /// </summary>
    public enum PufferResourceState
    {
        eInitFailed,
        eInitSuccess,
        eRestoreFailed,
        eRestoreSuccess,
        eDownloadFailed,
        eDownloadSuccess
    }

    private string resDirPath;

    private string resourceFolderName;

    private string resourceDisplayName;

    /// <summary>
    /// Set by OnDownloadBatchProgress when a report has nowSize below totalSize; Update then counts
    /// frames toward KillGameProcess.
    /// </summary>
    private bool needKillGameProcess = false;

    private const int frameIntervalForKill = 60;

    /// <summary>
    /// Static, so the frame count is shared by every instance; it is reset to 0 after each kill.
    /// </summary>
    private static int frameCount = 0;

    /// <summary>
    /// Coroutines wait while a result is eWaiting, and queued callback actions move it to eSuccess
    /// or eFailed.
    /// </summary>
    private enum State
    {
        eNone,
        eWaiting,
        eSuccess,
        eFailed
    }
    
    //Init相关
    class TaskSimpleResult
    {
        public State state;
        public uint errorCode = 0;
    }
    /// <summary>
    /// A single init result reused across retries; the queued action from OnInitReturn overwrites
    /// it.
    /// </summary>
    private TaskSimpleResult initState = new TaskSimpleResult();

    //Download相关
    class DownloadBatchResult
    {
        /// <summary>
        /// Starts in eWaiting so a coroutine can wait on it as soon as it is registered; only a
        /// PBT_BatchTask return changes it.
        /// </summary>
        public State state = State.eWaiting;
        public uint errorCode = 0;
        public string strRet; //目前主要是文件名重复后提示检查文件名的问题
        /// <summary>
        /// Keyed by file id, so repeated failure reports for one file keep one entry holding the
        /// latest details; the keys feed the next DownloadBatchList retry.
        /// </summary>
        public Dictionary<uint, FailedFileInfo> failedFileList = new Dictionary<uint, FailedFileInfo>();
        
        private ulong batchTaskId = UInt64.MaxValue;
        public DownloadBatchResult(ulong taskId)
        {
            batchTaskId = taskId;
        }
        /// <summary>
        /// Value type: updating an entry means reading a copy, changing it and storing it back, as
        /// OnDownloadBatchReturn does.
        /// </summary>
        public struct FailedFileInfo
        {
            public ulong batchTaskId;
            public uint errorCode;
            public PufferBatchDownloadType batchType;
            public string strRet;
        }
    }


    //Restore相关
    private const int InitResMaxRetryCount = 3;
    /// <summary>
    /// With 3 attempts, asynchronous failures add at most 3 seconds of delay; an immediate false
    /// from InitResManager retries without waiting.
    /// </summary>
    private const int InitResRetryDelaySeconds = 1;

    //应对服务器压力过大
    private const int DownloadBatchListMaxRetryCount = 5;
    /// <summary>
    /// Each DownloadBatchList retry waits this long first, so five retries spend at least 50
    /// seconds waiting.
    /// </summary>
    private const int DownloadBatchListRetryDelaySeconds = 10;

    private bool resourceNeedRestore = false;
    /// <summary>
    /// Tasks started by the restore coroutine, keyed by task id; OnDownloadBatchProgress uses
    /// membership here to label progress as a restore rather than a download.
    /// </summary>
    private Dictionary<ulong, DownloadBatchResult> restoreBatches = new Dictionary<ulong, DownloadBatchResult>();
    
    /// <summary>
    /// Stores names and builds the config without contacting the server, and returns false when the
    /// factory yields no manager. Example: a download path C:\x and folder res give C:\x\res,
    /// stored as C:/x/res.
    /// </summary>
    public bool InitParams(string url, uint id, string folderName, string displayName, bool needRestore)
    {
        resourceDisplayName = displayName;
        resourceFolderName = folderName;
        resDirPath = UpdateManager.GetPufferDownloadPath() + Path.DirectorySeparatorChar + folderName;
        resDirPath = resDirPath.Replace(@"\", "/");

        resourceNeedRestore = needRestore;

        pufferConfig = new PufferConfig();
        pufferConfig.resDir = resDirPath;
        pufferConfig.pufferProductId = id;
        pufferConfig.pufferServerUrl = url;
        pufferConfig.needFileRestore = needRestore;
        pufferConfig.maxDownTask = 10;
        pufferConfig.maxDownloadsPerTask = 5;
        pufferConfig.maxDownloadSpeed = 1073741824; //1024 * 1024 * 1024
        pufferConfig.showFileList = ShowCurrentFileListType.Puffer_ShowCurrentFileList_None;
        // Create must come before Get; OnDestroy releases the manager from the same factory.
        PufferFactory.GetInstance().CreatePufferMgr();
        pufferMgr = PufferFactory.GetInstance().GetPufferMgr();
        return pufferMgr != null;
    }

    /// <summary>
    /// Tries initialization up to InitResMaxRetryCount times and stops at the first eSuccess; the
    /// state left after the loop decides the final outcome and error text.
    /// </summary>
    public IEnumerator InitPufferResourceProgress()
    {
        for (int retry = 0; retry < PufferRestoreMgr.InitResMaxRetryCount; retry++)
        {
            UpdateGlobalVariables.amount = 0;
            UpdateGlobalVariables.text = "正在初始化" + resourceDisplayName + " (0%)";
            LogUtils.LogNormalEvent(string.Format("{0} InitResManager No.{1} try...", resourceFolderName, retry + 1));
            
            bool result = pufferMgr.InitResManager(pufferConfig, this);
            if (result)
            {
                // Reset before waiting, because both the initial eNone and an earlier eFailed
                // would let WaitWhile end at once.
                initState.state = State.eWaiting;
                // Ends only when the queued OnInitReturn action sets success or failure; there is
                // no timeout.
                yield return new WaitWhile(() => { return initState.state == State.eWaiting; });
                if (initState.state == State.eFailed)
                {
                    LogUtils.LogNormalEvent(string.Format("{0} Init No.{1} try progressively failed", resourceFolderName, retry + 1));
                    yield return new WaitForSeconds(PufferRestoreMgr.InitResRetryDelaySeconds);
                }
                else if (initState.state == State.eSuccess)
                {
                    break;
                }
            }
            else
            {
                // This branch leaves initState.errorCode unchanged, so the reported code comes
                // from the last asynchronous return, or stays 0 if none came.
                initState.state = State.eFailed;
                LogUtils.LogError(string.Format("{0} Init No.{1} try Immediately failed", resourceFolderName, retry + 1));
            }
        }

        // The counters logged here were accumulated by OnPufferFileListItem during init.
        if (initState.state == State.eSuccess)
        {
            LogUtils.LogNormalEvent(string.Format("{0} Init success, FileNoUpgradeDownload {1} FileUpgradeAdded {2} FileUpgradeDelete {3} FileUpgradeUpdate {4}", 
                resourceFolderName, 
                resourceFinalState.fileMd5NotChangeOrNoLocalEifsCache,
                resourceFinalState.fileMd5AddCount,
                resourceFinalState.fileMd5DeleteCount,
                resourceFinalState.fileMd5UpdateCount
                ));
            resourceFinalState.finalState = PufferResourceState.eInitSuccess;
        }
        else
        {
            LogUtils.LogError(string.Format("{0} Init failed", resourceFolderName));
            resourceFinalState.finalState = PufferResourceState.eInitFailed;
            UpdateGlobalVariables.errorText = string.Format("{0} 初始化失败，错误码 {1}", resourceDisplayName,  initState.errorCode);
            UpdateGlobalVariables.errorCode = initState.errorCode;
        }
    }

    /// <summary>
    /// Restores local files, then retries only the failed file ids; the outcome goes to
    /// resourceFinalState and, on failure, to the global error text and code.
    /// </summary>
    public IEnumerator RestorePufferResourceProgress()
    {
        ulong currentTaskId = UInt64.MaxValue;
        DownloadBatchResult currentTaskResult = null;
        TaskSimpleResult restoreResultState = new TaskSimpleResult();
        
        UpdateGlobalVariables.amount = 0;
        UpdateGlobalVariables.text = "正在修复" + resourceDisplayName + " (0%)";

        LogUtils.LogNormalEvent(string.Format("{0} StartRestoreFiles", resourceFolderName));
        
        // UInt64.MaxValue is treated as no task started, which this method counts as success with
        // nothing to restore.
        ulong restoreTaskId = pufferMgr.StartRestoreFiles();
        if (restoreTaskId == UInt64.MaxValue)
        {
            LogUtils.LogNormalEvent(string.Format("{0} Restore success, nothing to restore", resourceFolderName));
            restoreResultState.state = State.eSuccess;
            restoreResultState.errorCode = 0;
        }
        else
        {
            currentTaskId = restoreTaskId;
            currentTaskResult = new DownloadBatchResult(currentTaskId);

            // Registered before waiting so OnDownloadBatchReturn can match this task id;
            // Dictionary.Add throws if the id is already a key.
            this.restoreBatches.Add(currentTaskId, currentTaskResult);
            yield return new WaitWhile(() => { return currentTaskResult.state == State.eWaiting; });
            if (currentTaskResult.state == State.eSuccess)
            {
                LogUtils.LogNormalEvent(string.Format("{0} Restore success, with files fixed", resourceFolderName));
                restoreResultState.state = State.eSuccess;
                restoreResultState.errorCode = currentTaskResult.errorCode;
            }
            else
            {
                LogUtils.LogNormalEvent(string.Format("{0} Restore download failed with {1} files failed", resourceFolderName, currentTaskResult.failedFileList.Count));

                //移除原先任务并结束下载流程
                pufferMgr.RemoveTask(currentTaskId);
                
                //进入手动重试流程，部分重试时需要用新taskId
                if (currentTaskResult.failedFileList.Count == 0)
                {
                    // A failure without any per-file report leaves nothing to retry, so the
                    // failure is final.
                    restoreResultState.state = State.eFailed;
                    restoreResultState.errorCode = currentTaskResult.errorCode;
                    UpdateGlobalVariables.errorText = string.Format("{0} 下载失败，未获取到失败文件，错误码 {1}, 信息 {2}", resourceDisplayName, currentTaskResult.errorCode, currentTaskResult.strRet);
                    UpdateGlobalVariables.errorCode = currentTaskResult.errorCode;
                }
                else
                {
                    // Each retry passes only the failed ids of the latest attempt; for example, 4
                    // failed files where the first retry fails 1 leave just that 1 for the next
                    // retry.
                    for (int retry = 0; retry < DownloadBatchListMaxRetryCount; retry++)
                    {
                        // The delay comes before every retry, including the first.
                        yield return new WaitForSeconds(DownloadBatchListRetryDelaySeconds);
                        LogUtils.LogNormalEvent(string.Format("{0} Restore try DownloadBatchList", resourceFolderName));

                        // Copied into a new list before currentTaskResult is replaced by the new
                        // batch.
                        List<uint> lastFailedFiles = new List<uint>(currentTaskResult.failedFileList.Keys);
                        currentTaskId = pufferMgr.DownloadBatchList(lastFailedFiles, true);
                        currentTaskResult = new DownloadBatchResult(currentTaskId);
                        this.restoreBatches.Add(currentTaskId, currentTaskResult);

                        yield return new WaitWhile(() => { return currentTaskResult.state == State.eWaiting; });
                        if (currentTaskResult.state == State.eFailed)
                        {
                            LogUtils.LogError(string.Format("{0} Restore DownloadBatchList No.{1} failed", resourceFolderName, retry));
                            pufferMgr.RemoveTask(currentTaskId);

                            // Written on each failed retry, so after the last one the error code
                            // of the final attempt is reported.
                            restoreResultState.state = State.eFailed;
                            restoreResultState.errorCode = currentTaskResult.errorCode;
                        }
                        else
                        {
                            restoreResultState.state = State.eSuccess;
                            restoreResultState.errorCode = currentTaskResult.errorCode;

                            break;
                        }
                    }
                }
            }
        }

        if (restoreResultState.state == State.eSuccess)
        {
            LogUtils.LogNormalEvent(string.Format("{0} Restore success", resourceFolderName));
            resourceFinalState.finalState = PufferResourceState.eRestoreSuccess;
        }
        else
        {
            LogUtils.LogError(string.Format("{0} Restore failed", resourceFolderName));
            resourceFinalState.finalState = PufferResourceState.eRestoreFailed;
            UpdateGlobalVariables.errorText = string.Format("{0} 修复失败，错误码 {1}", resourceDisplayName, restoreResultState.errorCode);
            UpdateGlobalVariables.errorCode = restoreResultState.errorCode;
        }
    }
    
    /// <summary>
    /// Downloads the bin directory as one batch, then retries only the failed file ids the same way
    /// the restore coroutine does, tracking its tasks in downloadBatches.
    /// </summary>
    public IEnumerator DownloadPufferResourceProgress()
    {
        ulong currentTaskId = UInt64.MaxValue;
        DownloadBatchResult currentTaskResult = null;

        UpdateGlobalVariables.amount = 0;
        UpdateGlobalVariables.text = "正在下载" + resourceDisplayName + " (0%)";

        LogUtils.LogNormalEvent(string.Format("{0} start DownloadBatchDir", resourceFolderName));
        
        //第一次整体下载的时候，用整包下载的方式
        currentTaskId = pufferMgr.DownloadBatchDir("bin", needHash: true);
        currentTaskResult = new DownloadBatchResult(currentTaskId);

        // downloadBatches is declared further down the class; registering before waiting lets the
        // return callback match the id.
        this.downloadBatches.Add(currentTaskId, currentTaskResult);
        yield return new WaitWhile(() => { return currentTaskResult.state == State.eWaiting; });
        if (currentTaskResult.state == State.eFailed)
        {
            LogUtils.LogNormalEvent(string.Format("{0} DownloadBatchDir failed with {1} files failed", resourceFolderName, currentTaskResult.failedFileList.Count));

            //移除原先任务并结束下载流程
            pufferMgr.RemoveTask(currentTaskId);

            //进入手动重试流程，部分重试时需要用新taskId
            if (currentTaskResult.failedFileList.Count == 0)
            {
                UpdateGlobalVariables.errorText = string.Format("{0} 下载失败，未获取到失败文件，错误码 {1}, 信息 {2}", resourceDisplayName, currentTaskResult.errorCode, currentTaskResult.strRet);
                UpdateGlobalVariables.errorCode = currentTaskResult.errorCode;
            }
            else
            {
                for (int retry = 0; retry < DownloadBatchListMaxRetryCount; retry++)
                {
                    yield return new WaitForSeconds(DownloadBatchListRetryDelaySeconds);
                    LogUtils.LogNormalEvent(string.Format("{0} try DownloadBatchList", resourceFolderName));


                    List<uint> lastFailedFiles = new List<uint>(currentTaskResult.failedFileList.Keys);
                    currentTaskId = pufferMgr.DownloadBatchList(lastFailedFiles, needHash: true);
                    currentTaskResult = new DownloadBatchResult(currentTaskId);
                    this.downloadBatches.Add(currentTaskId, currentTaskResult);
                    
                    yield return new WaitWhile(() => { return currentTaskResult.state == State.eWaiting; });
                    if (currentTaskResult.state == State.eFailed)
                    {
                        LogUtils.LogError(string.Format("{0} DownloadBatchList No.{1} failed", resourceFolderName, retry));
                        pufferMgr.RemoveTask(currentTaskId);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        // currentTaskResult is the last batch tried, so a success on any retry counts as overall
        // success.
        if (currentTaskResult.state == State.eSuccess)
        {
            resourceFinalState.finalState = PufferResourceState.eDownloadSuccess;
            LogUtils.LogNormalEvent(string.Format("{0} DownloadBatch success", resourceFolderName));
        }
        else
        {
            resourceFinalState.finalState = PufferResourceState.eDownloadFailed;
            LogUtils.LogError(string.Format("{0} DownloadBatch failed", resourceFolderName));
            UpdateGlobalVariables.errorText = string.Format("{0} 下载失败，错误码 {1}, 信息 {2}", resourceDisplayName, currentTaskResult.errorCode, currentTaskResult.strRet);
            UpdateGlobalVariables.errorCode = currentTaskResult.errorCode;
        }
    }

    /// <summary>
    /// Pumps the manager once per frame; once needKillGameProcess is set, every frame is counted
    /// and every 60th counted frame calls KillGameProcess.
    /// </summary>
    void Update()
    {
        if (pufferMgr != null)
        {
            pufferMgr.Update();
        }

        if (needKillGameProcess)
        {
            PufferRestoreMgr.frameCount++;
            if (PufferRestoreMgr.frameCount >= PufferRestoreMgr.frameIntervalForKill)
            {
                PufferRestoreMgr.frameCount = 0;
                KillGameProcess();
            }
        }
    }
    
    /// <summary>
    /// Shuts the manager down before releasing it from the factory.
    /// </summary>
    void OnDestroy()
    {
        if (pufferMgr != null)
        {
            pufferMgr.UnInitResManager();
            PufferFactory.GetInstance().ReleasePufferMgr();
        }
    }
    

    #region IPufferCallback
    /// <summary>
    /// Logs at once but defers the state change to GcloudCallbacksQueueManager; the waiting init
    /// coroutine sees the result only after the queued action runs.
    /// </summary>
    public void OnInitReturn(bool isSuccess, uint errorCode)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnInitReturn isSuccess {1} errorCode {2}", resourceFolderName, isSuccess, errorCode));

        Managers.GcloudCallbacksQueueManager.Instance.AddCallbackToQueue(() =>
        {
            LogUtils.LogNormalEvent(string.Format("{0} OnInitReturn result {1} errorCode {2}", resourceFolderName, isSuccess, errorCode));
            
            initState.state = isSuccess ? State.eSuccess : State.eFailed;
            initState.errorCode = errorCode;
        });
    }

    /// <summary>
    /// Maps each init stage to a label and sets progress, dividing in double and guarding totalSize
    /// 0. Example: nowSize 50 and totalSize 200 give amount 0.25, shown as 25%.
    /// </summary>
    public void OnInitProgress(PufferInitStage stage, uint nowSize, uint totalSize)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnInitProgress stage {1} nowSize {2} totalSize {3}", resourceFolderName, stage, nowSize, totalSize));

        Managers.GcloudCallbacksQueueManager.Instance.AddCallbackToQueue(() =>
        {            
            string stageStr = string.Empty;
            switch (stage)
            {
                case PufferInitStage.PIS_Start:
                    stageStr = string.Empty;
                    break;
                case PufferInitStage.PIS_DownResSnapshot:
                    stageStr = "正在加载资源快照";
                    break;
                case PufferInitStage.PIS_UpdateFileList:
                    stageStr = "正在更新文件列表";
                    break;
                case PufferInitStage.PIS_GetResURL:
                    stageStr = "正在准备文件地址";
                    break;
                case PufferInitStage.PIS_GETFILELIST:
                    stageStr = "正在获取文件列表";
                    break;
            }
            UpdateGlobalVariables.amount = totalSize != 0 ? (float)((double)nowSize / totalSize) : 0;
            UpdateGlobalVariables.text = string.Format("正在检查{0} {1} ({2:F0}%)", resourceDisplayName, stageStr, UpdateGlobalVariables.amount * 100);
        });
    }

    /// <summary>
    /// Only logged; batch results reach the coroutines through OnDownloadBatchReturn.
    /// </summary>
    public void OnDownloadReturn(ulong taskId, uint fileid, bool isSuccess, uint errorCode)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnDownloadReturn taskId {1} fileid {2} isSuccess {3} errorCode {4}", resourceFolderName, taskId, fileid, isSuccess, errorCode));
    }

    public void OnDownloadProgress(ulong taskId, ulong nowSize, ulong totalSize)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnDownloadProgress taskId {1} nowSize {2} totalSize {3}", resourceFolderName, taskId, nowSize, totalSize));
    }
    
    /// <summary>
    /// Only logged; the restore coroutine follows its task through OnDownloadBatchReturn.
    /// </summary>
    public void OnRestoreReturn(bool isSuccess, uint errorCode)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnRestoreReturn isSuccess {1} errorCode {2}", resourceFolderName, isSuccess, errorCode));
    }

    /// <summary>
    /// Like OnInitProgress, but the percentage is rounded with Mathf.Round, so an amount of 0.456
    /// shows as 46%.
    /// </summary>
    public void OnRestoreProgress(PufferRestoreStage stage, uint nowSize, uint totalSize)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnRestoreProgress stage {1} nowSize {2} totalSize {3}", resourceFolderName, stage, nowSize, totalSize));

        Managers.GcloudCallbacksQueueManager.Instance.AddCallbackToQueue(() =>
        {
            string stageStr = string.Empty;
            switch (stage)
            {
                case PufferRestoreStage.PIS_StartRestore:
                    stageStr = "开始增量资源检查";
                    break;
                case PufferRestoreStage.PIS_LoadLocalFilelist:
                    stageStr = "正在加载本地资源文件";
                    break;
                case PufferRestoreStage.PIS_CheckFilelistMd5:
                    stageStr = "正在检查文件对应MD5";
                    break;
                case PufferRestoreStage.PIS_RestoreEnd:
                    stageStr = "正在准备完成增量资源修复";
                    break;
            }
            UpdateGlobalVariables.amount = totalSize != 0 ? (float)nowSize / totalSize : 0;
            UpdateGlobalVariables.text = string.Format("正在扫描{0} {1} ({2}%)", resourceDisplayName, stageStr, Mathf.Round(UpdateGlobalVariables.amount * 100));
        });
    }

    private Dictionary<ulong, DownloadBatchResult> downloadBatches = new Dictionary<ulong, DownloadBatchResult>();

    /// <summary>
    /// Routes a batch report to its registered DownloadBatchResult. PBT_BatchTask ends the wait
    /// with the final state, error code and message, PBT_FileTask records a failed file, and
    /// PBT_FileTask_Retry is ignored.
    /// </summary>
    public void OnDownloadBatchReturn(ulong batchTaskId, uint fileid, bool isSuccess, uint errorCode, PufferBatchDownloadType batchType, string strRet)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnDownloadBatchReturn batchTaskId {1} fileid {2} isSuccess {3} errorCode {4} batchType {5} strRet {6}", resourceFolderName, batchTaskId, fileid, isSuccess, errorCode, batchType, strRet));

        Managers.GcloudCallbacksQueueManager.Instance.AddCallbackToQueue(() =>
        {
            LogUtils.LogNormalEvent(string.Format("{0} OnDownloadBatchReturn batchTaskId {1} fileid {2} result {3} errorCode {4} batchType {5} strRet {6}", resourceFolderName, batchTaskId, fileid, isSuccess, errorCode, batchType, strRet));

            DownloadBatchResult batch = null;
            // downloadBatches is checked first, so an id present in both maps would update only
            // the download entry; ids found in neither are logged and dropped.
            if (this.downloadBatches.ContainsKey(batchTaskId))
            {
                batch = this.downloadBatches[batchTaskId];
            }
            else if (this.restoreBatches.ContainsKey(batchTaskId))
            {
                batch = this.restoreBatches[batchTaskId];
            }
            if (batch == null)
            {
                LogUtils.LogNormalEvent(string.Format("{0} OnDownloadBatchReturn taskid {1} not match any download task", resourceFolderName, batchTaskId));
                return;
            }

            switch (batchType)
            {
                case PufferBatchDownloadType.PBT_BatchTask:
                    batch.state = isSuccess ? State.eSuccess : State.eFailed;
                    batch.errorCode = errorCode;
                    batch.strRet = strRet;
                    break;
                case PufferBatchDownloadType.PBT_FileTask:
                    // A MaxValue file id carries no file, and a file that succeeded is not failed; neither is recorded.
                    if (fileid != UInt32.MaxValue && !isSuccess)
                    {
                        if (!batch.failedFileList.ContainsKey(fileid))
                        {
                            batch.failedFileList.Add(fileid, default(DownloadBatchResult.FailedFileInfo));
                        }

                        // Read, change and store back, because indexing a dictionary of structs
                        // yields a copy.
                        DownloadBatchResult.FailedFileInfo failedFile = batch.failedFileList[fileid];
                        failedFile.batchTaskId = batchTaskId;
                        failedFile.errorCode = errorCode;
                        failedFile.batchType = batchType;
                        failedFile.strRet = strRet;
                        batch.failedFileList[fileid] = failedFile;
                    }
                    break;
                case PufferBatchDownloadType.PBT_FileTask_Retry:
                    break;
            }
        });
    }

    public void OnDownloadBatchProgress(ulong batchTaskId, ulong nowSize, ulong totalSize)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnDownloadBatchProgress batchTaskId {1} nowSize {2} totalSize {3}", resourceFolderName, batchTaskId, nowSize, totalSize));

        // The flag is set directly in the callback, not through the queue.
        if (nowSize < totalSize)
        {
            this.needKillGameProcess = true;
        }

        Managers.GcloudCallbacksQueueManager.Instance.AddCallbackToQueue(() =>
        {
            UpdateGlobalVariables.amount = totalSize != 0 ? (float)nowSize / totalSize : 0;

            // Divided twice by 1024 to get MB; values of 1 or below are shown as KB by multiplying
            // back, so 0.5 shows as 512.00KB/s.
            double speed = this.pufferMgr.GetCurrentSpeed() / 1024 / 1024;
            string speedStr = speed > 1 ? string.Format("速度{0:F2}MB/s", speed) : string.Format("速度{0:F2}KB/s", speed * 1024);

            string actionStr = this.restoreBatches.ContainsKey(batchTaskId) ? "修复" : "下载";
            // totalSize is an integer, so its MB value is truncated while nowSize keeps two
            // decimals: 5,500,000 bytes shows as 5MB.
            UpdateGlobalVariables.text = string.Format("正在{0}{1} [{2:F2}MB/{3}MB] ({4}%) {5}", actionStr, resourceDisplayName, (float)nowSize / 1024 / 1024, totalSize / 1024 / 1024, Mathf.Round(UpdateGlobalVariables.amount * 100), speedStr);
        });
    }

    /// <summary>
    /// Holds the final state plus per-status counts of file-list items reported during init.
    /// </summary>
    public class ResourceDownloadResult
    {
        public PufferResourceState finalState;
        public uint fileMd5DeleteCount;
        public uint fileMd5UpdateCount;
        public uint fileMd5AddCount;
        public uint fileMd5NotChangeOrNoLocalEifsCache;
    }

    /// <summary>
    /// Counts each file-list item under its status; statuses not listed below are not counted.
    /// </summary>
    public void OnPufferFileListItem(string fileName, PufferFileListStatus st)
    {
        LogUtils.LogDetailInfo(string.Format("[DebugPufferCallback] {0} OnPufferFileListItem fileName {1} st {2}", resourceFolderName, fileName, st));

        Managers.GcloudCallbacksQueueManager.Instance.AddCallbackToQueue(() =>
        {
            switch (st)
            {
                case PufferFileListStatus.Puffer_FileListStatus_Add:
                    this.resourceFinalState.fileMd5AddCount++;
                    break;
                case PufferFileListStatus.Puffer_FileListStatus_Delete:
                    this.resourceFinalState.fileMd5DeleteCount++;
                    break;
                case PufferFileListStatus.Puffer_FileListStatus_Update:
                    this.resourceFinalState.fileMd5UpdateCount++;
                    break;
                case PufferFileListStatus.Puffer_FileListStatus_Normal:
                    this.resourceFinalState.fileMd5NotChangeOrNoLocalEifsCache++;
                    break;
            }
        });
    }
    #endregion


    #region kill process

    /// <summary>
    /// Kills every running process with exactly this name and disposes each handle.
    /// </summary>
    public void KillGameProcess()
    {
        Process[] processes = Process.GetProcessesByName("qsgame");
        foreach (Process p in processes)
        {
            p.Kill();
            p.Dispose();
        }
    }

    #endregion

    /// <summary>
    /// Formats a number of seconds without zero padding: 3725 gives 1:2:5, 65 gives 1:5, 42 gives
    /// 42. Hours is the TimeSpan component, so whole days are dropped and 90000 gives 1:0:0.
    /// </summary>
    public string GetNeedTimeStr(int totalTime)
    {
        TimeSpan timerSpan = new TimeSpan(0, 0, totalTime);
        string timeStr = string.Empty;
        if (timerSpan.Hours > 0)
        {
            timeStr = string.Format("{0}:{1}:{2}", timerSpan.Hours, timerSpan.Minutes, timerSpan.Seconds);
        }
        else if (timerSpan.Minutes > 0)
        {
            timeStr = string.Format("{0}:{1}", timerSpan.Minutes, timerSpan.Seconds);
        }
        else
        {
            timeStr =  timerSpan.Seconds.ToString();
        }
        return timeStr;
    }

    /// <summary>
    /// Writes the relative path of every file under the AssetBundles folder, each followed by ';',
    /// to OutFiles.txt in the resource directory; it returns without writing when the folder is
    /// missing.
    /// </summary>
    public void BuildFileList()
    {
        LogUtils.LogNormalEvent(string.Format("{0} BuildFileList start {1}", resourceFolderName, Time.realtimeSinceStartup));
        string fullOutFilesTxtPath = resDirPath + "/OutFiles.txt";
        
        string folder = resDirPath + "/" + "bin/pc/qsgame_Data/StreamingAssets/AssetBundles/";
        if (!Directory.Exists(folder))
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        string[] strFiles = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);
        HashSet<string> filepathSet = new HashSet<string>();
        for (int i = 0; i < strFiles.Length; ++i)
        {
            // Backslashes become slashes first so the prefix matches: .../AssetBundles/ui/a.ab
            // becomes ui/a.ab.
            string filepath = strFiles[i].Replace(@"\", "/").Replace(folder, string.Empty);
            sb.Append(filepath + ";");
            filepathSet.Add(filepath);
        }

        // The file is created empty and then overwritten, so it holds only this run's list.
        FileStream fs = File.Create(fullOutFilesTxtPath);
        fs.Close();
        File.WriteAllText(fullOutFilesTxtPath, sb.ToString());
    }
}
