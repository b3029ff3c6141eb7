// Stand-in for TouchTracking.TouchTrackingPoint (TouchTracking package not served here): a touch
// position in view units.
namespace TouchTracking
{
    public struct TouchTrackingPoint
    {
        public TouchTrackingPoint(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }

        public float Y { get; }
    }
}
