namespace ELLEVIOUtils.Enums
{
    // Namespace of the helper enums; the data model's error kinds are VelreRia.ErrorType.
}
