/*
 * Wraps a setting value with a locked flag, read from the JSON keys "locked" and "value".
 */
using Newtonsoft.Json;

namespace Docker.Core {
  public class Lockable<T> : ILockable<T> {
    //used for JSON deserialization, do not delete!
    public Lockable(T defaultValue = default, bool isLocked = false) {
      IsLocked = isLocked;
      Value = defaultValue;
    }

    [JsonProperty("locked")]
    public bool IsLocked { get; private set; }

    [JsonProperty("value")]
    public T Value { get; private set; }

    /// <summary>
    /// A value overrides only when locked and non-null and it is false, 0, or not its type's
    /// default; a locked false or 0 thus still overrides although each equals default(T).
    /// </summary>
    public bool ShouldOverride() {
      if (!IsLocked) {
        return false;
      }
      if (CanOverride()) {
        return Value.Equals(false) || Value.Equals(0) || !Value.Equals(default(T));
      }
      return false;
    }

    public bool CanOverride() {
      // For a non-nullable value type this is true.
      return Value != null;
    }
  }
}
