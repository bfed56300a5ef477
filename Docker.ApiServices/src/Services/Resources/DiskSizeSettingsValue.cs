/*
 * Settings value holding a disk size and the amount used, compared by size alone.
 */
namespace Docker.ApiServices.Services.Resources
{
    public class DiskSizeSettingsValue
    {
        public DiskSizeSettingsValue(long v, long u)
        {
            Value = v;
            Used = u;
        }

        public override bool Equals(object obj)
        {
            // Only Value takes part in equality, so new DiskSizeSettingsValue(100, 10) equals new
            // DiskSizeSettingsValue(100, 90).
            return obj is DiskSizeSettingsValue v && Value == v.Value;
        }

        public override int GetHashCode()
        {
            return (Value, Used).GetHashCode();
        }

        public long Value { get; set; }
        public long Used { get; set; }
    }
}
