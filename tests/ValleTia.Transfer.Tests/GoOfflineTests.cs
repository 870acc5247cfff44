/*
 * Drives the go-offline dialog by filling in its system path and clicking OK while one real
 * controller, RC1, is present. On success a station must open, holding a virtual controller named
 * after the system folder and synchronizing it. The start, controller-start and success messages
 * must be logged in that order. An empty path or a missing folder must start nothing and log why.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Controllers;
using ABB.Robotics.RobotStudio.Stations;
using Xunit;

namespace ValleTia.Transfer.Tests
{
    public class GoOfflineTests : HostTest
    {
        public GoOfflineTests()
        {
            // Before each test AddinMain runs up to its licence refusal, which leaves
            // TransferCommands.GoOfflineToStation set, as StartTests checks.
            Assert.Throws<InvalidOperationException>(() => TransferAddin.AddinMain());
            ControllerManager.ControllerReferences.Add(NewController("RC1", ControllerObjectType.RealRobot));
        }

        void ClickOk(string systemPath)
        {
            var ctrl = new GoOfflineCtrl();
            ctrl.Controls.Find("SystemPath", true).Single().Text = systemPath;
            ((Button)ctrl.Controls.Find("OK", true).Single()).PerformClick();
        }

        [Fact]
        public void StartsTheSystemInAStationAndSynchronizesIt()
        {
            var system = NewFolder("RAPID/T_ROB1/PROGMOD/Main.mod");
            ClickOk(system);

            var station = Assert.IsType<Station>(Project.ActiveProject);
            var vc = ControllerManager.ControllerReferences.Single(c => c.ObjectType == ControllerObjectType.VirtualRobot);
            Assert.Equal(Path.GetFileName(system), vc.Name);
            Assert.Equal(new[] { vc }, station.SynchronizedControllers);
            var log = Log.ToString();
            var starting = log.IndexOf(string.Format(TransferResource.GO_OFFLINE_STARTING, "RC1"));
            var controller = log.IndexOf(string.Format(TransferResource.GO_OFFLINE_CONTROLLER_STARTING, system));
            var succeeded = log.IndexOf(string.Format(TransferResource.GO_OFFLINE_SUCCEEDED, "RC1"));
            // The log positions prove the order, and the whole log is passed as the message so a
            // failure shows it.
            Assert.True(starting >= 0 && starting < controller && controller < succeeded, log);
        }

        [Fact]
        public void AnInvalidPathOrAFailingStepStartsNothing()
        {
            ClickOk("");
            // InvalidPath holds a <uri> placeholder, which here becomes the empty path.
            Assert.Contains(TransferResource.InvalidPath.Replace("<uri>", ""), Log.ToString());
            Assert.Null(Project.ActiveProject);

            var missing = Path.Combine(NewFolder(), "missing");
            ClickOk(missing);
            // A missing folder fails inside the go-offline steps. The log holds the exception
            // type, and RC1 is still the only controller.
            Assert.Contains(string.Format(TransferResource.GO_OFFLINE_FAILED, "RC1"), Log.ToString());
            Assert.Contains(typeof(DirectoryNotFoundException).FullName, Log.ToString());
            Assert.Single(ControllerManager.ControllerReferences);
        }
    }
}
