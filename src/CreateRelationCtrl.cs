/*
 * Builds a TransferRelation from a name and two end points, then saves it. Each end point box
 * lists the controllers known when the dialog is made. GetEndPoint turns a picked controller into
 * a VC or RC end point and any other text into a Backup end point. OnOk saves only when a name is
 * given. SelectController can be called before the dialog is shown to preselect the first end
 * point.
 */
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Controllers;
using RobotStudio.API.Internal;

namespace ValleTia.Transfer
{
    /// <summary>
    /// Creates a transfer relation between two endpoints, each a controller of the station or a
    /// backup folder.
    /// </summary>
    public class CreateRelationCtrl : GUISupport.DialogCtrl
    {
        readonly TextBox _name = new TextBox { Name = "RelationName" };
        readonly ComboBox _firstEndPoint = EndPointBox("FirstEndPoint");
        readonly ComboBox _secondEndPoint = EndPointBox("SecondEndPoint");

        public CreateRelationCtrl() : base("Create Relation")
        {
            AddRow("Name:", _name, false);
            AddRow("First end point:", _firstEndPoint, true);
            AddRow("Second end point:", _secondEndPoint, true);
        }

        public void SelectController(ControllerObjectReference controller)
        {
            _firstEndPoint.SelectedItem = controller;
        }

        static ComboBox EndPointBox(string name)
        {
            // A controller is chosen from the list; any other text is the path of a backup folder.
            var box = new ComboBox { Name = name };
            // The list is copied once, when the box is built. Controllers added later do not
            // appear until a new dialog is made.
            box.Items.AddRange(ControllerManager.ControllerReferences.ToArray());
            return box;
        }

        static TransferEndPoint GetEndPoint(ComboBox box)
        {
            // Anything that is not a listed controller object, including text typed into the box,
            // becomes a backup end point. That text serves as both its Id and its display name.
            var controller = box.SelectedItem as ControllerObjectReference;
            if (controller == null)
                return new TransferEndPoint { Type = "Backup", Id = box.Text, DisplayName = box.Text };

            // Only a virtual controller becomes "VC"; every other controller type becomes "RC".
            // The system id string is the Id and the controller name is the display name.
            return new TransferEndPoint { Type = controller.ObjectType == ControllerObjectType.VirtualRobot ? "VC" : "RC", Id = controller.SystemIdString, DisplayName = controller.Name };
        }

        protected override void OnOk()
        {
            // A blank or whitespace-only name keeps the dialog open and moves focus to the name
            // box, and nothing is saved.
            if (string.IsNullOrWhiteSpace(_name.Text))
            {
                _name.Focus();
                return;
            }

            var relation = new TransferRelation { Name = _name.Text.Trim(), FirstEndPoint = GetEndPoint(_firstEndPoint), SecondEndPoint = GetEndPoint(_secondEndPoint) };
            // Save runs before Close, so OK is reported only for a saved relation. If Save throws,
            // Close is never reached and the dialog stays open.
            relation.Save();
            Close(DialogResult.OK);
        }
    }
}
