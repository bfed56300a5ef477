/*
 * Integer setting stored with its allowed minimum and maximum; the constructor keeps the bounds
 * but does not check Value against them.
 */
namespace Docker.ApiServices.Services.Resources
{
    public class RangedIntSettingsValue
    {
        public RangedIntSettingsValue(int v, int m, int x)
        {
            Value = v;
            Min = m;
            Max = x;
        }

        public override bool Equals(object obj)
        {
            // Equality looks only at Value, so (5, 1, 10) equals (5, 0, 8).
            return obj is RangedIntSettingsValue v && Value == v.Value;
        }

        public override int GetHashCode()
        {
            return (Value, Min, Max).GetHashCode();
        }

        public int Value { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
