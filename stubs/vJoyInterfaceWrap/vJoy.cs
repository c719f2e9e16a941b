// Stand-in for vJoy's managed wrapper: one plain enabled device with only the members that
// SRWS1_Dials and vJoyConf call. On Windows vJoy's own SDK file takes its place.
namespace vJoyInterfaceWrap
{
    public enum VjdStat
    {
        VJD_STAT_OWN,
        VJD_STAT_FREE,
        VJD_STAT_BUSY,
        VJD_STAT_MISS,
        VJD_STAT_UNKN
    }

    public enum HID_USAGES
    {
        HID_USAGE_X = 0x30,
        HID_USAGE_Y = 0x31,
        HID_USAGE_Z = 0x32,
        HID_USAGE_RZ = 0x35
    }

    public class vJoy
    {
        /// <summary>
        /// LOGICAL_MAXIMUM of the report descriptors that vJoyConf writes.
        /// </summary>
        const long AxisMax = 32767;

        /// <summary>
        /// The device this feeder acquired, 0 while it owns none.
        /// </summary>
        uint owned;

        public struct JoystickState
        {
        }

        public bool vJoyEnabled()
        {
            return true;
        }

        public string GetvJoyManufacturerString()
        {
            return "vJoy stand-in";
        }

        public string GetvJoyProductString()
        {
            return "vJoy stand-in device";
        }

        public string GetvJoySerialNumberString()
        {
            return "0";
        }

        public short GetvJoyVersion()
        {
            return 0x0100;
        }

        public VjdStat GetVJDStatus(uint rID)
        {
            return rID == owned ? VjdStat.VJD_STAT_OWN : VjdStat.VJD_STAT_FREE;
        }

        public bool GetVJDAxisExist(uint rID, HID_USAGES Axis)
        {
            return true;
        }

        public bool AcquireVJD(uint rID)
        {
            owned = rID;
            return true;
        }

        public bool GetVJDAxisMax(uint rID, HID_USAGES Axis, ref long Max)
        {
            Max = AxisMax;
            return true;
        }

        public bool SetAxis(int Value, uint rID, HID_USAGES Axis)
        {
            return true;
        }

        public bool SetBtn(bool Value, uint rID, uint nBtn)
        {
            return true;
        }
    }
}
