/*
 * Exposes a backup folder as a transfer endpoint by mapping URLs to locations on disk. "/HOME"
 * URLs resolve to files under the backup root. "/RAPID" URLs resolve to tasks and modules through
 * a BackupHelper built in Initialize. All file and helper work runs on the thread pool via
 * Task.Run. Every member that touches a URL goes through GetPath, so Initialize must finish before
 * any of them is called.
 */
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ValleTia.Transfer
{
    class TransferBackupEndpoint : ITransferEndpoint
    {
        /// <summary>
        /// Root folder of the backup, taken directly from the endpoint id; every non-RAPID URL
        /// resolves beneath it.
        /// </summary>
        string _path;
        BackupHelper _helper;

        /// <summary>
        /// Must complete before any other member is used, because GetPath and the RAPID branches
        /// read _helper. The helper's Init runs on the thread pool, so callers should await the
        /// returned task.
        /// </summary>
        public Task Initialize(string endpointId)
        {
            _path = endpointId;

            _helper = new BackupHelper();

            return Task.Run(() => _helper.Init(_path));
        }

        public Task<string[]> GetChildren(string url)
        {
            return Task.Run(() =>
            {
                // For root "C:\B", GetPath gives "C:\B\HOME", and a file "C:\B\HOME\a\x.txt" is
                // listed as "a/x.txt". The +1 strips the separator after the folder, and the
                // listing covers all subfolders.
                if (url == "/HOME")
                {
                    var path = GetPath(url);

                    return Directory.GetFiles(path, "*", SearchOption.AllDirectories).Select(f => f.Substring(path.Length + 1).Replace('\\', '/')).ToArray();
                }

                if (url == "/RAPID")
                {
                    return _helper.GetTaskNames().ToArray();
                }

                // For "/RAPID/T1" the parts are ["RAPID","T1"], and the module names of task T1
                // are returned. Any URL outside these three forms throws.
                if (url.StartsWith("/RAPID/"))
                {
                    var parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                    return _helper.GetModuleNames(parts[1]).ToArray();
                }

                throw new ArgumentException("url");
            });
        }

        public Task<string> GetFileText(string url)
        {
            return Task.Run<string>(() =>
            {
                // FileShare.ReadWrite lets the read succeed even while another handle has the file
                // open for writing.
                using (var stream = new FileStream(GetPath(url), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var read = new StreamReader(stream))
                {
                    return read.ReadToEnd();
                }
            });
        }

        public Task<RobModuleAttributes> GetFileAttributes(string url)
        {
            return Task.Run(() =>
            {
                var path = GetPath(url);

                var attrs = RobModuleAttributes.None;

                // For "BASE.SYS" on a folder the user cannot write, the result is System |
                // ReadOnly. The extension test ignores case.
                if (path.EndsWith(".sys", StringComparison.InvariantCultureIgnoreCase))
                {
                    attrs |= RobModuleAttributes.System;
                }

                bool r;
                bool w;

                // Only the write flag matters here. A readable but unwritable file is reported as
                // ReadOnly.
                FileServices.GetEffectivePermissions(path, out r, out w);

                if (!w)
                {
                    attrs |= RobModuleAttributes.ReadOnly;
                }

                return attrs;
            });
        }

        public Task CreateFile(string url, RobModuleAttributes attrs)
        {
            return Task.Run(() =>
            {
                // For "/RAPID/T1/M.mod", module M.mod is registered in task T1 and flagged as
                // system when attrs contains System. Other URLs only get their parent directory
                // created; no file is written here, and content arrives later through SetFileText
                // or SetFileData.
                if (url.StartsWith("/RAPID/"))
                {
                    var parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                    _helper.AddModule(parts[1], parts[2], attrs.HasFlag(RobModuleAttributes.System));
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(GetPath(url)));
                }
            });
        }

        public Task SetFileText(string url, string text)
        {
            return Task.Run(() => File.WriteAllText(GetPath(url), text));
        }

        public Task DeleteFile(string url)
        {
            return Task.Run(() =>
            {
                // GetPath resolves a module's path through the helper. The path is therefore taken
                // while the module is still registered, and only afterwards is the module removed
                // from the helper.
                File.Delete(GetPath(url));

                if (url.StartsWith("/RAPID/"))
                {
                    var parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                    _helper.RemoveModule(parts[1], parts[2]);
                }
            });
        }

        public Task<byte[]> GetFileData(string url)
        {
            return Task.Run(() => File.ReadAllBytes(GetPath(url)));
        }

        public Task SetFileData(string url, byte[] data)
        {
            return Task.Run(() => File.WriteAllBytes(GetPath(url), data));
        }

        /// <summary>
        /// No write scope is needed, so an already completed task holding null is returned. Callers
        /// must tolerate a null disposable.
        /// </summary>
        public Task<IDisposable> BeginWriteOperation()
        {
            return Task.FromResult<IDisposable>(null);
        }

        public event Action<string> AccessChange;

        /// <summary>
        /// On success, reason is empty and the read flag is returned. Otherwise reason carries the
        /// AccessDenied text and the result is false.
        /// </summary>
        public bool HasReadAccess(string url, out string reason)
        {
            bool r;
            bool w;

            FileServices.GetEffectivePermissions(GetPath(url), out r, out w);

            if (!r)
            {
                reason = TransferResource.AccessDenied;

                return false;
            }

            reason = string.Empty;

            return r;
        }

        /// <summary>
        /// Mirrors HasReadAccess but checks the write flag of the same permission query.
        /// </summary>
        public bool HasWriteAccess(string url, out string reason)
        {
            bool r;
            bool w;

            FileServices.GetEffectivePermissions(GetPath(url), out r, out w);

            if (!w)
            {
                reason = TransferResource.AccessDenied;

                return false;
            }

            reason = string.Empty;

            return w;
        }

        public event Action<string> RapidChange;

        /// <summary>
        /// "/RAPID/T1" has two parts and resolves to the task's path. "/RAPID/T1/M.mod" resolves to
        /// the module path. "/HOME/a/x.txt" becomes root\HOME\a\x.txt.
        /// </summary>
        string GetPath(string url)
        {
            if (url.StartsWith("/RAPID/"))
            {
                var parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 2)
                {
                    return _helper.GetTaskPath(parts[1]);
                }

                return _helper.GetModulePath(parts[1], parts[2]);
            }

            return Path.Combine(_path, url.TrimStart('/').Replace('/', '\\'));
        }

        /// <summary>
        /// The action runs directly with no surrounding transaction, and its task is returned
        /// unchanged.
        /// </summary>
        public Task<T> WriteTransaction<T>(Func<Task<T>> action)
        {
            return action();
        }
    }
}
