/*
 * On OK, runs the go-offline steps of TransferCommands.GoOfflineToStation in order. It first makes
 * sure a station is open, then starts a virtual controller from the chosen system folder. Last, it
 * synchronizes that controller into the station by the system id the start returned. Progress and
 * failure go to the log, and the dialog closes only when every step succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Controllers;
using ABB.Robotics.RobotStudio.Diagnostics;

namespace ValleTia.Transfer
{
    /// <summary>
    /// Moves the work of a controller into an offline station: the station is opened, a virtual
    /// controller is started from the chosen system folder and synchronized into the station.
    /// </summary>
    public class GoOfflineCtrl : GUISupport.DialogCtrl
    {
        readonly ComboBox _controller = new ComboBox { Name = "Controller", DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox _systemPath = new TextBox { Name = "SystemPath" };

        public GoOfflineCtrl() : base("Go Offline")
        {
            _controller.Items.AddRange(ControllerManager.ControllerReferences.ToArray());
            // Preselects the host's selected controller, or else the first listed one. With no
            // controllers listed, nothing is selected and the name used below is an empty string.
            _controller.SelectedItem = ControllerManager.SelectedControllerObject ?? ControllerManager.ControllerReferences.FirstOrDefault();
            AddRow("Controller:", _controller, false);
            AddRow("System folder:", _systemPath, true);
        }

        /// <summary>
        /// This is async void, so the click handler returns at the first await. Exceptions from the
        /// steps would otherwise escape to the UI thread, which is why the catch below logs them
        /// instead.
        /// </summary>
        protected override async void OnOk()
        {
            var path = _systemPath.Text;
            // Only a blank path or a path with invalid path characters is refused here. Whether
            // the folder exists is not checked in this method.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                // The path is put into the resource text by replacing its "<uri>" marker, unlike
                // the string.Format calls below.
                Logger.AddMessage(TransferResource.InvalidPath.Replace("<uri>", path));
                return;
            }

            // The chosen controller's text appears only in log messages. The controller that is
            // started comes from the system folder, not from this box.
            var name = _controller.Text;
            var steps = TransferCommands.GoOfflineToStation;
            try
            {
                Logger.AddMessage(string.Format(TransferResource.GO_OFFLINE_STARTING, name));
                steps.EnsureStation();
                Logger.AddMessage(string.Format(TransferResource.GO_OFFLINE_CONTROLLER_STARTING, path));
                // The returned system id is what ties the started controller to the
                // synchronization step.
                var systemId = await steps.StartStationController(path);
                await steps.SyncToStation(systemId);
                Logger.AddMessage(string.Format(TransferResource.GO_OFFLINE_SUCCEEDED, name));
                Close(DialogResult.OK);
            }
            catch (Exception ex)
            {
                Logger.AddMessage(string.Format(TransferResource.GO_OFFLINE_FAILED, name));
                // A failure in any step leaves the dialog open, so the path can be corrected and
                // OK pressed again.
                ApplicationLogger.LogException(ex);
            }
        }
    }
}
