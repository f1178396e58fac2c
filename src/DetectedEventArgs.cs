/*
 * Carries the kind of input detected and its tick count in milliseconds since boot, as set by
 * InputListener.
 */
namespace Quavilor.SecondScreen.Input
{
    public enum InputType
    {
        All,
        Keyboard,
        Mouse
    }

    public class DetectedEventArgs
    {
        public InputType Type { get; private set; }
        public uint TickCount { get; private set; }

        public DetectedEventArgs(InputType type, uint tickCount)
        {
            Type = type;
            TickCount = tickCount;
        }
    }
}
