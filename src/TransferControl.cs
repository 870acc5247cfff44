/*
 * Shows the two endpoints of a transfer relation as a tree of elements that can be checked and
 * commented, and runs the transfer between them. Init must run first: it creates the engine
 * asynchronously and subscribes to endpoint, engine and application-idle events. Event handlers
 * and clicks mostly just set dirty flags. The Idle handler then saves the relation, rebuilds the
 * tree through BuildSpecification, and runs Analyze for the current Direction. Transfer_Click asks
 * for confirmation with a summary of the planned changes, runs the engine's Transfer, and then
 * schedules a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.UI;
using ValleTia.GUISupport;
using ActiproSoftware.Text.Parsing;
using RobotStudio.UI.Rapid.DiffDocumentWindows;
using WpfTreeView = ABB.Robotics.RobotStudio.UI.WpfTreeView;
using System.ComponentModel;

namespace ValleTia.Transfer
{
	public partial class TransferControl : System.Windows.Controls.UserControl, INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Stays null if TransferEngine.Create fails in Init, so TransferEnabled and Dispose test
		/// it before use.
		/// </summary>
		private TransferEngine _engine;
		private readonly RobotStudio.API.Internal.TransferRelation _relation;
		/// <summary>
		/// Together with _isUpdating, keeps a transfer and a tree rebuild from running at the same
		/// time and disables the Transfer button while either runs.
		/// </summary>
		private bool _isTransferring = false;
		private bool _isUpdating = false;
		private readonly WpfTreeModel _treeModel;
		private readonly TransferElement _rootNode;
		private TransferDirection _direction;
		/// <summary>
		/// Non-null only while the Idle handler is awaiting BuildSpecification, so InvalidateTree
		/// and CancelUpdate can stop that build.
		/// </summary>
		System.Threading.CancellationTokenSource _cancelUpdate;
		/// <summary>
		/// Dirty flags set by event handlers and cleared by UIEnvironment_Idle when it does the
		/// matching work.
		/// </summary>
		private bool _needUpdateTree = false;
		private bool _needAnalyze = false;
		private bool _needSaveConfig = false;
		/// <summary>
		/// Filled through the out parameters of HasReadAccess/HasWriteAccess inside the
		/// TransferEnabled getter and shown through DisabledReason.
		/// </summary>
		private string _disabledReason = string.Empty;

		public bool IsTransferring
		{
			get { return _isTransferring; }
		}

		public TransferControl(RobotStudio.API.Internal.TransferRelation relation)
		{
			_relation = relation;
			// DataContext is set before InitializeComponent so the XAML bindings resolve against
			// this control's properties.
			DataContext = this;
			InitializeComponent();
			_treeModel = new WpfTreeModel();
			// The root is a Dummy node with a hidden checkbox, so _treeModel_NodePropertyChanged
			// ignores it and it never enters ExcludedUrls.
			_rootNode = new TransferElement();
			_rootNode.Text = _relation.Name;
			_rootNode.Image = TreeImageHelper.GetImage("TransferRelation");
			_rootNode.Type = TransferElementType.Dummy;
			_rootNode.CheckBoxVisibility = System.Windows.Visibility.Hidden;
			_treeModel.Root.Children.Add(_rootNode);
		}

		/// <summary>
		/// If engine creation throws, the exception is logged and no events are subscribed, so the
		/// tree keeps only the root node.
		/// </summary>
		public async System.Threading.Tasks.Task Init()
		{
			_treeView.TreeModel = _treeModel;
			try
			{
				_engine = await TransferEngine.Create(_relation);
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
				return;
			}
			UIEnvironment.Idle += UIEnvironment_Idle;
			_engine.FirstEndPoint.AccessChange += EndPoint_AccessChange;
			_engine.SecondEndPoint.AccessChange += EndPoint_AccessChange;
			_engine.FirstEndPoint.RapidChange += EndPoint_RapidChange;
			_engine.SecondEndPoint.RapidChange += EndPoint_RapidChange;
			_engine.ModuleFailed += _engine_ModuleFailed;
			// Builds nothing now; it only flags a rebuild for the next Idle event.
			InvalidateTree();
		}

		public void Dispose()
		{
			// Nothing was subscribed when Init failed or never ran.
			if (_engine == null)
				return;
			_engine.FirstEndPoint.AccessChange -= EndPoint_AccessChange;
			_engine.SecondEndPoint.AccessChange -= EndPoint_AccessChange;
			_engine.FirstEndPoint.RapidChange -= EndPoint_RapidChange;
			_engine.SecondEndPoint.RapidChange -= EndPoint_RapidChange;
			_engine.Dispose();
			UIEnvironment.Idle -= UIEnvironment_Idle;
		}

		public TransferDirection Direction
		{
			get { return _direction; }
			set
			{
				// Assigning the current value does nothing; a real change flags re-analysis and
				// notifies every property derived from the direction.
				if (value == _direction)
					return;
				_direction = value;
				_needAnalyze = true;
				OnPropertyChanged("Direction");
				OnPropertyChanged("ArrowAngle");
				OnPropertyChanged("FirstEndPointCaption");
				OnPropertyChanged("SecondEndPointCaption");
				OnPropertyChanged("TransferEnabled");
			}
		}

		public string FirstEndPointName
		{
			get { return _relation.FirstEndPoint.DisplayName; }
		}

		public string SecondEndPointName
		{
			get { return _relation.SecondEndPoint.DisplayName; }
		}

		public double ArrowAngle
		{
			// The arrow points from the first endpoint to the second (0 degrees) for MasterToSlave
			// and is turned round (180) otherwise.
			get { return Direction == TransferDirection.MasterToSlave ? 0.0 : 180.0; }
		}

		public string FirstEndPointCaption
		{
			get { return Direction == TransferDirection.MasterToSlave ? TransferResource.Source : TransferResource.Target; }
		}

		public string SecondEndPointCaption
		{
			get { return Direction == TransferDirection.MasterToSlave ? TransferResource.Target : TransferResource.Source; }
		}

		public bool TransferEnabled
		{
			get
			{
				// This getter has side effects: each read clears DisabledReason and raises its
				// notification, and a failed access check stores the endpoint's reason there.
				_disabledReason = String.Empty;
				OnPropertyChanged("DisabledReason");
				if (_isTransferring || _isUpdating || _engine == null)
					return false;
				// For MasterToSlave the source is the first endpoint and the target the second;
				// the other direction swaps them. The source needs read access to /RAPID and the
				// target write access.
				ITransferEndpoint source = Direction == TransferDirection.MasterToSlave ? _engine.FirstEndPoint : _engine.SecondEndPoint;
				if (!source.HasReadAccess("/RAPID", out _disabledReason))
				{
					OnPropertyChanged("DisabledReason");
					return false;
				}
				ITransferEndpoint target = Direction == TransferDirection.MasterToSlave ? _engine.SecondEndPoint : _engine.FirstEndPoint;
				if (!target.HasWriteAccess("/RAPID", out _disabledReason))
				{
					OnPropertyChanged("DisabledReason");
					return false;
				}
				return true;
			}
		}

		public string DisabledReason
		{
			get { return _disabledReason; }
		}

		public System.Windows.Visibility ProgressVisible
		{
			get { return _isUpdating ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden; }
		}

      public event PropertyChangedEventHandler PropertyChanged;

      void EndPoint_RapidChange(string url)
		{
			InvalidateTree();
		}

		private void EndPoint_AccessChange(string url)
		{
			// Access changes can change both the enabled state and the state of each top-level
			// task or directory node, so both are recomputed.
			OnPropertyChanged("TransferEnabled");
			foreach (TransferElement child in _rootNode.Children)
				_engine.UpdateTaskOrDirectoryState(child, Direction);
		}

		private void ChangeDirection_Click(object sender, RoutedEventArgs e)
		{
			// The cast 1 - (int)Direction maps 0 to 1 and 1 to 0, toggling between the two
			// direction values.
			Direction = (TransferDirection)(1 - (int)Direction);
		}

		private async void Transfer_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only File and Module nodes are counted, giving the create, update and delete
				// totals shown in the confirmation text.
				IEnumerable<TransferElement> files = _rootNode.Descendants<TransferElement>((TransferElement n) => n.Type == TransferElementType.File || n.Type == TransferElementType.Module);
				string conf = String.Format(TransferResource.TransferSummary, Direction == TransferDirection.MasterToSlave ? _relation.FirstEndPoint.DisplayName : _relation.SecondEndPoint.DisplayName,
					Direction == TransferDirection.MasterToSlave ? _relation.SecondEndPoint.DisplayName : _relation.FirstEndPoint.DisplayName, files.Count((TransferElement m) => m.Action == TransferElementAction.Create),
					files.Count((TransferElement m) => m.Action == TransferElementAction.Update), files.Count((TransferElement m) => m.Action == TransferElementAction.Delete));
				// The return on No still passes through finally, so declining also removes the
				// progress bar and schedules a tree rebuild.
				if (ShellTaskDialog.ShowQuestionYesNo(conf) == DialogResult.No)
					return;
				_isTransferring = true;
				OnPropertyChanged("TransferEnabled");
				ProgressPane.SetupProgressBar("Transfer", true);
				Logger.AddMessage(String.Format(TransferResource.TransferStarted, _relation.Name));
				bool completed = await _engine.Transfer(_rootNode, Direction);
				// Transfer returns false when the transfer was aborted, and the log message
				// changes to match.
				Logger.AddMessage(String.Format(completed ? TransferResource.TransferCompleted : TransferResource.TransferAborted, _relation.Name));
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
			}
			finally
			{
				ProgressPane.RemoveProgressBar();
				_isTransferring = false;
				OnPropertyChanged("TransferEnabled");
				// A rebuild follows every transfer because both endpoints' RAPID content may now
				// differ.
				InvalidateTree();
			}
		}

		private void CompareSourceTarget_Click(object sender, RoutedEventArgs e)
		{
			TransferElement elem = _treeView.GetObjectFromElement(sender) as TransferElement;
			TransferModuleElement moduleElem = elem as TransferModuleElement;
			TransferDeclarationElement decElem = elem as TransferDeclarationElement;
			// A module node compares the whole source and target module texts.
			if (moduleElem != null)
			{
				DiffFileWindow diff = new DiffFileWindow(TransferResource.Source, TransferResource.Target, moduleElem.SourceModuleText, moduleElem.TargetModuleText, DiffTextType.Unknown);
				diff.SetCategoryToCompare();
				UIEnvironment.Windows.Add(diff);
				return;
			}
			if (decElem != null)
			{
				moduleElem = (TransferModuleElement)decElem.Parent.Parent;
				TransferElement fileElem = (TransferElement)moduleElem.Parent.Parent;
				// Source and target AST nodes are picked by Direction, the same way as the
				// endpoints in TransferEnabled.
				IAstNode sourceNode = Direction == TransferDirection.MasterToSlave ? decElem.MasterAstNode : decElem.SlaveAstNode;
				IAstNode targetNode = Direction == TransferDirection.MasterToSlave ? decElem.SlaveAstNode : decElem.MasterAstNode;
				string sourceText = GetFullLineSubstring(moduleElem.SourceModuleText, sourceNode.StartOffset.Value, sourceNode.Length);
				string targetText = GetFullLineSubstring(moduleElem.TargetModuleText, targetNode.StartOffset.Value, targetNode.Length);
				DiffFileWindow diff = new DiffFileWindow(TransferResource.Source, TransferResource.Target, sourceText, targetText, DiffTextType.Unknown);
				diff.SetCategoryToCompare();
				UIEnvironment.Windows.Add(diff);
			}
		}

		private void _treeModel_NodePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			TransferElement elem = sender as TransferElement;
			if (elem.Type == TransferElementType.Dummy)
				return;
			// Clearing a checkbox adds the node's URL to ExcludedUrls and checking it again
			// removes it. The relation is then saved on the next Idle event.
			if (e.PropertyName == "IsChecked")
			{
				if (elem.IsChecked == false)
				{
					_relation.ExcludedUrls.Add(elem.Url);
				}
				else
				{
					_relation.ExcludedUrls.Remove(elem.Url);
				}
				// Toggling a RapidType re-evaluates each declaration of that data type under the
				// grandparent container, then re-analyzes every module directly under it.
				if (elem.Type == TransferElementType.RapidType)
				{
					TransferElement container = elem.Parent.Parent as TransferElement;
					foreach (TransferDeclarationElement declElem in container.Descendants<TransferDeclarationElement>(el => el.DataType == elem.Text))
						_engine.UpdateDeclarationIncludedState(declElem);
					foreach (TransferModuleElement moduleElem in container.Children.OfType<TransferModuleElement>())
						_engine.AnalyzeModuleElement(moduleElem, Direction);
				}
				else if (elem.Type == TransferElementType.File)
				{
					_engine.AnalyzeFileElement(elem, Direction);
				}
				// Walks up the parents to the nearest enclosing module, or to null when there is
				// none, so the module holding the changed node is re-analyzed.
				while (!(elem is TransferModuleElement) && elem != null)
					elem = elem.Parent as TransferElement;
				TransferModuleElement module = elem as TransferModuleElement;
				if (module != null)
				{
					_engine.AnalyzeModuleElement(module, Direction);
				}
				_needSaveConfig = true;
				return;
			}
			if (e.PropertyName == "Comment")
			{
				_relation.SetComment(elem.Url, elem.Comment);
				_needSaveConfig = true;
				return;
			}
		}

		private void CompareTargetResult_Click(object sender, RoutedEventArgs e)
		{
			TransferElement elem = _treeView.GetObjectFromElement(sender) as TransferElement;
			TransferModuleElement moduleElem = elem as TransferModuleElement;
			if (moduleElem != null)
			{
				DiffFileWindow diff = new DiffFileWindow(TransferResource.Target, TransferResource.Result, moduleElem.TargetModuleText, moduleElem.ResultModuleText, DiffTextType.Unknown);
				diff.SetCategoryToCompare();
				UIEnvironment.Windows.Add(diff);
			}
		}

		void _engine_ModuleFailed(string caption, CancelEventArgs e)
		{
			// Answering No sets Cancel, which tells the engine not to go on past the failed
			// module.
			e.Cancel = ShellTaskDialog.ShowQuestionYesNo(String.Format(TransferResource.ModuleFailed, caption)) == DialogResult.No;
		}

		void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Cancels a build already running and flags a fresh one; a cancelled build re-flags itself
		/// as well.
		/// </summary>
		void InvalidateTree()
		{
			if (_cancelUpdate != null)
				_cancelUpdate.Cancel();
			_needUpdateTree = true;
		}

		private async void UIEnvironment_Idle(object sender, EventArgs e)
		{
			// Saving runs even while updating or transferring, so comment and exclusion changes
			// are written on the first idle event.
			if (_needSaveConfig)
			{
				try
				{
					_relation.Save();
				}
				catch (Exception ex)
				{
					ApplicationLogger.LogException(ex);
				}
				_needSaveConfig = false;
			}
			// Idle events can arrive while this async handler is awaiting BuildSpecification; the
			// busy flags stop a second run from starting.
			if (_isUpdating || _isTransferring)
				return;
			if (!_needUpdateTree && !_needAnalyze)
				return;
			try
			{
				_isUpdating = true;
				OnPropertyChanged("TransferEnabled");
				OnPropertyChanged("ProgressVisible");
				if (_needUpdateTree)
				{
					_needUpdateTree = false;
					// Detached during the rebuild so that creating and initializing nodes is not
					// recorded as user check or comment changes.
					_treeModel.NodePropertyChanged -= _treeModel_NodePropertyChanged;
					_cancelUpdate = new System.Threading.CancellationTokenSource();
					// Expanded node URLs are collected before the children are cleared, so
					// BuildSpecification can restore the expansion.
					List<string> expandedUrls = _rootNode.Descendants<TransferElement>((TransferElement n) => n.IsExpanded && !String.IsNullOrEmpty(n.Url)).Select((TransferElement n) => n.Url).ToList();
					try
					{
						_rootNode.Children.Clear();
						await _engine.BuildSpecification(_rootNode, _cancelUpdate.Token, expandedUrls);
						// A cancelled build is retried on the next idle event; a finished one is
						// followed by analysis.
						if (_cancelUpdate.IsCancellationRequested)
							_needUpdateTree = true;
						else
							_needAnalyze = true;
					}
					catch (Exception ex)
					{
						ApplicationLogger.LogException(ex);
					}
					_treeModel.NodePropertyChanged += _treeModel_NodePropertyChanged;
					_cancelUpdate = null;
				}
				if (_needAnalyze)
				{
					_needAnalyze = false;
					try
					{
						_engine.Analyze(_rootNode, Direction);
					}
					catch (Exception ex)
					{
						ApplicationLogger.LogException(ex);
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
			}
			finally
			{
				_isUpdating = false;
				OnPropertyChanged("TransferEnabled");
				OnPropertyChanged("ProgressVisible");
			}
		}

		/// <summary>
		/// Moves the start back over spaces and tabs just before the node so the diff shows the
		/// indentation. For example, text "  x := 1;" with index 2 and length 7 gives index 0 and
		/// length 9, which is the whole line.
		/// </summary>
		private string GetFullLineSubstring(string text, int index, int length)
		{
			while (index > 0 && (text[index - 1] == ' ' || text[index - 1] == '\t'))
			{
				index--;
				length++;
			}
			return text.Substring(index, length);
		}

		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			InvalidateTree();
		}

		/// <summary>
		/// Unlike InvalidateTree, this only signals the running build and does not itself flag a
		/// rebuild.
		/// </summary>
		internal void CancelUpdate()
		{
			if (_cancelUpdate != null)
				_cancelUpdate.Cancel();
		}
	}
}
