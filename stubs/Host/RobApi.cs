// Stand-in of the host's controller connection (RobotStudio.Services.RobApi): one controller held in
// memory, with its RAPID tasks and modules, HOME files, grants, mastership and execution states. The
// setup members (AddTask, Grants, SetControllerExecutionState, SetTaskExecutionState, Connect,
// Disconnect) are what a real controller would report.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.RobApi
{
    [Flags]
    public enum RobModuleAttributes
    {
        None = 0,
        SysModule = 1,
        System = SysModule,
        ReadOnly = 2,
        Encoded = 4
    }

    public enum RobExecutionState
    {
        Ready,
        Busy
    }

    public enum RobControllerExecutionState
    {
        Stopped,
        Running
    }

    public enum RobMastershipPolicy
    {
        Optional,
        Mandatory
    }

    public enum RobMastershipResource
    {
        RapidWrite
    }

    public enum RobCtrlType
    {
        Vc,
        Rc
    }

    public class RobApiException : Exception
    {
        public RobApiException(int hresult, string message) : base(message)
        {
            HResult = hresult;
        }
    }

    public class RobRapidChangeData
    {
        public string TaskName { get; set; }
        public string ModuleName { get; set; }
    }

    /// <summary>
    /// An entry of a listing: a task, a module, a file or a directory.
    /// </summary>
    public class RobObject
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
    }

    public class RobTask
    {
        internal readonly Dictionary<string, RobModule> Modules = new Dictionary<string, RobModule>(StringComparer.OrdinalIgnoreCase);

        public RobExecutionState ExecutionState { get; internal set; }
    }

    class RobModule
    {
        public string Text = string.Empty;
        public RobModuleAttributes Attributes;
    }

    public class RobControllerConnection
    {
        readonly Dictionary<uint, Tuple<string, Delegate>> _subscriptions = new Dictionary<uint, Tuple<string, Delegate>>();
        uint _nextSubscription;

        public RobControllerConnection()
        {
            Rapid = new RobRapidDomain(this);
            FileTransfer = new RobFileTransferDomain(this);
            Mastership = new RobMastershipDomain(this);
            Retained = new RetainedController();
        }

        internal RetainedController Retained { get; }
        internal Dictionary<string, RobTask> Tasks => Retained.Rapid.TaskList;

        public bool IsConnected { get; private set; }
        public RobRapidDomain Rapid { get; }
        public RobFileTransferDomain FileTransfer { get; }
        public RobMastershipDomain Mastership { get; }

        /// <summary>
        /// The grants of the logged-in user, such as "UAS_FTP_READ" and "UAS_FTP_WRITE".
        /// </summary>
        public ISet<string> Grants => Retained.State.Grants;

        public event EventHandler ConnectionStateChanged;

        public void Connect()
        {
            IsConnected = true;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Disconnect()
        {
            IsConnected = false;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public RobTask AddTask(string name)
        {
            var task = new RobTask();
            Tasks.Add(name, task);
            return task;
        }

        public void SetControllerExecutionState(RobControllerExecutionState state)
        {
            Retained.Rapid.ControllerExecutionState = state;
            Retained.Rapid.OnControllerExecutionStateChanged(this);
        }

        public void SetTaskExecutionState(string taskName, RobExecutionState state)
        {
            Tasks[taskName].ExecutionState = state;
            foreach (var callback in Subscribers<Action<string, RobExecutionState>>(taskName))
                callback(taskName, state);
        }

        public Task<IEnumerable<RobObject>> GetChildren(string url)
        {
            CheckConnected();
            var parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            IEnumerable<string> names = parts.Length == 1 ? Tasks.Keys : (IEnumerable<string>)Rapid.GetTask(parts[1]).Modules.Keys;
            return Task.FromResult<IEnumerable<RobObject>>(names.Select(n => new RobObject { Name = n }).ToList());
        }

        public Task TryUnsubscribe(uint[] subscriptions)
        {
            foreach (var id in subscriptions)
                _subscriptions.Remove(id);
            return Task.CompletedTask;
        }

        internal Task<uint> Subscribe(string taskName, Delegate callback)
        {
            CheckConnected();
            _subscriptions.Add(++_nextSubscription, Tuple.Create(taskName, callback));
            return Task.FromResult(_nextSubscription);
        }

        internal IEnumerable<T> Subscribers<T>(string taskName) where T : class
        {
            return _subscriptions.Values.Where(s => s.Item1 == null || s.Item1 == taskName).Select(s => s.Item2 as T).Where(c => c != null).ToList();
        }

        internal void CheckConnected()
        {
            if (!IsConnected)
                throw new RobApiException(unchecked((int)0xC0040001), "The controller is not connected.");
        }
    }

    public class RobRapidDomain
    {
        readonly RobControllerConnection _conn;

        internal RobRapidDomain(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public Task<uint> SubscribeOnChange(Action<RobControllerConnection, RobRapidChangeData> callback)
        {
            return _conn.Subscribe(null, callback);
        }

        public Task<uint> SubscribeOnTaskExecutionStateChange(string taskName, Action<string, RobExecutionState> callback)
        {
            return _conn.Subscribe(taskName, callback);
        }

        public Task<RobModuleAttributes> GetModuleAttributes(string taskName, string moduleName)
        {
            return Task.FromResult(GetModule(taskName, moduleName).Attributes);
        }

        public Task<string> GetModuleText(string taskName, string moduleName)
        {
            return Task.FromResult(GetModule(taskName, moduleName).Text);
        }

        public Task CreateEmptyModule(string taskName, string moduleName, RobModuleAttributes attrs)
        {
            GetTask(taskName).Modules.Add(moduleName, new RobModule { Attributes = attrs });
            return Changed(taskName, moduleName);
        }

        public Task SetModuleText(string taskName, string moduleName, string text)
        {
            GetModule(taskName, moduleName).Text = text;
            return Changed(taskName, moduleName);
        }

        public Task DeleteModule(string taskName, string moduleName)
        {
            GetModule(taskName, moduleName);
            GetTask(taskName).Modules.Remove(moduleName);
            return Changed(taskName, moduleName);
        }

        internal RobTask GetTask(string taskName)
        {
            _conn.CheckConnected();
            RobTask task;
            if (!_conn.Tasks.TryGetValue(taskName, out task))
                throw new RobApiException(unchecked((int)0xC0048401), "Task not found: " + taskName);
            return task;
        }

        RobModule GetModule(string taskName, string moduleName)
        {
            RobModule module;
            if (!GetTask(taskName).Modules.TryGetValue(moduleName, out module))
                throw new RobApiException(unchecked((int)0xC0048402), "Module not found: " + moduleName);
            return module;
        }

        Task Changed(string taskName, string moduleName)
        {
            var data = new RobRapidChangeData { TaskName = taskName, ModuleName = moduleName };
            foreach (var callback in _conn.Subscribers<Action<RobControllerConnection, RobRapidChangeData>>(null))
                callback(_conn, data);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The controller's file system below "(HOME$)": files by their path relative to HOME, and the
    /// directories that exist.
    /// </summary>
    public class RobFileTransferDomain
    {
        const string Home = "(HOME$)";
        readonly RobControllerConnection _conn;
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };

        internal RobFileTransferDomain(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public Task<IEnumerable<RobObject>> ListDirectory(string url)
        {
            var dir = CheckDirectory(url);
            var dirs = _directories.Where(d => d.Length > 0 && Parent(d) == dir).Select(d => new RobObject { Name = Name(d), IsDirectory = true });
            var files = _files.Keys.Where(f => Parent(f) == dir).Select(f => new RobObject { Name = Name(f) });
            return Task.FromResult<IEnumerable<RobObject>>(dirs.Concat(files).ToList());
        }

        public Task<bool> DirectoryExists(string url)
        {
            return Task.FromResult(_directories.Contains(Relative(url)));
        }

        public Task CreateDirectory(string url)
        {
            var dir = Relative(url);
            CheckDirectory(Home + "/" + Parent(dir));
            _directories.Add(dir);
            return Task.CompletedTask;
        }

        public Task<byte[]> GetBytes(string url)
        {
            byte[] data;
            if (!_files.TryGetValue(Relative(url), out data))
                throw new RobApiException(unchecked((int)0xC004840B), "File not found: " + url);
            return Task.FromResult(data);
        }

        public Task PutBytes(string url, byte[] data)
        {
            var path = Relative(url);
            CheckDirectory(Home + "/" + Parent(path));
            _files[path] = data;
            return Task.CompletedTask;
        }

        public async Task<string> GetText(string url, Encoding encoding)
        {
            return (encoding ?? Encoding.UTF8).GetString(await GetBytes(url));
        }

        public Task PutText(string url, string text)
        {
            return PutBytes(url, Encoding.UTF8.GetBytes(text));
        }

        public Task DeleteFile(string url)
        {
            if (!_files.Remove(Relative(url)))
                throw new RobApiException(unchecked((int)0xC004840B), "File not found: " + url);
            return Task.CompletedTask;
        }

        string CheckDirectory(string url)
        {
            var dir = Relative(url);
            if (!_directories.Contains(dir))
                throw new RobApiException(unchecked((int)0xC004840C), "Directory not found: " + url);
            return dir;
        }

        string Relative(string url)
        {
            _conn.CheckConnected();
            if (!url.StartsWith(Home, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("url");
            return url.Substring(Home.Length).Trim('/');
        }

        static string Parent(string path)
        {
            var i = path.LastIndexOf('/');
            return i < 0 ? string.Empty : path.Substring(0, i);
        }

        static string Name(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }
    }

    public class RobMastershipDomain
    {
        readonly RobControllerConnection _conn;

        internal RobMastershipDomain(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public RobMastershipPolicy Policy { get; set; }

        /// <summary>
        /// Holds the resource's mastership while the action runs.
        /// </summary>
        public async Task<T> ExecuteWithResourceAsync<T>(RobMastershipResource resource, Func<Task<T>> action)
        {
            _conn.CheckConnected();
            var state = _conn.Retained.State;
            if (!state.Masters.Add(resource))
                throw new RobApiException(unchecked((int)0xC004840F), "Mastership is held by another client.");
            state.OnMastershipChanged(_conn, resource);
            try
            {
                return await action();
            }
            finally
            {
                state.Masters.Remove(resource);
                state.OnMastershipChanged(_conn, resource);
            }
        }
    }
}

namespace RobotStudio.Services.RobApi.Retained
{
    /// <summary>
    /// The controller state that the connection keeps up to date.
    /// </summary>
    public class RetainedController
    {
        public RetainedState State { get; } = new RetainedState();
        public RetainedRapid Rapid { get; } = new RetainedRapid();
    }

    public class RetainedState
    {
        internal readonly HashSet<string> Grants = new HashSet<string>();
        internal readonly HashSet<RobMastershipResource> Masters = new HashSet<RobMastershipResource>();

        public event Action<RobControllerConnection, RobMastershipResource> MastershipChanged;

        public bool HasGrant(string grant) => Grants.Contains(grant);

        public bool HasMaster(RobMastershipResource resource) => Masters.Contains(resource);

        internal void OnMastershipChanged(RobControllerConnection conn, RobMastershipResource resource)
        {
            MastershipChanged?.Invoke(conn, resource);
        }
    }

    public class RetainedRapid
    {
        internal readonly Dictionary<string, RobTask> TaskList = new Dictionary<string, RobTask>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler ControllerExecutionStateChanged;

        public RobControllerExecutionState ControllerExecutionState { get; internal set; }

        public RetainedTasks Tasks => new RetainedTasks(TaskList);

        internal void OnControllerExecutionStateChanged(RobControllerConnection conn)
        {
            ControllerExecutionStateChanged?.Invoke(conn, EventArgs.Empty);
        }
    }

    public class RetainedTasks
    {
        readonly Dictionary<string, RobTask> _tasks;

        internal RetainedTasks(Dictionary<string, RobTask> tasks)
        {
            _tasks = tasks;
        }

        /// <summary>
        /// The task of that name, or null.
        /// </summary>
        public RobTask this[string name]
        {
            get
            {
                RobTask task;
                return name != null && _tasks.TryGetValue(name, out task) ? task : null;
            }
        }
    }

    public static class RetainedExtensions
    {
        public static RetainedController GetRetained(this RobControllerConnection conn) => conn.Retained;
    }
}

namespace RobotStudio.Services.RobApi.Internal
{
    public static class RobApiLogger
    {
        public static void LogRobApiException(RobControllerConnection conn, RobCtrlType type, RobApiException exception)
        {
            ABB.Robotics.RobotStudio.Logger.AddMessage(string.Format("{0} 0x{1:X8}: {2}", type, exception.HResult, exception.Message));
        }
    }
}
