/*
 * Device states; any status other than Active makes a seat request Denied.
 */
namespace SolvaDor.Host.Core;

public enum DeviceStatus
{
    Active,
    Disabled,
    Revoked,
}
