/*
 * Lists the states a device can be in, from idle through connection outcomes to unavailable.
 */
namespace VeldaNo;

public enum DeviceStatus
{
    Idle = 0,

    Connected = 1,
    Connecting = 2,
    Wait = 3,

    WrongPassword = 4,
    NoAPFound = 5,
    NotInStationMode = 6,
    Failed = 7,

    NotAvailable = 8,
    Unknown = 9,
}
