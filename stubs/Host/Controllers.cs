// Stand-in of the host's controller list (ABB.Robotics.RobotStudio.Controllers) and of its transfer
// relations (RobotStudio.API.Internal). Controllers are added by the host, by a started virtual
// controller, or by a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Controllers;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;

namespace ABB.Robotics.RobotStudio.Controllers
{
    public enum ControllerObjectType
    {
        RealRobot,
        VirtualRobot
    }

    public class ControllerObjectReference
    {
        public ControllerObjectReference(string name, Guid systemId, ControllerObjectType objectType, RobControllerConnection connection)
        {
            Name = name;
            SystemId = systemId;
            ObjectType = objectType;
            RobControllerConnection = connection;
        }

        public string Name { get; }
        public Guid SystemId { get; }
        public string SystemIdString => SystemId.ToString();
        public ControllerObjectType ObjectType { get; }
        public RobControllerConnection RobControllerConnection { get; }

        /// <summary>
        /// The controller that a selected object belongs to; a controller reference is its own root.
        /// </summary>
        public ControllerObjectReference Root => this;

        public override string ToString() => Name;
    }

    public class ControllerReferenceChangedEventArgs : EventArgs
    {
        public ControllerReferenceChangedEventArgs(ControllerObjectReference controller)
        {
            Controller = controller;
        }

        public ControllerObjectReference Controller { get; }
    }

    public class ControllerReferenceCollection : IEnumerable<ControllerObjectReference>
    {
        readonly List<ControllerObjectReference> _controllers = new List<ControllerObjectReference>();

        public int Count => _controllers.Count;

        public ControllerObjectReference this[Guid systemId] => _controllers.FirstOrDefault(c => c.SystemId == systemId);

        public ControllerObjectReference this[string systemId] => _controllers.FirstOrDefault(c => string.Equals(c.SystemIdString, systemId, StringComparison.OrdinalIgnoreCase));

        public void Add(ControllerObjectReference controller)
        {
            _controllers.Add(controller);
            ControllerManager.OnControllerAdded(controller);
        }

        public void Remove(ControllerObjectReference controller)
        {
            if (_controllers.Remove(controller))
                ControllerManager.OnControllerRemoved(controller);
        }

        public IEnumerator<ControllerObjectReference> GetEnumerator() => _controllers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ControllerManager
    {
        public static ControllerReferenceCollection ControllerReferences { get; } = new ControllerReferenceCollection();

        public static ControllerObjectReference SelectedControllerObject { get; set; }

        public static TransferRelationCollection Relations { get; } = new TransferRelationCollection();

        public static event EventHandler<ControllerReferenceChangedEventArgs> ControllerAdded;
        public static event EventHandler<ControllerReferenceChangedEventArgs> ControllerRemoved;

        internal static void OnControllerAdded(ControllerObjectReference controller)
        {
            ControllerAdded?.Invoke(null, new ControllerReferenceChangedEventArgs(controller));
        }

        internal static void OnControllerRemoved(ControllerObjectReference controller)
        {
            ControllerRemoved?.Invoke(null, new ControllerReferenceChangedEventArgs(controller));
        }
    }

    /// <summary>
    /// Starts a virtual controller from a system folder and lists it.
    /// </summary>
    public static class VirtualController
    {
        public static Task<ControllerObjectReference> StartAsync(string systemPath)
        {
            if (!Directory.Exists(systemPath))
                throw new DirectoryNotFoundException(systemPath);

            var connection = new RobControllerConnection();
            connection.Connect();
            var controller = new ControllerObjectReference(Path.GetFileName(systemPath.TrimEnd('/', '\\')), Guid.NewGuid(), ControllerObjectType.VirtualRobot, connection);
            ControllerManager.ControllerReferences.Add(controller);
            return Task.FromResult(controller);
        }
    }
}

namespace RobotStudio.API.Internal
{
    public class TransferEndPoint
    {
        /// <summary>
        /// "VC", "RC" or "Backup".
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The controller's system id, or the backup folder.
        /// </summary>
        public string Id { get; set; }

        public string DisplayName { get; set; }
    }

    public class TransferRelation
    {
        readonly Dictionary<string, string> _comments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Name { get; set; }
        public TransferEndPoint FirstEndPoint { get; set; }
        public TransferEndPoint SecondEndPoint { get; set; }
        public List<string> ExcludedUrls { get; } = new List<string>();

        public string GetComment(string url)
        {
            string comment;
            _comments.TryGetValue(url, out comment);
            return comment;
        }

        public void SetComment(string url, string comment)
        {
            _comments[url] = comment;
        }

        /// <summary>
        /// Keeps the relation, with its exclusions and comments, in the host's relation list.
        /// </summary>
        public void Save()
        {
            ControllerManager.Relations.Save(this);
        }
    }

    public class TransferRelationCollection : IEnumerable<TransferRelation>
    {
        readonly List<TransferRelation> _relations = new List<TransferRelation>();

        public event Action<TransferRelation> RelationChanged;
        public event Action<TransferRelation> RelationRemoved;

        internal void Save(TransferRelation relation)
        {
            if (!_relations.Contains(relation))
                _relations.Add(relation);
            RelationChanged?.Invoke(relation);
        }

        public void Remove(TransferRelation relation)
        {
            if (_relations.Remove(relation))
                RelationRemoved?.Invoke(relation);
        }

        public IEnumerator<TransferRelation> GetEnumerator() => _relations.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TransferHelper
    {
        /// <summary>
        /// A virtual controller is available when it is listed, a real controller when it is also
        /// connected, a backup when its folder exists.
        /// </summary>
        public static bool IsAvailable(TransferEndPoint endPoint)
        {
            if (endPoint.Type == "Backup")
                return Directory.Exists(endPoint.Id);

            var controller = ControllerManager.ControllerReferences[endPoint.Id];
            return controller != null && (endPoint.Type == "VC" || controller.RobControllerConnection.IsConnected);
        }

        /// <summary>
        /// Connects a real controller that is listed but not connected.
        /// </summary>
        public static Task EnsureAvailable(TransferEndPoint endPoint)
        {
            var controller = ControllerManager.ControllerReferences[endPoint.Id];
            if (endPoint.Type == "RC" && controller != null && !controller.RobControllerConnection.IsConnected)
                controller.RobControllerConnection.Connect();
            return Task.CompletedTask;
        }
    }
}
