using System;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace EvriTix.Bubble
{
    // An update is installed only when one of the release signers signed its version and installer
    // hash: the server alone can't push a build onto this computer.
    internal static class ReleaseSig
    {
        public static bool Ok(string version, string sha256, string sig)
        {
            return Ok(version, sha256, sig, ReleaseKeys.Spki);
        }

        // sig is base64 Ed25519 over the UTF-8 text version + "\n" + sha256; keys are base64
        // SubjectPublicKeyInfo. Anything unreadable is a refusal.
        internal static bool Ok(string version, string sha256, string sig, string[] keys)
        {
            try
            {
                byte[] text = Encoding.UTF8.GetBytes(version + "\n" + sha256);
                byte[] s = Convert.FromBase64String(sig);
                foreach (string k in keys)
                {
                    try
                    {
                        Ed25519PublicKeyParameters key = PublicKeyFactory.CreateKey(Convert.FromBase64String(k)) as Ed25519PublicKeyParameters;
                        if (key == null) continue;
                        Ed25519Signer v = new Ed25519Signer();
                        v.Init(false, key);
                        v.BlockUpdate(text, 0, text.Length);
                        if (v.VerifySignature(s)) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }
    }
}
