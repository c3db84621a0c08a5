namespace VelreRia
{
    /// <summary>
    /// A device configuration entry (PS key or HID register) that a ConfigurationsContainer holds.
    /// </summary>
    public interface IConfiguration
    {
    }
}
