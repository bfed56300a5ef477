/*
 * Holds one setting value with a locked flag and an optional precondition failure message; Compare
 * reports whether a new value differs and records locked changes.
 */
using System.Collections.Generic;

namespace Docker.ApiServices.Services.Resources
{
    public class LockSetting<T>
    {
        // required for Deserialize
        public LockSetting()
        {
        }

        public LockSetting(T value, bool locked, string preconditionFailure = null)
        {
            Value = value;
            Locked = locked;
            PreconditionFailure = preconditionFailure;
        }

        public string PreconditionFailure { get; set; }
        public T Value { get; set; }
        public bool Locked { get; set; }
        /// <summary>
        /// Null equals only null, and other values use Equals. For arrays that is reference
        /// equality, so two arrays with the same items count as changed. When the value changed and
        /// is locked, lockName is appended, which needs a non-null list.
        /// </summary>
        public bool Compare(T newSetting, IList<string> lockedChanges, string lockName)
        {
            var changed = (Value == null ? newSetting != null : !Value.Equals(newSetting));
            if (changed && Locked)
            {
                lockedChanges.Add(lockName);
            }
            return changed;
        }
    }
}
