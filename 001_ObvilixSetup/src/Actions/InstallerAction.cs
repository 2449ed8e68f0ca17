/*
 * Base for the installer steps held by an ActionManager. Each action reads and writes the
 * manager's shared Data and raises PropertyChanged whenever Text or State is set, even to the same
 * value. It implements Execute, which returns another action that stands for the outcome, such as
 * CompletedSuccess or CompletedWithError.
 */
using System;
using System.Collections.Generic;
using Obvilix.Setup.Utilities;

namespace Obvilix.Setup.Actions
{
	public abstract class InstallerAction : PropertyChangedNotifier
	{
		private string _Text;
		private ActionState _State;

		public ActionManager Manager { get; private set; }

		/// <summary>
		/// The manager's dictionary, shared by all actions.
		/// </summary>
		public Dictionary<string, object> Data
		{
			get { return Manager.Data; }
		}

		public string Text
		{
			get { return _Text; }
			set
			{
				_Text = value;
				OnPropertyChanged("Text");
			}
		}

		public ActionState State
		{
			get { return _State; }
			set
			{
				_State = value;
				OnPropertyChanged("State");
			}
		}

		public DateTime StartTime { get; set; }

		public virtual bool CanCancel
		{
			get { return false; }
		}

		public bool IsCancelled { get; private set; }

		protected InstallerAction(ActionManager manager)
		{
			Manager = manager;
			State = ActionState.Waiting;
		}

		/// <summary>
		/// Only sets the flag; an action that overrides CanCancel must check IsCancelled itself.
		/// </summary>
		public void Cancel()
		{
			IsCancelled = true;
		}

		public abstract InstallerAction Execute();
	}
}
