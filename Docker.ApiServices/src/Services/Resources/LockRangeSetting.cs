/*
 * Extends a lockable setting with lower and upper bounds, which are stored as given and not
 * checked against the value.
 */
namespace Docker.ApiServices.Services.Resources
{
    public class LockRangeSetting<T> : LockSetting<T>
    {
        public LockRangeSetting(T value, bool locked, T min, T max) : base(value, locked)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; set; }
        public T Max { get; set; }
    }
}
