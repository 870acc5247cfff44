// Stand-in of the host program's core SDK (ABB.Robotics.RobotStudio): the active project, the
// output log, the selection and the station. The host itself is not rebuilt; this lets the add-in run.
using System;
using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Controllers;

namespace ABB.Robotics.RobotStudio
{
    public class Project
    {
        static Project _activeProject;

        public static event EventHandler ActiveProjectChanged;

        public static Project ActiveProject
        {
            get { return _activeProject; }
            set
            {
                _activeProject = value;
                ActiveProjectChanged?.Invoke(null, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The host's output log; here each line goes to the console.
    /// </summary>
    public static class Logger
    {
        public static void AddMessage(string message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace ABB.Robotics.RobotStudio.Diagnostics
{
    public static class ApplicationLogger
    {
        public static void LogException(Exception exception)
        {
            Logger.AddMessage(exception.ToString());
        }
    }
}

namespace ABB.Robotics.RobotStudio.Selection
{
    public static class SelectedObjects
    {
        /// <summary>
        /// The one object selected in the host's browser, or null.
        /// </summary>
        public static object SingleSelectedObject { get; set; }
    }
}

namespace ABB.Robotics.RobotStudio.Stations
{
    /// <summary>
    /// A simulation station; it keeps the controllers synchronized into it.
    /// </summary>
    public class Station : Project
    {
        public List<ControllerObjectReference> SynchronizedControllers { get; } = new List<ControllerObjectReference>();

        public void SyncFromController(ControllerObjectReference controller)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));
            SynchronizedControllers.Add(controller);
        }
    }
}
