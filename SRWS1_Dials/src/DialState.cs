namespace SRWS1_Dials
{
    /// <summary>
    /// What a dial feeds to vJoy. The settings store the int value, so the order must stay.
    /// </summary>
    public enum DialState
    {
        Axis,
        Button,
        PlusMinus,
        iRacing
    }
}
