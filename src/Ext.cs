/*
 * Extension that wraps a message string in a new InnerException.
 */
namespace PublicSphere
{
    public static class Ext
    {
        internal static InnerException ToInnerException(this string message)
        {
            return new InnerException(message);
        }
    }
}
