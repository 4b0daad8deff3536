// Stands in for the MemBus library (in-process message bus, not served for net48 here): every published
// message goes synchronously to each subscriber that is still subscribed.
using System;
using System.Collections.Generic;

namespace MemBus
{
    public interface ISubscriber
    {
        IDisposable Subscribe(Action<object> subscription);
    }

    public interface IBus : ISubscriber, IDisposable
    {
        void Publish(object message);
    }

    public class BusSetup
    {
        /// <summary>
        /// In this stub the configurator type T is never applied, so every bus delivers
        /// synchronously on the publishing thread. MemBus sets the bus up from the configurator it
        /// is given.
        /// </summary>
        public static BusSetup StartWith<T>() where T : new()
        {
            return new BusSetup();
        }

        public IBus Construct()
        {
            return new Bus();
        }

        private class Bus : IBus
        {
            private readonly List<Action<object>> subscriptions = new List<Action<object>>();

            public void Publish(object message)
            {
                Action<object>[] current;
                lock (subscriptions)
                {
                    current = subscriptions.ToArray();
                }
                foreach (var subscription in current)
                {
                    subscription(message);
                }
            }

            public IDisposable Subscribe(Action<object> subscription)
            {
                lock (subscriptions)
                {
                    subscriptions.Add(subscription);
                }
                return new Unsubscriber(() =>
                {
                    lock (subscriptions)
                    {
                        subscriptions.Remove(subscription);
                    }
                });
            }

            public void Dispose()
            {
                lock (subscriptions)
                {
                    subscriptions.Clear();
                }
            }
        }

        private class Unsubscriber : IDisposable
        {
            private Action action;

            public Unsubscriber(Action action)
            {
                this.action = action;
            }

            public void Dispose()
            {
                action?.Invoke();
                action = null;
            }
        }
    }
}

namespace MemBus.Configurators
{
    /// <summary>
    /// The setup that delivers each message synchronously on the publishing thread.
    /// </summary>
    public class Conservative
    {
    }
}
