/*
 * Handles three ribbon commands: creating a transfer relation, opening one in a TransferWindow,
 * and going offline. SubscribeTo hooks a button's execute, update and track events to shared
 * handlers that switch on the command id. The update handler decides enablement, the track handler
 * explains why OpenRelation is disabled, and the execute handler passes its async work back as the
 * command's completion task. Two further handlers close transfer windows when their relation is
 * removed or its virtual controller disappears with the project. Each window is matched to its
 * relation through its Tag.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GUISupport = ValleTia.GUISupport;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Selection;
using RobotStudio.API.Internal;
using FSys = System.IO;
using ABB.Robotics.RobotStudio.Controllers;
using System.Threading.Tasks;

namespace ValleTia.Transfer
{
    public static class TransferCommands
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static public void Initialize()
        {
            Microsoft.Licensing.SLMRuntime.ExecuteMethod(null, "CBFEC890F8734173BBCACD0CE9CFD179", "", new object[0], null, null);
        }

        public static IGoOfflineToStation GoOfflineToStation { get; set; }

        /// <summary>
        /// Runs only once no project is active. A window is closed when either endpoint is a
        /// virtual controller ("VC") whose id no longer has a controller reference. The break stops
        /// after the first close so the same window is not closed twice, and ToArray snapshots the
        /// list because closing changes it.
        /// </summary>
        static void Project_ActiveProjectChanged(object sender, EventArgs e)
        {
            if (Project.ActiveProject == null)
            {
                foreach (var window in UIEnvironment.Windows.OfType<TransferWindow>().ToArray())
                {
                    var rel = window.Tag as TransferRelation;

                    foreach (var ep in new[] { rel.FirstEndPoint, rel.SecondEndPoint })
                    {
                        if ((ep.Type == "VC") && (ControllerManager.ControllerReferences[new Guid(ep.Id)] == null))
                        {
                            window.Close();

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The matching windows are copied into a list first, since closing a window alters the
        /// window collection being searched.
        /// </summary>
        static void Relations_RelationRemoved(TransferRelation obj)
        {
            var wnds = UIEnvironment.Windows.FindWindows<TransferWindow>().Where(w => w.Tag == obj).ToList();

            foreach (var wnd in wnds)
            {
                wnd.Close();
            }
        }

        /// <summary>
        /// Attaches all three handlers to the button with the given id; each handler then
        /// dispatches on the command id.
        /// </summary>
        static void SubscribeTo(string id)
        {
            var cmd = CommandBarButton.FromID(id);

            cmd.ExecuteCommand += TransferCommands_ExecuteCommand;
            cmd.UpdateCommandUI += TransferCommands_UpdateCommandUI;
            cmd.TrackCommandBarControl += cmd_TrackCommandBarControl;
        }

        /// <summary>
        /// Only OpenRelation gets a disabled reason. A VC endpoint gets one when its controller is
        /// not running, and a Backup endpoint gets one when its folder (its id) is missing. If both
        /// endpoints fail, the second endpoint's reason overwrites the first.
        /// </summary>
        static void cmd_TrackCommandBarControl(object sender, TrackCommandBarControlEventArgs e)
        {
            switch (e.Id)
            {
                case "OpenRelation":
                    {
                        var rel = SelectedObjects.SingleSelectedObject as TransferRelation;

                        if (rel != null)
                        {
                            foreach (var ep in new[] { rel.FirstEndPoint, rel.SecondEndPoint })
                            {
                                if(ep.Type == "VC" && ControllerManager.ControllerReferences[ep.Id] == null)
                                {
                                    e.DisabledReason = string.Format(TransferResource.VCNotStarted, ep.Id);
                                }
                                else if(ep.Type == "Backup" && !FSys.Directory.Exists(ep.Id))
                                {
                                    e.DisabledReason = TransferResource.BackupNotFound + Environment.NewLine + ep.Id;
                                }
                            }
                        }
                    }
                    break;
            }
        }

        static void TransferCommands_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            switch (e.Id)
            {
                case "CreateRelation":
                    // CreateRelation needs at least one controller reference to offer.
                    e.Enabled = ControllerManager.ControllerReferences.Any();
                    break;

                case "OpenRelation":
                    {
                        var rel = SelectedObjects.SingleSelectedObject as TransferRelation;

                        // Exactly one relation must be selected. Each endpoint passes if
                        // IsAvailable reports true or if its type is "RC", and both endpoints must
                        // pass.
                        e.Enabled = rel != null && ((TransferHelper.IsAvailable(rel.FirstEndPoint) || (rel.FirstEndPoint.Type == "RC")) && (TransferHelper.IsAvailable(rel.SecondEndPoint) || (rel.SecondEndPoint.Type == "RC")));
                    }
                    break;

                case "GoOffline":
                    e.Enabled = ControllerManager.ControllerReferences.Count > 0;
                    break;
            }
        }

        /// <summary>
        /// Runs the chosen command asynchronously. The returned task becomes the command's
        /// completion task.
        /// </summary>
        static async Task OnExecuteCommand(string id)
        {
            switch (id)
            {
                case "CreateRelation":
                    {
                        var ctrl = new CreateRelationCtrl();

                        // Preselects the controller chosen in the environment, falling back to the
                        // first reference. With no controllers, the dialog opens with nothing
                        // preselected.
                        var selc = ControllerManager.SelectedControllerObject ?? ControllerManager.ControllerReferences.FirstOrDefault();

                        if (selc != null)
                        {
                            ctrl.SelectController(selc.Root);
                        }

                        GUISupport.DialogBox.Show(ctrl);
                    }
                    break;

                case "OpenRelation":
                    {
                        var rel = SelectedObjects.SingleSelectedObject as TransferRelation;

                        if (rel == null)
                        {
                            break;
                        }

                        UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["Controller"];

                        // An existing window for the same relation is activated instead of opening
                        // a second one.
                        var wnd = (TransferWindow)UIEnvironment.Windows.FindWindows<TransferWindow>().FirstOrDefault(w => w.Tag == rel);

                        if (wnd == null)
                        {
                            // Both endpoints are made available before the window is built. The
                            // window is added before Init runs, so it is already on screen while
                            // its content loads.
                            await TransferHelper.EnsureAvailable(rel.FirstEndPoint);
                            await TransferHelper.EnsureAvailable(rel.SecondEndPoint);

                            wnd = new TransferWindow(rel);

                            UIEnvironment.Windows.Add(wnd);

                            await wnd.Init();
                        }
                        else
                        {
                            Window.ActiveWindow = wnd;
                        }
                    }
                    break;
                case "GoOffline":
                    {
                        GUISupport.DialogBox.Show(new GoOfflineCtrl());
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns at once; the command's async work is handed over through CompletionTask.
        /// </summary>
        static void TransferCommands_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            e.CompletionTask = OnExecuteCommand(e.Id);
        }
    }
}
