/*
 * Licence check outcomes; Invalid also stands for an unreachable licence server.
 */
namespace MelveVo.Plugin.Tax.CaliforniaTax;

public enum LicenseStatus
{
    NoSerialNumber,
    Valid,
    Invalid
}
