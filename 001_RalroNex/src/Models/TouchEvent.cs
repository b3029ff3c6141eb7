/*
 * Holds one touch position as two public float fields set by the constructor.
 */
namespace RalroNex.Models
{
    public class TouchEvent
    {
        public TouchEvent(float xPos, float yPos)
        {
            XPos = xPos;
            YPos = yPos;
        }

        public float XPos;
        public float YPos;
    }
}
