// Stand-in for the Funq dependency injection container: each registration makes one instance, on its first
// Resolve, shared for the container's life; Dispose disposes the instances made.
using System;
using System.Collections.Generic;

namespace Funq
{
    public sealed class Container : IDisposable
    {
        private readonly object sync = new object();
        private readonly Dictionary<Type, Func<Container, object>> factories = new Dictionary<Type, Func<Container, object>>();
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        private readonly List<IDisposable> created = new List<IDisposable>();

        public void Register<TService>(Func<Container, TService> factory)
        {
            lock (sync)
                factories[typeof(TService)] = c => factory(c);
        }

        public TService Resolve<TService>()
        {
            lock (sync)
            {
                object instance;
                if (instances.TryGetValue(typeof(TService), out instance))
                    return (TService)instance;
                Func<Container, object> factory;
                // A type that was never registered throws InvalidOperationException here, where
                // Funq throws its own ResolutionException.
                if (!factories.TryGetValue(typeof(TService), out factory))
                    throw new InvalidOperationException("Required dependency of type " + typeof(TService).FullName + " could not be resolved.");
                instance = factory(this);
                instances[typeof(TService)] = instance;
                var disposable = instance as IDisposable;
                if (disposable != null)
                    created.Add(disposable);
                return (TService)instance;
            }
        }

        public void Dispose()
        {
            List<IDisposable> toDispose;
            lock (sync)
            {
                toDispose = new List<IDisposable>(created);
                created.Clear();
                instances.Clear();
            }
            toDispose.Reverse();
            foreach (var disposable in toDispose)
                disposable.Dispose();
        }
    }
}
