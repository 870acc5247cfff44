/*
 * Carries out the go-offline steps on the host's active project. EnsureStation replaces a project
 * that is not a station with a new station. StartStationController returns the started virtual
 * controller's system id. SyncToStation finds that id in the controller list and synchronizes it
 * into the station, casting the active project to Station, so EnsureStation must run first.
 */
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Controllers;
using ABB.Robotics.RobotStudio.Stations;

namespace ValleTia.Transfer
{
    /// <summary>
    /// The steps of going offline, carried out in the host's station.
    /// </summary>
    class GoOfflineToStation : IGoOfflineToStation
    {
        public void EnsureStation()
        {
            if (!(Project.ActiveProject is Station))
                Project.ActiveProject = new Station();
        }

        public async Task<string> StartStationController(string systemPath)
        {
            var controller = await VirtualController.StartAsync(systemPath);
            return controller.SystemIdString;
        }

        public Task SyncToStation(string systemId)
        {
            ((Station)Project.ActiveProject).SyncFromController(ControllerManager.ControllerReferences[systemId]);
            // The synchronization runs to its end before this line, so the returned task is
            // already complete.
            return Task.CompletedTask;
        }
    }
}
