namespace ELLEVIOUtils
{
    public enum UserYesNoChoice
    {
        Yes = 0,
        No = 1,
        Undefined = 2
    }
}
