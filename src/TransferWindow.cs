/*
 * Hosts a WPF TransferControl inside an ElementHost as a document window for one transfer
 * relation. The relation is kept in Tag so command handlers can find its window. The caption
 * follows renames of that relation. Closing is refused while a transfer runs. Callers must await
 * Init after adding the window.
 */
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Controllers;
using ABB.Robotics.RobotStudio.Environment;
using RobotStudio.API.Internal;
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using System.ComponentModel;

namespace ValleTia.Transfer
{
    class TransferWindow : DocumentWindow
    {
        TransferControl _transferControl;

        public TransferWindow(TransferRelation relation)
        {
            Tag = relation;
            Caption = TransferResource.TransferRelation + ": " + relation.Name;

            var host = new ElementHost();

            _transferControl = new TransferControl(relation);

            host.Child = _transferControl;
            Control = host;

            Closed += TransferWindow_Closed;

            ControllerManager.Relations.RelationChanged += Relations_RelationChanged;

            DefaultTabVisibility = false;

            SetTabVisibility("Controller", true);

            Closing += TransferWindow_Closing;
        }

        /// <summary>
        /// While a transfer is in progress the close is cancelled. Otherwise any pending update is
        /// cancelled before the window goes away.
        /// </summary>
        void TransferWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_transferControl.IsTransferring)
            {
                e.Cancel = true;

                return;
            }

            _transferControl.CancelUpdate();
        }

        /// <summary>
        /// RelationChanged fires for any relation, so only changes to this window's own relation
        /// update the caption.
        /// </summary>
        void Relations_RelationChanged(TransferRelation obj)
        {
            if (obj == Tag)
                Caption = TransferResource.TransferRelation + ": " + obj.Name;
        }

        /// <summary>
        /// Detaches from the shared Relations event so the closed window is no longer called for
        /// later changes, then disposes the hosted control.
        /// </summary>
        void TransferWindow_Closed(object sender, EventArgs e)
        {
            ControllerManager.Relations.RelationChanged -= Relations_RelationChanged;
            _transferControl.Dispose();
        }

        public async Task Init()
        {
            await _transferControl.Init();
        }
    }
}
