/*
 * Base class for the host tests. The constructor redirects Console output into Log so tests can
 * search it. Dispose restores the console, empties the controller and relation lists, clears the
 * selection and the active project, and deletes every folder NewFolder made. Host state is static,
 * so this cleanup keeps tests apart; tests also run one at a time, as set in StartTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Controllers;
using ABB.Robotics.RobotStudio.Selection;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;

namespace ValleTia.Transfer.Tests
{
    /// <summary>
    /// Sets up the host's state for a test and clears it afterwards: controllers, relations,
    /// selection, project, temporary folders and the captured log.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Folders created by NewFolder, which Dispose deletes.
        /// </summary>
        readonly List<string> _folders = new List<string>();
        /// <summary>
        /// The console writer in place at construction, which Dispose restores.
        /// </summary>
        readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();

        protected HostTest()
        {
            Console.SetOut(Log);
        }

        /// <summary>
        /// A temporary folder holding the given files, by relative path with "/".
        /// </summary>
        protected string NewFolder(params string[] files)
        {
            // A Guid in N format gives each folder a unique name under the temp path.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            _folders.Add(folder);
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                var path = Path.Combine(folder, file);
                // Parent directories are created first so nested paths can be written. Each file
                // holds "text of " plus its relative path, which the endpoint tests read back.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "text of " + file);
            }
            return folder;
        }

        protected static ControllerObjectReference NewController(string name, ControllerObjectType type)
        {
            var conn = new RobControllerConnection();
            // Every controller starts connected with the task T_ROB1, which the RAPID tests rely
            // on.
            conn.AddTask("T_ROB1");
            conn.Connect();
            return new ControllerObjectReference(name, Guid.NewGuid(), type, conn);
        }

        protected static TransferEndPoint EndPoint(string type, string id)
        {
            return new TransferEndPoint { Type = type, Id = id, DisplayName = type + " " + id };
        }

        protected static TransferRelation Relation(TransferEndPoint first, TransferEndPoint second)
        {
            return new TransferRelation { Name = "R1", FirstEndPoint = first, SecondEndPoint = second };
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            // The collections are copied with ToList because they are changed inside the loop.
            foreach (var controller in ControllerManager.ControllerReferences.ToList())
                ControllerManager.ControllerReferences.Remove(controller);
            foreach (var relation in ControllerManager.Relations.ToList())
                ControllerManager.Relations.Remove(relation);
            ControllerManager.SelectedControllerObject = null;
            SelectedObjects.SingleSelectedObject = null;
            Project.ActiveProject = null;
            foreach (var folder in _folders)
            {
                // Read-only files set by tests are made normal first, since a recursive delete
                // fails on read-only files.
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);
                Directory.Delete(folder, true);
            }
        }
    }
}
