/*
 * Keeps the installer's work queue: actions wait in Pending, and CompleteAction moves each one out
 * and records the result object it produced in Completed, whose error entries decide IsSuccess.
 * GetNextAction and GetAllRunningActions both scan from the front of Pending and treat the leading
 * run of Running actions as in progress. Data is a shared key/value store that starts empty, and
 * Log forwards messages to the bootstrapper engine when one exists.
 */
using System.Collections.Generic;
using Obvilix.Setup.Utilities;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows;

namespace Obvilix.Setup.Actions
{
	public class ActionManager
	{
		public IList<InstallerAction> Pending { get; private set; }
		public IList<InstallerAction> Completed { get; private set; }
		public Dictionary<string, object> Data { get; private set; }
		public bool IsWinVista;
		public bool IsNewActionsInserted { get; set; }

		public bool IsPrerequisitesDownload { get; set; }

		/// <summary>
		/// False as soon as any completed result is a CompletedWithError; an empty Completed list
		/// counts as success.
		/// </summary>
		public bool IsSuccess
		{
			get
			{
				foreach (var act in Completed)
				{
					if (act is CompletedWithError)
						return false;
				}
				return true;
			}
		}

		public ActionManager(IList<InstallerAction> pending, IList<InstallerAction> completed)
		{
			this.Pending = pending;
			this.Completed = completed;
			this.Data = new Dictionary<string, object>();

		}

		public virtual void Append(InstallerAction action)
		{
			Pending.Add(action);

		}
		/// <summary>
		/// Unlike Append, this also sets IsNewActionsInserted, and nothing in this class clears it
		/// again.
		/// </summary>
		public virtual void Insert(int index, InstallerAction action)
		{
			Pending.Insert(index, action);
			IsNewActionsInserted = true;

		}

		public virtual InstallerAction GetCurrentAction()
		{
			var e = Pending.GetEnumerator();
			e.MoveNext();
			return e.Current;
		}

		/// <summary>
		/// Skips the leading run of Running actions and returns the first action after it, the next
		/// one to start.
		/// </summary>
		public virtual InstallerAction GetNextAction()
		{
			var e = Pending.GetEnumerator(); // iterator
			e.MoveNext();
			while (e.Current != null && e.Current.State == ActionState.Running)
				e.MoveNext();
			return e.Current;
		}

        //modification done because multiple ations can run at the same time.
        public virtual List<InstallerAction> GetAllRunningActions()
        {
            // Only the Running actions at the very front are collected: with states [Running,
            // Running, other, Running], the first two are returned and the last one is not.
            List<InstallerAction> actionslist = new List<InstallerAction>();
            var e = Pending.GetEnumerator(); // iterator
            e.MoveNext();
            if (e.Current != null)
                while (e.Current != null && e.Current.State == ActionState.Running)
                {

                        actionslist.Add(e.Current);
                        e.MoveNext();          
                
                }
            return actionslist;
        }
        

		/// <summary>
		/// Completed receives the result object, not the finished action, so IsSuccess judges what
		/// Execute returned.
		/// </summary>
		public virtual void CompleteAction(InstallerAction action, InstallerAction result)
		{
			Pending.Remove(action);
			Completed.Add(result);
		}

		/// <summary>
		/// Drops every recorded result, so IsSuccess reads true again until a new error result is
		/// added.
		/// </summary>
		public virtual void CompletePrerequisitesAction()
		{
			Completed.Clear();
		}

		public void Log(string message)
		{
			if (BootsyApplication.WBA != null)
				BootsyApplication.WBA.Engine.Log(LogLevel.Verbose, message);
		}

		public void Log(string format, params object[] args)
		{
			var message = string.Format(format, args);
			Log(message);
		}

	}

}
