// Stand-in for the FlexControl knob library (namespace Flex.Control), which no registry serves. The
// knob is a device and is not rebuilt: this holds the events, delegates and enums that
// FlexControlInterface uses, SetLEDStatus, and GetDevice for the window to get the knob. No knob is
// attached, so the stand-in never raises its events.
namespace Flex.Control
{
    public class FlexControl
    {
        public enum RotateDirection { Left, Right }
        public enum Button { Left, Mid, Right, Knob }
        public enum ClickType { Single, Double, Hold }

        public delegate void KnobRotatedEventHandler(RotateDirection dir, int num_steps);
        public delegate void ButtonClickedEventHandler(Button button, ClickType type);

#pragma warning disable 67
        public event KnobRotatedEventHandler KnobRotated;
        public event ButtonClickedEventHandler ButtonClicked;
#pragma warning restore 67

        public static FlexControl GetDevice()
        {
            return new FlexControl();
        }

        public void SetLEDStatus(bool left, bool mid, bool right)
        {
        }
    }
}
