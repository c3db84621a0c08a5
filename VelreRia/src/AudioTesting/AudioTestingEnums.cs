/*
 * Declares enums for audio test verdicts and kinds of audio data; each member carries a
 * Description attribute string that reflection can read.
 */
using System.ComponentModel;

namespace VelreRia.AudioTesting
{
    public enum Verdicts
    {
        /// <summary>
        /// NA has value 0, so an unset Verdicts defaults to it; its Description is "N/A", not its
        /// name.
        /// </summary>
        [Description("N/A")]
        NA,

        [Description("Pass")]
        Pass,

        [Description("Fail")]
        Fail
    };

    public enum AudioDataTypes
    {
        [Description("Curve")]
        Curve,

        [Description("Value")]
        Value,

        [Description("Result")]
        Result,

        [Description("Wav")]
        Wav,

        [Description("Dat")]
        Dat,

        [Description("Res")]
        Res,

        [Description("Wfm")]
        Wfm,

        [Description("Excel")]
        Excel,

        [Description("Other")]
        Other,

        [Description("Data")]
        Data
    };
}
