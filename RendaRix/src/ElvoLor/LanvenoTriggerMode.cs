/*
 * Enumerates four external trigger variants and one internal trigger.
 */
namespace ElvoLor
{
    public enum LanvenoTriggerMode
    {
        EXTERNAL_LOW,

        EXTERNAL_HIGH,

        EXTERNAL_CONTROL_LOW,

        EXTERNAL_CONTROL_HIGH,

        INTERNAL
    }
}
