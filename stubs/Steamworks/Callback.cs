// Stands in for Steamworks.NET's SteamAPI and Callback<T>: callbacks wait until the game pumps them with RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        private static readonly Queue<Action> _pending = new Queue<Action>();

        /// <summary>Takes in what arrived on the network, then runs the callbacks posted so far.</summary>
        public static void RunCallbacks()
        {
            LocalSteam.Pump();
            for (int n = _pending.Count; n > 0; n--) _pending.Dequeue()();
        }

        internal static void Post(Action callback) => _pending.Enqueue(callback);
    }

    /// <summary>
    /// There is no Unregister or Dispose, unlike Steamworks.NET's Callback&lt;T&gt;, so a callback
    /// stops only once it is collected.
    /// </summary>
    public sealed class Callback<T>
    {
        /// <summary>Weak, so that a callback nobody holds any more stops running, as Steamworks.NET's does once collected.</summary>
        private static readonly List<WeakReference<Callback<T>>> _registered = new List<WeakReference<Callback<T>>>();
        private readonly DispatchDelegate _func;

        public delegate void DispatchDelegate(T param);

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            _registered.Add(new WeakReference<Callback<T>>(callback));
            return callback;
        }

        internal static void Post(T param) => SteamAPI.Post(() =>
        {
            _registered.RemoveAll(r => !r.TryGetTarget(out _));
            foreach (WeakReference<Callback<T>> r in _registered.ToArray())
                if (r.TryGetTarget(out Callback<T> callback)) callback._func(param);
        });
    }
}
