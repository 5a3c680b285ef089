/*
 * Nests an enum giving fixed integer codes to silencer and damper shape kinds.
 */
namespace BelviLix.Plugins.QPD
{
    public class QPDShapeType
    {
        public enum ShapeType
        {
            CircularSilencer = 130,
            RectangularSilencer = 131,
            CircularBendSilencer = 132,
            /// <summary>
            /// Silencers use codes in the 130s and dampers use codes in the 140s.
            /// </summary>
            FlowDamper = 140,
            RectangularFlowDamper = 141,
        }
    }
}
