/*
 * Exposes Authenticode signature checks as plain booleans. The class hands each call to one
 * CertificateTools verifier, built in the constructor, and returns only the IsSuccessful flag of
 * its result, so callers lose any failure detail.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Dalrotia.Common.Core.CertificateTools;

namespace Dalrotia.Common.Core
{
    public interface IAuthenticodeVerifier
    {
        bool VerifyDalrotiaSignature(string file);
        bool VerifyDalrotiaSignature(Process process);
        bool VerifySignature(string file, List<string> validPublicKeys);
    }

    public class AuthenticodeVerifier : IAuthenticodeVerifier
    {
        private CertificateTools.AuthenticodeVerifier authenticodeVerifier;

        /// <summary>
        /// Defaults the location to the path of the assembly running this code, as reported by
        /// reflection.
        /// </summary>
        public AuthenticodeVerifier() : this(System.Reflection.Assembly.GetExecutingAssembly().Location)
        {
        }

        public AuthenticodeVerifier(string executingAssemblyLocation)
        {
            this.authenticodeVerifier = new CertificateTools.AuthenticodeVerifier(executingAssemblyLocation, false);
        }

        public bool VerifyDalrotiaSignature(string file)
        {
            return this.authenticodeVerifier.VerifyDalrotiaSignature(file).IsSuccessful;
        }

        public bool VerifyDalrotiaSignature(Process process)
        {
            return this.authenticodeVerifier.VerifyDalrotiaSignature(process).IsSuccessful;
        }

        /// <summary>
        /// Unlike the two methods above, the accepted public keys come from the caller.
        /// </summary>
        public bool VerifySignature(string file, List<string> validPublicKeys)
        {
            return this.authenticodeVerifier.VerifySignature(file, validPublicKeys).IsSuccessful;
        }
    }
}
