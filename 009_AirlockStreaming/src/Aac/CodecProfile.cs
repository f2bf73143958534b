namespace Airlock.Streaming.Aac
{
    /// <summary>
    /// AAC encoder codec profiles
    /// </summary>
    public enum CodecProfile
    {
        /// <summary>
        /// Not defined
        /// </summary>
        undefined = -1,
        /// <summary>
        /// AAC-LC
        /// </summary>
        AAClc = 0,
        /// <summary>
        /// HE-AAC
        /// </summary>
        HE_AAC = 1,
        /// <summary>
        /// HE-AACv2
        /// </summary>
        HEv2_AAC = 2,
        /// <summary>
        /// xHE-AAC (USAC)
        /// </summary>
        XheAac = 3,
        // Other names callers use for the same profiles.
        AACLC = AAClc, AAC = AAClc,
        AACHEv1 = HE_AAC, AAC_PLUS = HE_AAC,
        AACHEv2 = HEv2_AAC,
    }
}
