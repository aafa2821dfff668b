// Stands in for Prism.Events of Prism.Core (not served by NuGet): one event object per type; a
// subscriber runs on the publisher's thread, posted to the UI thread's SynchronizationContext (as
// captured by the aggregator) or on the thread pool, and is held strongly or by a weak reference.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { SynchronizationContext = synchronizationContext };
                    events.Add(typeof(TEventType), existing);
                }

                return (TEventType)existing;
            }
        }
    }

    /// <summary>
    /// This token is a plain object compared by reference. Prism's SubscriptionToken implements
    /// IDisposable, and disposing it unsubscribes.
    /// </summary>
    public class SubscriptionToken
    {
    }

    public abstract class EventBase
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public SynchronizationContext SynchronizationContext { get; set; }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (subscriptions) subscriptions.RemoveAll(s => s.Token == token);
        }

        protected SubscriptionToken InternalSubscribe(Delegate action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            var subscription = new Subscription(action, threadOption, keepSubscriberReferenceAlive);
            lock (subscriptions) subscriptions.Add(subscription);
            return subscription.Token;
        }

        protected void InternalPublish(Action<Delegate> invoke)
        {
            Subscription[] current;
            lock (subscriptions)
            {
                // Subscribers whose target was collected are dropped.
                subscriptions.RemoveAll(s => s.GetAction() == null);
                current = subscriptions.ToArray();
            }

            foreach (var subscription in current)
            {
                var action = subscription.GetAction();
                if (action == null) continue;
                switch (subscription.ThreadOption)
                {
                    // A UIThread subscriber of an event made without a SynchronizationContext
                    // falls through to the publisher's thread in this stub. Prism throws
                    // InvalidOperationException already in Subscribe.
                    case ThreadOption.UIThread when SynchronizationContext != null:
                        SynchronizationContext.Post(_ => invoke(action), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => invoke(action));
                        break;
                    default:
                        invoke(action);
                        break;
                }
            }
        }

        private class Subscription
        {
            private readonly Delegate action;
            private readonly WeakReference target;
            private readonly MethodInfo method;
            private readonly Type delegateType;

            public Subscription(Delegate action, ThreadOption threadOption, bool keepAlive)
            {
                ThreadOption = threadOption;
                if (keepAlive || action.Target == null)
                {
                    this.action = action;
                    return;
                }

                target = new WeakReference(action.Target);
                method = action.Method;
                delegateType = action.GetType();
            }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            public ThreadOption ThreadOption { get; }

            public Delegate GetAction()
            {
                if (action != null) return action;
                var alive = target.Target;
                return alive == null ? null : Delegate.CreateDelegate(delegateType, alive, method);
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption = ThreadOption.PublisherThread,
            bool keepSubscriberReferenceAlive = false) => InternalSubscribe(action, threadOption, keepSubscriberReferenceAlive);

        public void Publish() => InternalPublish(action => ((Action)action)());
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread,
            bool keepSubscriberReferenceAlive = false) => InternalSubscribe(action, threadOption, keepSubscriberReferenceAlive);

        public void Publish(TPayload payload) => InternalPublish(action => ((Action<TPayload>)action)(payload));
    }
}
