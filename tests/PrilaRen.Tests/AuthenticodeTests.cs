/*
 * Checks that AuthenticodeSignatureEx reads a signature and its nested signature from a signed
 * copy of the test assembly. The test creates a one-day self-signed certificate with openssl. It
 * then signs with osslsigncode twice: first with SHA-256, then nesting a SHA-1 signature. Both
 * tools must be on the path. Each test instance works in its own temporary directory, which is
 * deleted on dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using PrilaRen;
using WinUtils;
using Xunit;

namespace PrilaRen.Tests
{
    public class AuthenticodeTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests apart, since xUnit builds a new instance for every
        /// test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "PrilaRenTests_" + Guid.NewGuid().ToString("N"));

        public AuthenticodeTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Runs the tool inside dir, so relative output names land there. A nonzero exit fails the
        /// test with the command line and both output streams in the message.
        /// </summary>
        private void Run(string file, string args)
        {
            var startInfo = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + args + ": " + output);
            }
        }

        [Fact]
        public void ReadsTheSignatureAndItsNestedSignature()
        {
            string unsigned = typeof(UIConfig).Assembly.Location;
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=PrilaRenTestSigner");
            Run("osslsigncode", $"sign -certs cert.pem -key key.pem -h sha256 -in \"{unsigned}\" -out signed.exe");
            Run("osslsigncode", "sign -nest -certs cert.pem -key key.pem -h sha1 -in signed.exe -out nested.exe");

            // The path is combined with dir because the tools wrote the file relative to their
            // working directory.
            var signatures = AuthenticodeSignatureEx.GetAuthenticodeSignatures(Path.Combine(dir, "nested.exe"));

            // The nested signature is not listed as a second entry; it hangs off the outer one.
            var signature = Assert.Single(signatures);
            Assert.Equal("CN=PrilaRenTestSigner", signature.SignerCertificate.Subject);
            Assert.Equal("sha256", signature.DigestAlgorithm);
            Assert.Equal("sha1", signature.NestedSignature.DigestAlgorithm);
            // An unsigned file gives null, not an empty list.
            Assert.Null(AuthenticodeSignatureEx.GetAuthenticodeSignatures(unsigned));
        }
    }
}
