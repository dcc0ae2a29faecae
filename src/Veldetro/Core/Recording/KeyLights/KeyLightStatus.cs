/*
 * Key-light states; Off is 0, so it is the default.
 */
namespace Veldetro.Core.Recording.KeyLights
{
    public enum KeyLightStatus
    {
        Off,
        Unavailable,
        Ready,
        Testing,
        Echoing,
        SysExDenied
    }
}
