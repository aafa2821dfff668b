// Stands in for Microsoft.Xaml.Behaviors.Wpf (not served by NuGet; Prism.Wpf's views use it):
// Interaction.Triggers on an element holds EventTriggers; when the named event of the element is
// raised, each trigger runs its actions, and InvokeCommandAction executes its (bound) command.
// The triggers are Freezables set on the element, so bindings in them see its DataContext.
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace Microsoft.Xaml.Behaviors
{
    public static class Interaction
    {
        private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
            "ShadowTriggers", typeof(FreezableCollection<EventTrigger>), typeof(Interaction), new PropertyMetadata(null));

        public static FreezableCollection<EventTrigger> GetTriggers(DependencyObject obj)
        {
            var triggers = (FreezableCollection<EventTrigger>)obj.GetValue(TriggersProperty);
            if (triggers != null) return triggers;

            triggers = new FreezableCollection<EventTrigger>();
            ((INotifyCollectionChanged)triggers).CollectionChanged += (sender, e) =>
            {
                foreach (EventTrigger trigger in e.NewItems ?? new EventTrigger[0]) trigger.Attach(obj);
            };
            obj.SetValue(TriggersProperty, triggers);
            return triggers;
        }
    }

    [ContentProperty(nameof(Actions))]
    public class EventTrigger : Freezable
    {
        private static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
            nameof(Actions), typeof(FreezableCollection<TriggerAction>), typeof(EventTrigger), new PropertyMetadata(null));

        public EventTrigger() => SetValue(ActionsProperty, new FreezableCollection<TriggerAction>());

        /// <summary>
        /// EventName is a plain property, read once when the trigger is attached; in the library it
        /// is a bindable dependency property, and changing it re-attaches the handler.
        /// </summary>
        public string EventName { get; set; }

        public FreezableCollection<TriggerAction> Actions => (FreezableCollection<TriggerAction>)GetValue(ActionsProperty);

        internal void Attach(DependencyObject source)
        {
            var eventInfo = source.GetType().GetEvent(EventName) ??
                            throw new ArgumentException($"{source.GetType()} has no event '{EventName}'.");
            var onEvent = GetType().GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic);
            eventInfo.AddEventHandler(source, Delegate.CreateDelegate(eventInfo.EventHandlerType, this, onEvent));
        }

        protected override Freezable CreateInstanceCore() => new EventTrigger();

        private void OnEvent(object sender, EventArgs e)
        {
            foreach (var action in Actions) action.Invoke(e);
        }
    }

    public abstract class TriggerAction : Freezable
    {
        protected internal abstract void Invoke(object parameter);
    }

    public class InvokeCommandAction : TriggerAction
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            nameof(Command), typeof(ICommand), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected internal override void Invoke(object parameter)
        {
            // This always passes null to CanExecute and Execute and ignores the event args. The
            // library's action passes its CommandParameter, or the event args when
            // PassEventArgsToCommand is set.
            if (Command != null && Command.CanExecute(null)) Command.Execute(null);
        }

        protected override Freezable CreateInstanceCore() => new InvokeCommandAction();
    }
}
