
/*
 * Exposes a settable UtilityState that the constructor fills, so it starts non-null.
 */
namespace UpdaterUI.Mock
{
    public class MockXViewModel
    {
        public MockXViewModel()
        {
            State = new UtilityState();
        }

        public UtilityState State { get; set; }
    }
}
