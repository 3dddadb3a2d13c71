/*
 * Declares release channel and update requirement values; Stable and Optional are the zero
 * defaults.
 */
namespace AccountingSuite.Licensing;

public enum ReleaseChannel
{
    Stable,
    Pilot,
    Beta
}

public enum UpdateRequirement
{
    Optional,
    Recommended,
    Required,
    Critical
}
