/*
 * Declares the fixed choices the MEP code works with: bend shapes and lengths, bundle sides, cable
 * materials and kinds, calculation steps, carriers, circuit-diagram symbols, connection-size
 * rules, earthing distributions, electrical system types and floor-heating areas and patterns.
 */
namespace VectorMEP;

public enum MepAfterVertical
{
    /// <summary>
    /// Smart is the first member, so it is the value a default MepAfterVertical holds.
    /// </summary>
    Smart,
    KeepOrder,
}

public enum MepAreaShape
{
    /// <summary>
    /// None comes first in both MepAreaShape and MepCarrier, so an unset field of either type reads
    /// as None.
    /// </summary>
    None,
    Circle,
    Sector,
    Diamond,
}

public enum MepBendLength
{
    Series,
    Short,
    Medium,
    Long,
}

public enum MepBendType
{
    Radius,
    Mitred,
    InnerRadius,
    OuterRadius,
}

public enum MepBundleSide
{
    Left,
    Right,
    Above,
    Below,
}

public enum MepCableInsulation
{
    PVC,
    XLPE,
}

public enum MepCableKind
{
    Power,
    Signal,
}

public enum MepCalcOperation
{
    FlowSummation,
    Sizing,
    PressureDrop,
    Balancing,
}

public enum MepCarrier
{
    None,
    Tray,
    Ladder,
    Trunking,
    Conduit,
    Wire,
}

public enum MepCdKind
{
    Coil,
    ContactNO,
    ContactNC,
    Button,
    ButtonNC,
    Lamp,
    Terminal,
    MainContact,
    Breaker,
    Overload,
    Fuse,
    Motor,
    TimerCoil,
    TimedNO,
    TimedNC,
    PageArrow,
    PlcInput,
    PlcOutput,
    Supply,
}

public enum MepConductor
{
    Copper,
    Aluminium,
}

public enum MepConnectionRule
{
    KeepDeviceSize,
    DeviceSizeOrBigger,
    AnySize,
}

public enum MepDistribution
{
    TNS,
    TNCS,
    TNC,
    TT,
    IT,
}

public enum MepElectricalSystemType
{
    Power,
    Lighting,
    EmergencyLighting,
    Communication,
    Data,
    FireAlarm,
    Security,
    BuildingAutomation,
    CableRoute,
}

public enum MepFhArea
{
    Occupied,
    Bathroom,
    Edge,
}

public enum MepFhPattern
{
    Meander,
    DoubleMeander,
    Spiral,
}
