// Stand-in for the GCloud Puffer resource SDK and its resource server: not the SDK, a small working
// replacement written from PufferRestoreMgr's calls. The server is a local folder (a path or a
// file:// URL) holding one folder per product id, whose files are that product's resources; a file's
// id is its place in the product's list. Work is done in Update(), which the caller pumps each frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace GCloud.Puffer
{
    public enum ShowCurrentFileListType
    {
        Puffer_ShowCurrentFileList_None
    }

    public enum PufferInitStage
    {
        PIS_Start,
        PIS_GetResURL,
        PIS_DownResSnapshot,
        PIS_GETFILELIST,
        PIS_UpdateFileList
    }

    public enum PufferRestoreStage
    {
        PIS_StartRestore,
        PIS_LoadLocalFilelist,
        PIS_CheckFilelistMd5,
        PIS_RestoreEnd
    }

    public enum PufferBatchDownloadType
    {
        PBT_BatchTask,
        PBT_FileTask,
        PBT_FileTask_Retry
    }

    public enum PufferFileListStatus
    {
        Puffer_FileListStatus_Normal,
        Puffer_FileListStatus_Add,
        Puffer_FileListStatus_Delete,
        Puffer_FileListStatus_Update
    }

    public class PufferConfig
    {
        public string resDir;
        public uint pufferProductId;
        public string pufferServerUrl;
        public bool needFileRestore;
        public uint maxDownTask;
        public uint maxDownloadsPerTask;
        public ulong maxDownloadSpeed;
        public ShowCurrentFileListType showFileList;
    }

    public interface IPufferCallBack
    {
        void OnInitReturn(bool isSuccess, uint errorCode);
        void OnInitProgress(PufferInitStage stage, uint nowSize, uint totalSize);
        void OnDownloadReturn(ulong taskId, uint fileid, bool isSuccess, uint errorCode);
        void OnDownloadProgress(ulong taskId, ulong nowSize, ulong totalSize);
        void OnRestoreReturn(bool isSuccess, uint errorCode);
        void OnRestoreProgress(PufferRestoreStage stage, uint nowSize, uint totalSize);
        void OnDownloadBatchReturn(ulong batchTaskId, uint fileid, bool isSuccess, uint errorCode, PufferBatchDownloadType batchType, string strRet);
        void OnDownloadBatchProgress(ulong batchTaskId, ulong nowSize, ulong totalSize);
        void OnPufferFileListItem(string fileName, PufferFileListStatus st);
    }

    public interface IPufferMgrInterface
    {
        bool InitResManager(PufferConfig config, IPufferCallBack callBack);
        void UnInitResManager();
        void Update();
        ulong StartRestoreFiles();
        ulong DownloadBatchDir(string dir, bool needHash);
        ulong DownloadBatchList(List<uint> fileIds, bool needHash);
        void RemoveTask(ulong taskId);
        double GetCurrentSpeed();
    }

    public class PufferFactory
    {
        private static readonly PufferFactory instance = new PufferFactory();
        private IPufferMgrInterface pufferMgr;

        public static PufferFactory GetInstance()
        {
            return instance;
        }

        public void CreatePufferMgr()
        {
            pufferMgr = new PufferMgr();
        }

        public IPufferMgrInterface GetPufferMgr()
        {
            return pufferMgr;
        }

        public void ReleasePufferMgr()
        {
            pufferMgr = null;
        }
    }

    internal class PufferMgr : IPufferMgrInterface
    {
        private const uint ErrorNoProduct = 1;
        private const uint ErrorCopy = 2;
        private const uint ErrorHash = 3;

        private class ServerFile
        {
            public string path;
            public string md5;
        }

        private class Task
        {
            public ulong id;
            public List<uint> fileIds;
            public bool needHash;
            public bool restore;
            public int next;
            public ulong bytesDone;
            public ulong bytesTotal;
            public bool failed;
            public uint errorCode;
            public string strRet = string.Empty;
            public Stopwatch clock = Stopwatch.StartNew();
        }

        private PufferConfig config;
        private IPufferCallBack callBack;
        private string productDir;
        private bool initPending;
        private readonly List<ServerFile> files = new List<ServerFile>();
        private readonly List<Task> tasks = new List<Task>();
        private ulong lastTaskId;
        private double speed;

        public bool InitResManager(PufferConfig config, IPufferCallBack callBack)
        {
            if (config == null || callBack == null)
                return false;
            this.config = config;
            this.callBack = callBack;
            initPending = true;
            return true;
        }

        public void UnInitResManager()
        {
            initPending = false;
            tasks.Clear();
            files.Clear();
        }

        /// <summary>Runs a pending init, else copies one file of the oldest task.</summary>
        public void Update()
        {
            if (initPending)
            {
                initPending = false;
                Init();
            }
            else if (tasks.Count > 0)
            {
                Work(tasks[0]);
            }
        }

        private void Init()
        {
            callBack.OnInitProgress(PufferInitStage.PIS_Start, 0, 1);
            string server = config.pufferServerUrl.StartsWith("file://") ? new Uri(config.pufferServerUrl).LocalPath : config.pufferServerUrl;
            productDir = Path.Combine(server, config.pufferProductId.ToString());
            callBack.OnInitProgress(PufferInitStage.PIS_GetResURL, 1, 1);
            if (!Directory.Exists(productDir))
            {
                callBack.OnInitReturn(false, ErrorNoProduct);
                return;
            }

            string[] paths = Directory.GetFiles(productDir, "*", SearchOption.AllDirectories);
            Array.Sort(paths, StringComparer.Ordinal);
            files.Clear();
            HashSet<string> known = new HashSet<string>();
            for (int i = 0; i < paths.Length; i++)
            {
                files.Add(new ServerFile { path = Relative(productDir, paths[i]), md5 = Md5(paths[i]) });
                known.Add(files[i].path);
                callBack.OnInitProgress(PufferInitStage.PIS_DownResSnapshot, (uint)i + 1, (uint)paths.Length);
            }

            callBack.OnInitProgress(PufferInitStage.PIS_GETFILELIST, 0, (uint)files.Count);
            for (int i = 0; i < files.Count; i++)
            {
                string local = LocalPath(files[i]);
                PufferFileListStatus status = !File.Exists(local) ? PufferFileListStatus.Puffer_FileListStatus_Add
                    : Md5(local) == files[i].md5 ? PufferFileListStatus.Puffer_FileListStatus_Normal
                    : PufferFileListStatus.Puffer_FileListStatus_Update;
                callBack.OnPufferFileListItem(files[i].path, status);
                callBack.OnInitProgress(PufferInitStage.PIS_UpdateFileList, (uint)i + 1, (uint)files.Count);
            }

            // Local files count as deleted when they lie in one of the server's top folders.
            foreach (string top in Directory.GetDirectories(productDir))
            {
                string localTop = Path.Combine(config.resDir, Path.GetFileName(top));
                if (!Directory.Exists(localTop))
                    continue;
                foreach (string local in Directory.GetFiles(localTop, "*", SearchOption.AllDirectories))
                {
                    string path = Relative(config.resDir, local);
                    if (!known.Contains(path))
                        callBack.OnPufferFileListItem(path, PufferFileListStatus.Puffer_FileListStatus_Delete);
                }
            }
            callBack.OnInitReturn(true, 0);
        }

        /// <summary>Returns UInt64.MaxValue when every server file is present locally with its MD5.</summary>
        public ulong StartRestoreFiles()
        {
            callBack.OnRestoreProgress(PufferRestoreStage.PIS_StartRestore, 0, (uint)files.Count);
            List<uint> changed = new List<uint>();
            for (int i = 0; i < files.Count; i++)
            {
                string local = LocalPath(files[i]);
                if (!File.Exists(local) || Md5(local) != files[i].md5)
                    changed.Add((uint)i);
                callBack.OnRestoreProgress(PufferRestoreStage.PIS_CheckFilelistMd5, (uint)i + 1, (uint)files.Count);
            }
            if (changed.Count > 0)
                return AddTask(changed, true, true);

            callBack.OnRestoreProgress(PufferRestoreStage.PIS_RestoreEnd, 1, 1);
            callBack.OnRestoreReturn(true, 0);
            return UInt64.MaxValue;
        }

        public ulong DownloadBatchDir(string dir, bool needHash)
        {
            List<uint> fileIds = new List<uint>();
            for (int i = 0; i < files.Count; i++)
            {
                if (files[i].path.StartsWith(dir + "/"))
                    fileIds.Add((uint)i);
            }
            return AddTask(fileIds, needHash, false);
        }

        public ulong DownloadBatchList(List<uint> fileIds, bool needHash)
        {
            return AddTask(new List<uint>(fileIds), needHash, false);
        }

        public void RemoveTask(ulong taskId)
        {
            tasks.RemoveAll(task => task.id == taskId);
        }

        public double GetCurrentSpeed()
        {
            return speed;
        }

        private ulong AddTask(List<uint> fileIds, bool needHash, bool restore)
        {
            Task task = new Task { id = ++lastTaskId, fileIds = fileIds, needHash = needHash, restore = restore };
            foreach (uint fileId in fileIds)
            {
                if (File.Exists(ServerPath(files[(int)fileId])))
                    task.bytesTotal += (ulong)new FileInfo(ServerPath(files[(int)fileId])).Length;
            }
            tasks.Add(task);
            return task.id;
        }

        /// <summary>Copies the task's next file; after the last one, reports the batch and drops it.</summary>
        private void Work(Task task)
        {
            if (task.next < task.fileIds.Count)
            {
                uint fileId = task.fileIds[task.next++];
                uint errorCode = 0;
                string strRet = string.Empty;
                try
                {
                    ServerFile file = files[(int)fileId];
                    string local = LocalPath(file);
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    File.Copy(ServerPath(file), local, true);
                    if (task.needHash && Md5(local) != file.md5)
                    {
                        errorCode = ErrorHash;
                        strRet = "md5 mismatch: " + file.path;
                    }
                    else
                    {
                        task.bytesDone += (ulong)new FileInfo(local).Length;
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    errorCode = ErrorCopy;
                    strRet = e.Message;
                }

                callBack.OnDownloadReturn(task.id, fileId, errorCode == 0, errorCode);
                if (errorCode != 0)
                {
                    task.failed = true;
                    task.errorCode = errorCode;
                    task.strRet = strRet;
                    callBack.OnDownloadBatchReturn(task.id, fileId, false, errorCode, PufferBatchDownloadType.PBT_FileTask, strRet);
                }
                speed = task.bytesDone / Math.Max(task.clock.Elapsed.TotalSeconds, 0.001);
                callBack.OnDownloadBatchProgress(task.id, task.bytesDone, task.bytesTotal);
                return;
            }

            tasks.Remove(task);
            if (task.restore)
                callBack.OnRestoreProgress(PufferRestoreStage.PIS_RestoreEnd, 1, 1);
            callBack.OnDownloadBatchReturn(task.id, UInt32.MaxValue, !task.failed, task.errorCode, PufferBatchDownloadType.PBT_BatchTask, task.strRet);
            if (task.restore)
                callBack.OnRestoreReturn(!task.failed, task.errorCode);
        }

        private string ServerPath(ServerFile file)
        {
            return Path.Combine(productDir, file.path);
        }

        private string LocalPath(ServerFile file)
        {
            return Path.Combine(config.resDir, file.path);
        }

        private static string Relative(string root, string path)
        {
            return Path.GetRelativePath(root, path).Replace('\\', '/');
        }

        private static string Md5(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return Convert.ToHexString(MD5.HashData(stream));
            }
        }
    }
}
