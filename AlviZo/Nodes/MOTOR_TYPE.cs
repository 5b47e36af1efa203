/*
 * Mutable record of one motor's plain name, AI-device name and drive settings, which the
 * ModuleInfo tables fill and its matching methods compare.
 */
namespace AlviZo.Nodes
{
    public class MOTOR_TYPE
    {
        public string Name { get; set; }

        public string NameAi { get; set; }

        public ushort CurrentLimit { get; set; }

        public ushort HallPolarity { get; set; }

        public ushort HallFrequency { get; set; }

        public ushort StartCurrent { get; set; }

        public ushort TempLimit { get; set; }

        public ushort MotorStartupTime { get; set; }

        public MOTOR_TYPE()
        {
        }

        /// <summary>
        /// The getter returns the same object every time, so callers can test for it by reference.
        /// Its numeric fields stay 0.
        /// </summary>
        public static MOTOR_TYPE UNKNOWN { get; } = new MOTOR_TYPE()
        {
            Name = "Unknown",
            NameAi = "Unknown"
        };
    }
}
