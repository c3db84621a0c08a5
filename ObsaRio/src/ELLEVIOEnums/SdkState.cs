/*
 * Internal enum, since no access modifier is given; Closed is zero, so an unset SdkState field
 * reads as Closed.
 */
namespace ObsaRio.ELLEVIOEnums
{
    /// <summary>
    /// The State that the SDK is currently in.
    /// The states can be called by interfacing tools
    /// </summary>
    enum SdkState
    {
        Closed,         // SDK was closed
        Idle,           // SDK is open, and in the SDK idle loop 
        Active          // An event triggered the SDK to be active 
    }
}
