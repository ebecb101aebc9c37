// Stand-in for the maker's Sensus.Protocols.FlexNet library: the alarm enums that OBLAREN uses.
namespace Sensus.Protocols.FlexNet
{
    /// <summary>
    /// State of a predefined alarm, in the order of its two-bit code.
    /// </summary>
    public enum AlarmStateVectorEntry
    {
        Clear,
        NotCleared,
        Alarmed,
        Error
    }

    /// <summary>
    /// Kind of a user-defined alarm slot, in the order of its four-bit code; UnUsed for the rest.
    /// </summary>
    public enum SmartAlarmType
    {
        UnderThreshold,
        OverThreshold,
        InsideRange,
        OutsideRange,
        OverFlowRate,
        UnderRate,
        UnUsed
    }
}
