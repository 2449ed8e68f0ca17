/*
 * Supplies two pieces of WPF plumbing for the installer's action list: an action manager whose
 * queue operations run on the window's dispatcher thread, and a converter that turns an action's
 * state into an icon resource. MainWindow builds the manager over its bound Pending and Completed
 * collections, so background installer threads can call it while WPF observes those collections.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Obvilix;

namespace Obvilix.Setup
{
    /// <summary>
    /// Each override wraps the base call in a synchronous Dispatcher.Invoke at ApplicationIdle
    /// priority. The calling worker thread blocks until the UI thread has run the call and, for
    /// GetCurrentAction, gets back its return value.
    /// </summary>
    internal class UiActionManager : Actions.ActionManager
    {
        private delegate Actions.InstallerAction ReturnActionDelegate();

        private Window Host { get; set; }

        private Dispatcher Dispatcher
        {
            get { return Host.Dispatcher; }
        }

        public UiActionManager(Window host, Collection<Actions.InstallerAction> pending, Collection<Actions.InstallerAction> completed)
            : base(pending, completed)
        {
            Host = host;
        }

        public override void Append(Actions.InstallerAction action)
        {
            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action<Actions.InstallerAction>)(a => base.Append(a)), action);
        }

        public override Actions.InstallerAction GetCurrentAction()
        {
            return (Actions.InstallerAction)Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (ReturnActionDelegate)(() => base.GetCurrentAction()));
        }

        public override void CompleteAction(Actions.InstallerAction action, Actions.InstallerAction result)
        {
            // The lambda ignores its object argument and uses the captured action and result
            // instead.
            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action<object>)(o => base.CompleteAction(action, result)), action);
        }
    }

    public class ActionStateToIconConverter : IValueConverter
    {
        /// <summary>
        /// MainWindow's constructor sets this to its FindResource. Convert calls it without a
        /// check, so it must be assigned before any binding converts a non-null state.
        /// </summary>
        public static FinderFunction _LoadResource;

        public delegate object FinderFunction(object key);

        public object Convert(object value, Type targetType,
                              object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value yields no icon, and any state other than the four listed throws.
            if (value == null) { return null; }

            var state = (Actions.ActionState)value;

            switch (state)
            {
                case Actions.ActionState.Waiting:
                    return _LoadResource("PendingMarker");
                case Actions.ActionState.Running:
                    return _LoadResource("ExecutingMarker");
                case Actions.ActionState.Success:
                    return _LoadResource("SuccessMarker");
                case Actions.ActionState.Failed:
                    return _LoadResource("FailMarker");
                default:
                    throw new InvalidOperationException("Need data template for ActionState: " + state);
            }
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: a binding that uses this converter cannot write back to the action's
            // state.
            throw new NotSupportedException();
        }
    }
}
