namespace Airlock.Streaming.Aac
{
    /// <summary>
    /// Defines common AAC profiles supported by the fdkaac encoder.
    /// </summary>
    public static partial class AacProfiles
    {
        /// <summary>
        /// Converts <paramref name="profile"/> into the equivalent FDK AAC object type constant.
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        public static AACObjectTypeEnum ProfileToFDKObjectType(CodecProfile profile)
        {
            // Profiles with no FDK object type here, including xHE-AAC and undefined, fall through
            // to the null object.
            switch (profile)
            {
                case CodecProfile.AAClc:
                    return AACObjectTypeEnum.AOT_AAC_LC;
                case CodecProfile.HE_AAC:
                    return AACObjectTypeEnum.AOT_SBR;
                case CodecProfile.HEv2_AAC:
                    return AACObjectTypeEnum.AOT_PS;
            }

            // Callers receive AOT_NULL_OBJECT rather than an exception for unmapped profiles.
            return AACObjectTypeEnum.AOT_NULL_OBJECT;
        }
    }
}
