// Stand-in of FishNet's SyncVar<T> for running the plug-in here: a synchronized value. In one process
// there is nothing to send; setting Value stores it and raises OnChange as a host does: once as the
// server (asServer true) and once as the host's client (asServer false).
using System;
using System.Collections.Generic;

namespace FishNet.Object.Synchronizing
{
    [Serializable]
    public class SyncVar<T>
    {
        public delegate void OnChanged(T prev, T next, bool asServer);

        private T _value;

        [field: NonSerialized]
        public event OnChanged OnChange;

        public SyncVar()
        {
        }

        public SyncVar(T initialValue)
        {
            _value = initialValue;
        }

        /// <summary>The current value; setting a different one raises OnChange.</summary>
        public T Value
        {
            get { return _value; }
            set { SetValue(value); }
        }

        private void SetValue(T next)
        {
            if (EqualityComparer<T>.Default.Equals(_value, next))
            {
                return;
            }
            T prev = _value;
            _value = next;
            bool asServer = InstanceFinder.IsServerStarted;
            bool asClient = InstanceFinder.IsClientStarted;
            if (asServer)
            {
                OnChange?.Invoke(prev, next, true);
            }
            if (asClient)
            {
                OnChange?.Invoke(prev, next, false);
            }
        }

        public override string ToString()
        {
            return _value == null ? string.Empty : _value.ToString();
        }
    }
}
