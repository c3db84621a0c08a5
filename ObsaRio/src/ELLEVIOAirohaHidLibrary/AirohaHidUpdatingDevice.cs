namespace ObsaRio.ELLEVIOAirohaHidLibrary
{
    /// <summary>The version that the firmware package being installed brings.</summary>
    class AirohaHidUpdatingDevice
    {
        public string TargetVersion { get; set; }
    }
}
