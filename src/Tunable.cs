using System;

namespace MachinimaTools
{
    /// <summary>
    /// One tunable camera parameter: where it reads, where it writes, and how far a
    /// keypress moves it.
    /// </summary>
    internal class Tunable
    {
        public string Label;
        public string Category;
        public float Min, Max;
        public float Coarse;
        public float Fine;
        public Func<float> Get;
        public Action<float> Set;

        public float? Default;

        public string Format = "0.###";
        public string Suffix = "";

        public string Display => Get().ToString(Format) + Suffix;

        /// <summary>
        /// Moves by Fine or Coarse times direction, clamped to [Min, Max]. For example, value 9.5,
        /// Coarse 1, direction +1 and Max 10 gives 10.
        /// </summary>
        public void Nudge(float direction, bool fine)
        {
            float step = (fine ? Fine : Coarse) * direction;
            Set(UnityEngine.Mathf.Clamp(Get() + step, Min, Max));
        }
    }
}
