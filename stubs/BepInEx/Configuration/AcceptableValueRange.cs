// Stand-in for BepInEx 5's AcceptableValueBase and AcceptableValueRange<T>: range clamping of settings.
using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Restricts a setting's values; entries pass every new value through Clamp.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Out-of-range values become the nearest bound (40 in 1..32 becomes 32).
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is smaller than minValue.");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var typed = (T)value;
            if (MinValue.CompareTo(typed) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(typed) < 0 ? MaxValue : typed;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ValueText.Serialize(MinValue) + " to " + ValueText.Serialize(MaxValue);
        }
    }
}
