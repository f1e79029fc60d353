namespace EvriTix.Bubble
{
    /// <summary>Public keys of the release signers, as base64
    /// SubjectPublicKeyInfo.</summary>
    internal static class ReleaseKeys
    {
        /// <summary>
        /// Each entry is one signer key; a release matching any listed key is accepted.
        /// </summary>
        public static readonly string[] Spki =
        {
            "MCowBQYDK2VwAyEAyUumjqL9AUNX3JSTKrwul0zk/ufXoOR0g1/EZxZalys="
        };
    }
}
