/*
 * Option enums for a path deletion mode and a path slash style.
 */
namespace NiceIO
{
    public enum DeleteMode
    {
        Normal,
        Soft
    }

    public enum SlashMode
    {
        Native,
        Forward,
        Backward
    }
}
