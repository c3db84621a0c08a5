/*
 * Operating systems numbered from 0, with Unknown as the default.
 */
namespace VelreRia
{
    public enum OSType { Unknown, Windows, OSX, Linux }
}
