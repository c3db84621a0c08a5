/*
 * Lists access rights: anonymous, full, all read or write, account management, and read and write
 * rights per area; each Description equals its name.
 */
using System.ComponentModel;

namespace VelreRia.Users
{
    public enum AccessRights
    {
        /// <summary>
        /// Declared first, so it has value 0, the enum's default.
        /// </summary>
        [Description("AllowAnonymous")]
        AllowAnonymous,

        [Description("FullAccess")]
        FullAccess,

        [Description("AllRead")]
        AllRead,

        [Description("AllWrite")]
        AllWrite,

        [Description("ManageAccounts")]
        ManageAccounts,

        [Description("AudioRead")]
        AudioRead,

        [Description("AudioWrite")]
        AudioWrite,

        [Description("ELLEVIOUpdaterRead")]
        ELLEVIOUpdaterRead,

        [Description("ELLEVIOUpdaterWrite")]
        ELLEVIOUpdaterWrite
    }
}
