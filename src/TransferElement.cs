/*
 * Tree nodes that describe each item in a transfer comparison, each with an action that decides
 * what happens to it and display values derived from that action. Setting Action raises change
 * notifications for the derived text, brush and compare visibility so that bound views refresh.
 * Module elements hold master, slave, source, target and result texts and enable a comparison when
 * both texts of a pair are present. Declaration elements enable comparison when both syntax nodes
 * are present. Check handling is overridden: locked and RapidType nodes ignore checks from their
 * parent, and task or directory nodes take their state from their module, file and directory
 * children.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ActiproSoftware.Text.Parsing;
using ABB.Robotics.RobotStudio.UI;
using RobotStudio.Services.RobApi;

namespace ValleTia.Transfer
{

	public enum TransferElementType
	{
		Dummy,
		Task,
		Module,
		Routine,
		DataDeclaration,
		RapidType,
		Directory,
		File
	}

	public enum TransferElementAction
	{
		Undefined,
		Exclude,
		NoChange,
		Update,
		Create,
		Delete,
		AccessDenied
	}

	public class TransferElement : WpfCheckedTreeNode
	{
		/// <summary>
		/// The backing field lets the setter compare values and notify only on a real change.
		/// </summary>
		private TransferElementAction _action;
		private string _comment;

		/* PUBLIC FUNCTIONS */
		public TransferElement()
		{
			Url = "";
		}

		/* PUBLIC PROPERTIES */
		public TransferElementType Type { get; set; }
		public string Url { get; set; }
		public bool ExistsInMaster { get; set; }
		public bool ExistsInSlave { get; set; }

		public TransferElementAction Action
		{
			get { return _action; }
			set
			{
				if (_action != value)
				{
					_action = value;
					// ActionText, ActionBrush and CompareVisibility all read Action, so each needs
					// its own notification here.
					OnPropertyChanged("ActionText");
					OnPropertyChanged("ActionBrush");
					OnPropertyChanged("CompareVisibility");
				}
			}
		}

		public virtual string ActionText
		{
			get
			{
				switch (Action)
				{
					case TransferElementAction.Create:
						return TransferResource.ActionCreate;
					case TransferElementAction.Delete:
						return TransferResource.ActionDelete;
					case TransferElementAction.Exclude:
						return TransferResource.ActionExclude;
					case TransferElementAction.NoChange:
						return TransferResource.ActionNoChange;
					case TransferElementAction.Update:
						return TransferResource.ActionUpdate;
					case TransferElementAction.AccessDenied:
						// When a reason is set, it is appended in parentheses, for example reason
						// "locked" gives the resource text followed by " (locked)".
						var text = TransferResource.AccessDenied;
						if (!string.IsNullOrEmpty(AccessDeniedReason))
						{
							text += " (" + AccessDeniedReason + ")";
						}
						return text;
					default:
						// Undefined, and any action not listed, shows empty text.
						return string.Empty;
				}
			}
		}

		public string AccessDeniedReason { get; set; }

		public Brush ActionBrush
		{
			get
			{
				// Only Delete and AccessDenied are drawn red.
				if (_action != TransferElementAction.Delete && _action != TransferElementAction.AccessDenied)
				{
					return Brushes.Black;
				}
				return Brushes.Red;
			}
		}

		public Visibility CompareVisibility
		{
			get
			{
				// Only module and declaration elements can show the compare control, and only for
				// Update or AccessDenied.
				if ((this is TransferModuleElement) || (this is TransferDeclarationElement))
				{
					if (Action != TransferElementAction.Update && Action != TransferElementAction.AccessDenied)
					{
						return Visibility.Hidden;
					}
					return Visibility.Visible;
				}
				return Visibility.Hidden;
			}
		}

		public virtual bool CompareSourceTargetEnabled
		{
			get { return false; }
		}

		public virtual bool CompareTargetResultEnabled
		{
			get { return false; }
		}

		public string Comment
		{
			get { return _comment; }
			// Notifies even when the value is unchanged.
			set { _comment = value; OnPropertyChanged("Comment"); }
		}

		public bool Locked { get; set; }

		/* PROTECTED FUNCTIONS */
		protected override void ParentChecked(bool check)
		{
			// Locked nodes and RapidType nodes keep their own check state when the parent is
			// toggled.
			if (!Locked && Type != TransferElementType.RapidType)
			{
				base.ParentChecked(check);
			}
		}

		protected override void ChildChecked()
		{
			if (Type == TransferElementType.Task || Type == TransferElementType.Directory)
			{
				// Only module elements, files and directories count, so other children such as
				// declarations don't affect the parent's state.
				var fileModules =
					from element in Children.OfType<TransferElement>()
					where (element is TransferModuleElement) || element.Type == TransferElementType.File || element.Type == TransferElementType.Directory
					select element.IsChecked;
				// One shared value becomes the parent's state. Mixed values, or no counted
				// children at all, give null: {true,false} gives null, and {true,true} gives true.
				var isChecked = fileModules.Distinct().Count() != 1 ? null : fileModules.Distinct().Single();
				SetCheckState(isChecked, true, false);
			}
			else
			{
				base.ChildChecked();
			}
		}
	}

	public class TransferModuleElement : TransferElement
	{
		/// <summary>
		/// A count of zero makes ActionText fall back to the base label.
		/// </summary>
		private int _changedLines;

		public RobModuleAttributes MasterModuleAttrs { get; set; }
		public RobModuleAttributes SlaveModuleAttrs { get; set; }
		public string MasterModuleText { get; set; }
		public string SlaveModuleText { get; set; }
		public string ResultModuleText { get; set; }
		public string SourceModuleText { get; set; }
		public string TargetModuleText { get; set; }

		public override bool CompareSourceTargetEnabled
		{
			// An empty string still counts as present; only null disables the comparison.
			get { return SourceModuleText != null && TargetModuleText != null; }
		}

		public override bool CompareTargetResultEnabled
		{
			get { return TargetModuleText != null && ResultModuleText != null; }
		}

		public int ChangedLines
		{
			set
			{
				if (value == _changedLines)
				{
					return;
				}
				_changedLines = value;
				// Only ActionText depends on this count.
				OnPropertyChanged("ActionText");
			}
		}

		public override string ActionText
		{
			get
			{
				// For example, Update with 5 changed lines formats ActionUpdateLines with 5.
				if (Action == TransferElementAction.Update && _changedLines != 0)
				{
					return string.Format(TransferResource.ActionUpdateLines, _changedLines);
				}
				return base.ActionText;
			}
		}
	}

	public class TransferDeclarationElement : TransferElement
	{
		public IAstNode MasterAstNode { get; set; }
		public IAstNode SlaveAstNode { get; set; }

		public string DataType { get; set; }

		public override bool CompareSourceTargetEnabled
		{
			// Target-to-result comparison stays false here, as inherited from the base class.
			get { return MasterAstNode != null && SlaveAstNode != null; }
		}
	}

}
