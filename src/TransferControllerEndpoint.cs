/*
 * Exposes one virtual controller, chosen by system id, as a tree of transferable files, so callers
 * can list, read, write, create and delete its contents and check access. Paths starting with
 * "/HOME" go to the controller's HOME file area, and all other paths are treated as RAPID
 * task/module URLs. Initialize hooks controller add/remove events, and Connect/Disconnect attach
 * or detach connection, mastership and execution-state handlers and re-create the change
 * subscriptions. Every state change is reported through AccessChange or RapidChange as a path, so
 * listeners know which part of the tree to refresh.
 */
using ABB.Robotics.RobotStudio.Controllers;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi.Retained;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Diagnostics;

namespace ValleTia.Transfer
{
  /// <summary>
  /// Holds at most one live connection at a time: _conn is set by Connect and cleared by
  /// Disconnect, and every access or file operation reads it.
  /// </summary>
  internal class TransferControllerEndpoint : ITransferEndpoint, IDisposable
  {
    private RobControllerConnection _conn;
    /// <summary>
    /// Subscription ids from the last UpdateSubscriptions: the module-change subscription first,
    /// then one per RAPID task; null while nothing is subscribed.
    /// </summary>
    private uint[] _subscriptions;
    private string _systemId;

    public TransferControllerEndpoint()
    { }

    public async Task Initialize(string endpointId)
    {
      _systemId = endpointId;
      // The handlers are registered before the lookup below, so a controller that appears later is
      // still picked up.
      ControllerManager.ControllerAdded += ControllerManager_ControllerAdded;
      ControllerManager.ControllerRemoved += ControllerManager_ControllerRemoved;

      var ctrl = ControllerManager.ControllerReferences[endpointId];
      if (ctrl != null)
        await Connect(ctrl);
    }

    public void Dispose()
    {
      ControllerManager.ControllerAdded -= ControllerManager_ControllerAdded;
      ControllerManager.ControllerRemoved -= ControllerManager_ControllerRemoved;
      if (_conn != null)
        Disconnect();
    }

    /// <summary>
    /// Exceptions escaping an async void handler cannot be observed by the event raiser, so they
    /// are logged here instead.
    /// </summary>
    private async void ControllerManager_ControllerAdded(object sender, ControllerReferenceChangedEventArgs e)
    {
      try
      {
        // Only a virtual controller whose system id matches the one given to Initialize is taken
        // over; every other controller is ignored.
        if (e.Controller.ObjectType == ControllerObjectType.VirtualRobot && e.Controller.SystemIdString == _systemId)
          await Connect(e.Controller);
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex);
      }
    }

    private void ControllerManager_ControllerRemoved(object sender, ControllerReferenceChangedEventArgs e)
    {
      if (e.Controller.ObjectType == ControllerObjectType.VirtualRobot && e.Controller.SystemIdString == _systemId)
        Disconnect();
    }

    private async Task Connect(ControllerObjectReference ctrl)
    {
      _conn = ctrl.RobControllerConnection;
      _conn.ConnectionStateChanged += _conn_ConnectionStateChanged;
      _conn.GetRetained().State.MastershipChanged += State_MastershipChanged;
      _conn.GetRetained().Rapid.ControllerExecutionStateChanged += Rapid_ControllerExecutionStateChanged;
      // A failed subscription is logged rather than thrown, so the connection stays attached and
      // the notifications below still fire.
      try
      {
        await UpdateSubscriptions();
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex);
      }

      // Both events are raised so listeners re-query access and contents for the whole tree right
      // after connecting.
      OnAccessChange("/");
      OnRapidChange("/RAPID");
    }

    private void Disconnect()
    {
      _conn.ConnectionStateChanged -= _conn_ConnectionStateChanged;
      _conn.GetRetained().State.MastershipChanged -= State_MastershipChanged;
      _conn.GetRetained().Rapid.ControllerExecutionStateChanged -= Rapid_ControllerExecutionStateChanged;

      if (_subscriptions != null)
      {
        // This call is not awaited, and the ids are dropped at once.
        _conn.TryUnsubscribe(_subscriptions);
        _subscriptions = null;
      }

      // _conn is cleared before the events are raised, so listeners that query access now get
      // AccessNotConnected.
      _conn = null;
      OnAccessChange("/");
      OnRapidChange("/RAPID");
    }

    private async void _conn_ConnectionStateChanged(object sender, EventArgs e)
    {
      try
      {
        await UpdateSubscriptions();
        OnAccessChange("/");
        if (RapidChange != null)
          RapidChange("/RAPID");
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex);
      }
    }

    private async Task UpdateSubscriptions()
    {
      // When the connection has dropped, the old ids are left in place and are released on the
      // next connect or on Disconnect.
      if (_conn.IsConnected)
      {
        // Earlier subscriptions are released first, so repeated connection-state changes do not
        // stack duplicate callbacks.
        if (_subscriptions != null)
        {
          await _conn.TryUnsubscribe(_subscriptions);
        }

        var tasks = new List<Task<uint>>();
        tasks.Add(_conn.Rapid.SubscribeOnChange(OnRapidChange));
        // The names returned for "/RAPID" are used as task names, giving one execution-state
        // subscription per task.
        var paths = await GetChildren("/RAPID");
        tasks.AddRange(paths.Select(t => _conn.Rapid.SubscribeOnTaskExecutionStateChange(t, TaskExecutionStateChanged)));
        // WhenAll keeps the order of the list, so the module subscription id stays first in the
        // array.
        _subscriptions = await Task.WhenAll(tasks);
      }
    }

    private void State_MastershipChanged(RobControllerConnection conn, RobMastershipResource resource)
    {
      OnAccessChange("/");
    }

    private void Rapid_ControllerExecutionStateChanged(object sender, EventArgs e)
    {
      OnAccessChange("/RAPID");
    }

    private void TaskExecutionStateChanged(string taskName, RobExecutionState state)
    {
      OnAccessChange("/RAPID/" + taskName);
    }

    /// <summary>
    /// A module change is reported as the path of that module, e.g. task T_ROB1 and module Main
    /// give "/RAPID/T_ROB1/Main".
    /// </summary>
    private void OnRapidChange(RobControllerConnection conn, RobRapidChangeData data)
    {
      OnRapidChange("/RAPID/" + data.TaskName + "/" + data.ModuleName);
    }

    public async Task<string[]> GetChildren(string url)
    {
      // With no connection, the result is an empty list rather than an error.
      if (_conn == null || !_conn.IsConnected)
        return new string[0];

      if (IsFile(url))
      {
        var files = new List<string>();
        // Walks the directory tree breadth-first; dir holds the path relative to url, starting
        // empty.
        var dirs = new Queue<string>();
        dirs.Enqueue(string.Empty);
        while (dirs.Count > 0)
        {
          var dir = dirs.Dequeue();
          var objs = await _conn.FileTransfer.ListDirectory(FixFileUrl(url + dir));
          foreach (var obj in objs)
          {
            // For url "/HOME" with a folder "a" that contains "c.mod", this gives "/a", then
            // "/a/c.mod", which is stored as "a/c.mod", relative and without a leading slash.
            var path = dir + "/" + obj.Name;
            if (obj.IsDirectory)
              dirs.Enqueue(path);
            else
              files.Add(path.TrimStart('/'));
          }
        }
        return files.ToArray();
      }
      else
      {
        var objs = await _conn.GetChildren(url);
        return objs.Select(o => o.Name).ToArray();
      }
    }

    public Task<RobModuleAttributes> GetFileAttributes(string url)
    {
      // No controller call is made for HOME files: only a ".sys" suffix (in any case) gives
      // SysModule, and anything else gives None.
      if (IsFile(url))
      {
        var attrs = RobModuleAttributes.None;
        if (url.EndsWith(".sys", StringComparison.InvariantCultureIgnoreCase))
          attrs |= RobModuleAttributes.SysModule;

        return Task.FromResult(attrs);
      }
      else
      {
        var modurl = new RapidUrl(url);
        // A RAPID URL must name both a task and a module, otherwise ArgumentException is thrown.
        if (modurl.IsValidRapidUrl && !string.IsNullOrEmpty(modurl.TaskName) && !string.IsNullOrEmpty(modurl.ModuleName))
          return _conn.Rapid.GetModuleAttributes(modurl.TaskName, modurl.ModuleName);
        else
          throw new ArgumentException("url");
      }
    }

    public Task<string> GetFileText(string url)
    {
      if (IsFile(url))
      {
        return _conn.FileTransfer.GetText(FixFileUrl(url), null);
      }
      else
      {
        var modurl = new RapidUrl(url);
        if (modurl.IsValidRapidUrl && !string.IsNullOrEmpty(modurl.TaskName) && !string.IsNullOrEmpty(modurl.ModuleName))
          return _conn.Rapid.GetModuleText(modurl.TaskName, modurl.ModuleName);
        else
          throw new ArgumentException("url");
      }
    }

    public async Task CreateFile(string url, RobModuleAttributes attrs)
    {
      if (IsFile(url))
      {
        // Create any intermediate directories
        var i = url.IndexOf('/', 6);
        while (i > 1)
        {
          var dir = FixFileUrl(url.Substring(0, i));
          if (!await _conn.FileTransfer.DirectoryExists(dir))
            await _conn.FileTransfer.CreateDirectory(dir);
          i = url.IndexOf('/', i + 1);
        }
      }
      else
      {
        var modurl = new RapidUrl(url);
        if (modurl.IsValidRapidUrl && !string.IsNullOrEmpty(modurl.TaskName) && !string.IsNullOrEmpty(modurl.ModuleName))
          await _conn.Rapid.CreateEmptyModule(modurl.TaskName, modurl.ModuleName, attrs);
      }
    }

    public Task SetFileText(string url, string text)
    {
      if (IsFile(url))
      {
        return _conn.FileTransfer.PutText(FixFileUrl(url), text);
      }
      else
      {
        var modurl = new RapidUrl(url);
        if (modurl.IsValidRapidUrl && !string.IsNullOrEmpty(modurl.TaskName) && !string.IsNullOrEmpty(modurl.ModuleName))
          return _conn.Rapid.SetModuleText(modurl.TaskName, modurl.ModuleName, text.Replace("\r\n", "\n"));
        else
          throw new ArgumentException("url");
      }
    }

    public Task DeleteFile(string url)
    {
      if (IsFile(url))
      {
        return _conn.FileTransfer.DeleteFile(FixFileUrl(url));
      }
      else
      {
        var modurl = new RapidUrl(url);
        if (modurl.IsValidRapidUrl && !string.IsNullOrEmpty(modurl.TaskName) && !string.IsNullOrEmpty(modurl.ModuleName))
          return _conn.Rapid.DeleteModule(modurl.TaskName, modurl.ModuleName);
        else
          throw new ArgumentException("url");
      }
    }

    public bool HasReadAccess(string url, out string reason)
    {
      if (_conn == null || !_conn.IsConnected)
      {
        reason = TransferResource.AccessNotConnected;
        return false;
      }

      if (IsFile(url))
      {
        // HOME files need the UAS_FTP_READ grant. RAPID paths need only a live connection to be
        // read.
        if (!_conn.GetRetained().State.HasGrant("UAS_FTP_READ"))
        {
          reason = TransferResource.AccessDenied;
          return false;
        }
      }

      reason = string.Empty;
      return true;
    }

    public bool HasWriteAccess(string url, out string reason)
    {
      if (_conn == null || !_conn.IsConnected)
      {
        reason = TransferResource.AccessNotConnected;
        return false;
      }

      if (IsFile(url))
      {
        if (!_conn.GetRetained().State.HasGrant("UAS_FTP_WRITE"))
        {
          reason = TransferResource.AccessDenied;
          return false;
        }
      }
      else
      {
        // Checks run in this order: controller running, then mastership, then the task being busy.
        // The first check that fails supplies the reason.
        var retExecState = _conn.GetRetained().Rapid.ControllerExecutionState;
        if (retExecState == RobControllerExecutionState.Running)
        {
          reason = TransferResource.AccessExecuting;
          return false;
        }

        var modurl = new RapidUrl(url);
        if (modurl.IsValidRapidUrl)
        {
          // Holding RapidWrite mastership is required only when the policy is Mandatory.
          if (_conn.Mastership.Policy == RobMastershipPolicy.Mandatory &&
            !_conn.GetRetained().State.HasMaster(RobMastershipResource.RapidWrite))
          {
            reason = TransferResource.AccessNoMastership;
            return false;
          }

          // The task lookup may return null, e.g. for "/RAPID" with no task name, and then the
          // busy check is skipped.
          var task = _conn.GetRetained().Rapid.Tasks[modurl.TaskName];
          if (task != null && task.ExecutionState == RobExecutionState.Busy)
          {
            reason = string.Format(TransferResource.AccessTaskExecuting, modurl.TaskName);
            return false;
          }
        }
      }

      reason = string.Empty;
      return true;
    }

    public event Action<string> RapidChange;
    public event Action<string> AccessChange;
    private void OnAccessChange(string url)
    {
      if (AccessChange != null)
        AccessChange(url);
    }
    private void OnRapidChange(string url)
    {
      if (RapidChange != null)
        RapidChange(url);
    }

    private bool IsFile(string url)
    {
      // The test is a prefix match that ignores case, so every path starting with "/HOME" takes
      // the file branches.
      return url.StartsWith("/HOME", StringComparison.InvariantCultureIgnoreCase);
    }

    private string FixFileUrl(string url)
    {
      // Replaces the first five characters ("/HOME") with the controller's device prefix:
      // "/HOME/a/x.txt" becomes "(HOME$)/a/x.txt".
      return "(HOME$)" + url.Substring(5);
    }

    public Task<byte[]> GetFileData(string url)
    {
      return _conn.FileTransfer.GetBytes(FixFileUrl(url));
    }

    public Task SetFileData(string url, byte[] data)
    {
      return _conn.FileTransfer.PutBytes(FixFileUrl(url), data);
    }

    /// <summary>
    /// Runs the action while holding RapidWrite mastership and passes its result through.
    /// </summary>
    public Task<T> WriteTransaction<T>(Func<Task<T>> action)
    {
      return _conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.RapidWrite, action);
    }
  }
}
