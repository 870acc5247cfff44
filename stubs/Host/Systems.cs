// Stand-in of the host's system services (RobotStudio.Services.Systems): a controller backup folder
// read from the real file system, and the current user's permissions on a path.
using System;
using System.Collections.Generic;
using System.IO;

namespace RobotStudio.Services.Systems
{
    /// <summary>
    /// The RAPID part of a backup: each folder under RAPID is a task, and the files in its PROGMOD
    /// and SYSMOD folders are its modules.
    /// </summary>
    public class BackupHelper
    {
        readonly Dictionary<string, Dictionary<string, string>> _modules = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        string _rapidPath;

        public void Init(string backupPath)
        {
            _rapidPath = Path.Combine(backupPath, "RAPID");
            foreach (var taskPath in Directory.GetDirectories(_rapidPath))
            {
                var modules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var folder in new[] { "PROGMOD", "SYSMOD" })
                {
                    var folderPath = Path.Combine(taskPath, folder);
                    if (Directory.Exists(folderPath))
                    {
                        foreach (var file in Directory.GetFiles(folderPath))
                            modules[Path.GetFileNameWithoutExtension(file)] = file;
                    }
                }
                _modules[Path.GetFileName(taskPath)] = modules;
            }
        }

        public IEnumerable<string> GetTaskNames() => _modules.Keys;

        public IEnumerable<string> GetModuleNames(string taskName) => _modules[taskName].Keys;

        public string GetTaskPath(string taskName) => Path.Combine(_rapidPath, taskName);

        public string GetModulePath(string taskName, string moduleName) => _modules[taskName][moduleName];

        /// <summary>
        /// Registers a new module; its file is written afterwards, in SYSMOD for a system module and
        /// in PROGMOD otherwise.
        /// </summary>
        public void AddModule(string taskName, string moduleName, bool isSystemModule)
        {
            var folderPath = Path.Combine(GetTaskPath(taskName), isSystemModule ? "SYSMOD" : "PROGMOD");
            Directory.CreateDirectory(folderPath);
            _modules[taskName][moduleName] = Path.Combine(folderPath, moduleName + (isSystemModule ? ".sys" : ".mod"));
        }

        public void RemoveModule(string taskName, string moduleName)
        {
            _modules[taskName].Remove(moduleName);
        }
    }

    public static class FileServices
    {
        /// <summary>
        /// A path that exists can be read; it can be written unless it is read-only.
        /// </summary>
        public static void GetEffectivePermissions(string path, out bool canRead, out bool canWrite)
        {
            canRead = File.Exists(path) || Directory.Exists(path);
            canWrite = canRead && (File.GetAttributes(path) & FileAttributes.ReadOnly) == 0;
        }
    }
}
