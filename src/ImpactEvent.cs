/*
 * Holds the result of one impact check. ImpactPredictor fills it through Make, with Hit and
 * Predicted set, and starts each pass from None, whose Hit is false.
 */
namespace SlowMoImpacts
{
    // One impact, predicted or sensed, with the numbers that decided it.
    internal struct ImpactEvent
    {
        internal bool Hit;
        internal bool Predicted;
        internal string Source;
        internal float Tti;
        internal float Speed;
        internal float NormalSpeed;
        internal float Threshold;
        internal float BreakSpeed;
        internal string Side;
        internal string OwnPart;
        internal float Slope;
        internal string NormalKind;
        internal string What;
        internal int Layer;
        internal float Radius;
        internal string Category;
        internal string Cause;

        // The speed that was compared with the threshold: for predictions
        // the speed along the contact normal, except for deployable parts.
        internal float Compared
        {
            get
            {
                // Every other prediction source passes the same value as both speeds; only
                // deployable events store the closing speed in Speed and compare that.
                if (Predicted && Source != "deployable") return NormalSpeed;
                return Speed;
            }
        }

        /// <summary>
        /// Strings are empty rather than null, and Slope, Layer and Radius are -1, the same marker
        /// Make receives from checks that have no such value.
        /// </summary>
        internal static ImpactEvent None
        {
            get
            {
                return new ImpactEvent
                {
                    Hit = false,
                    Source = "",
                    Side = "own",
                    OwnPart = "",
                    Slope = -1f,
                    NormalKind = "none",
                    What = "",
                    Layer = -1,
                    Radius = -1f,
                    Category = "",
                    Cause = ""
                };
            }
        }
    }
}
