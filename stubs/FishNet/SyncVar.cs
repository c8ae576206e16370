// Stands in for FishNet's SyncVar<T>: a replicated field; here it only holds its value.
using System;

namespace FishNet.Object.Synchronizing
{
    [Serializable]
    public class SyncVar<T>
    {
        public SyncVar(T initialValue = default)
        {
            Value = initialValue;
        }

        public T Value { get; set; }
    }
}
