/*
 * Drives the add-in's command handlers directly, the way the host's buttons would, and checks when
 * commands are enabled, why they are disabled, and when the create-relation dialog adds a
 * relation. Handle finds a private static handler on TransferCommands by name and calls it with a
 * null sender. Enabled and DisabledReason build the event arguments the host would pass and read
 * the result back from them. Each test sets up controllers, the selection and folders through
 * HostTest before asking.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Controllers;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Selection;
using Xunit;

namespace ValleTia.Transfer.Tests
{
    /// <summary>
    /// The licensed Initialize wires the handlers; these tests start behind it and call them as the
    /// host's buttons would.
    /// </summary>
    public class CommandTests : HostTest
    {
        static void Handle(string handler, EventArgs e)
        {
            // The handlers are private static, so they are looked up with NonPublic and Static. If
            // the name is misspelt, GetMethod returns null and the call throws
            // NullReferenceException rather than failing an assertion.
            typeof(TransferCommands).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, e });
        }

        static bool Enabled(string id)
        {
            // The handler sets Enabled on the arguments it receives, so the same instance is read
            // back after the call.
            var e = new UpdateCommandUIEventArgs(id);
            Handle("TransferCommands_UpdateCommandUI", e);
            return e.Enabled;
        }

        static string DisabledReason(string id)
        {
            var e = new TrackCommandBarControlEventArgs(id);
            // DisabledReason stays null when the command is available, which the first
            // OpenRelation case relies on.
            Handle("cmd_TrackCommandBarControl", e);
            return e.DisabledReason;
        }

        [Fact]
        public void CreateRelationAndGoOfflineNeedAController()
        {
            Assert.False(Enabled("CreateRelation"));
            Assert.False(Enabled("GoOffline"));
            // Adding one virtual controller is enough to switch both commands on.
            ControllerManager.ControllerReferences.Add(NewController("VC1", ControllerObjectType.VirtualRobot));
            Assert.True(Enabled("CreateRelation"));
            Assert.True(Enabled("GoOffline"));
        }

        [Fact]
        public void OpenRelationNeedsBothEndpointsAvailable()
        {
            // With nothing selected there is no relation to open.
            Assert.False(Enabled("OpenRelation"));

            var vc = NewController("VC1", ControllerObjectType.VirtualRobot);
            var rc = NewController("RC1", ControllerObjectType.RealRobot);
            // The real controller is disconnected, yet the RC to VC relation below is still
            // enabled, so an RC endpoint's availability here does not depend on its live
            // connection.
            rc.RobControllerConnection.Disconnect();
            ControllerManager.ControllerReferences.Add(vc);
            ControllerManager.ControllerReferences.Add(rc);
            var backup = NewFolder("RAPID/T_ROB1/PROGMOD/Main.mod");
            // A relation counts as selected when it is the single selected object. A VC endpoint
            // plus an existing backup folder enables the command with no reason.
            SelectedObjects.SingleSelectedObject = Relation(EndPoint("VC", vc.SystemIdString), EndPoint("Backup", backup));
            Assert.True(Enabled("OpenRelation"));
            Assert.Null(DisabledReason("OpenRelation"));

            SelectedObjects.SingleSelectedObject = Relation(EndPoint("RC", rc.SystemIdString), EndPoint("VC", vc.SystemIdString));
            Assert.True(Enabled("OpenRelation"));

            // A fresh Guid matches no started controller, so the reason is VCNotStarted formatted
            // with that id.
            var missing = Guid.NewGuid().ToString();
            SelectedObjects.SingleSelectedObject = Relation(EndPoint("VC", missing), EndPoint("Backup", backup));
            Assert.False(Enabled("OpenRelation"));
            Assert.Equal(string.Format(TransferResource.VCNotStarted, missing), DisabledReason("OpenRelation"));

            // Once the folder is deleted, the reason is BackupNotFound, then a new line, then the
            // path. The folder is recreated afterwards so Dispose can still enumerate and delete
            // it.
            Directory.Delete(backup, true);
            SelectedObjects.SingleSelectedObject = Relation(EndPoint("VC", vc.SystemIdString), EndPoint("Backup", backup));
            Assert.False(Enabled("OpenRelation"));
            Assert.Equal(TransferResource.BackupNotFound + Environment.NewLine + backup, DisabledReason("OpenRelation"));
            Directory.CreateDirectory(backup);
        }

        [Fact]
        public void CreateRelationDialogAddsTheRelation()
        {
            var vc = NewController("VC1", ControllerObjectType.VirtualRobot);
            ControllerManager.ControllerReferences.Add(vc);
            var backup = NewFolder("RAPID/T_ROB1/PROGMOD/Main.mod");
            var ctrl = new CreateRelationCtrl();
            // SelectController fills in the first endpoint, and the text of SecondEndPoint becomes
            // the backup endpoint.
            ctrl.SelectController(vc);
            ctrl.Controls.Find("SecondEndPoint", true).Single().Text = backup;

            ((Button)ctrl.Controls.Find("OK", true).Single()).PerformClick();
            // Without a relation name, OK adds nothing.
            Assert.Empty(ControllerManager.Relations);

            ctrl.Controls.Find("RelationName", true).Single().Text = "Cell 1";
            ((Button)ctrl.Controls.Find("OK", true).Single()).PerformClick();
            var relation = ControllerManager.Relations.Single();
            Assert.Equal("Cell 1", relation.Name);
            // The VC endpoint stores the system id as Id and the controller name as display name.
            // The backup endpoint uses the path for both.
            Assert.Equal(new[] { "VC", vc.SystemIdString, "VC1" }, new[] { relation.FirstEndPoint.Type, relation.FirstEndPoint.Id, relation.FirstEndPoint.DisplayName });
            Assert.Equal(new[] { "Backup", backup, backup }, new[] { relation.SecondEndPoint.Type, relation.SecondEndPoint.Id, relation.SecondEndPoint.DisplayName });
        }
    }
}
