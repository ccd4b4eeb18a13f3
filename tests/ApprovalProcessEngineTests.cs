/*
 * Drives ApprovalProcessEngine through the shared Pipeline helper with an approval moved from
 * pa_progress 1 to 4, and checks the refusal message for three kinds of bad licence state. Approve
 * seeds an optional configuration row and runs the engine once. It then asserts that the refused
 * run left pa_level at 1 and created no email, so every test also proves that nothing happened.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerApproval.Tests
{
    /// <summary>
    /// No licence key passes the check here, so every run of the engine ends at it.
    /// </summary>
    public class ApprovalProcessEngineTests
    {
        private readonly Pipeline pipeline = new Pipeline();

        private Exception Approve(string licenseKey = null)
        {
            // With no key argument, no configuration row is created at all.
            if (licenseKey != null)
                pipeline.Org.Create(new Entity("msdyn_poconfiguration") { ["msdyn_name"] = "PowerApproval", ["msdyn_licensekey"] = licenseKey });
            var approval = pipeline.Org.Create(new Entity("pa_approval") { ["pa_progress"] = new OptionSetValue(1), ["pa_level"] = 1 });
            var preImage = pipeline.Org.Retrieve("pa_approval", approval, new ColumnSet(true));
            var thrown = pipeline.Run(new ApprovalProcessEngine(), "Update", 40, new Entity("pa_approval", approval) { ["pa_progress"] = new OptionSetValue(4) }, "PreUpdate", preImage);
            Assert.Equal(1, pipeline.Org.Retrieve("pa_approval", approval, new ColumnSet(true))["pa_level"]);
            Assert.Empty(pipeline.All("email"));
            return thrown;
        }

        [Fact]
        public void WithoutALicenceRowTheApprovalIsRefusedAsNotRegistered()
        {
            var message = Pipeline.Refusal(Approve());
            Assert.Contains("No licence key is registered.", message);
            Assert.Contains("Contact us for a trial license.", message);
        }

        [Fact]
        public void AKeySignedWithAnotherKeyIsRefusedAsInvalid()
        {
            byte[] payload = Encoding.UTF8.GetBytes("PowerApproval|2099-12-31");
            // A fresh key signs a well-formed payload, so the licence key passes the format checks
            // and fails only at signature verification.
            using var otherKey = RSA.Create(2048);
            byte[] signature = otherKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var message = Pipeline.Refusal(Approve(Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature)));
            Assert.Contains("The licence key is invalid.", message);
            Assert.Contains("The signature does not match.", message);
        }

        /// <summary>
        /// The first key has no dot and so splits into one part. The second has two parts, but '*'
        /// is not Base64, so decoding throws FormatException and the key is reported as invalid.
        /// </summary>
        [Theory]
        [InlineData("no signature")]
        [InlineData("not*base64.not*base64")]
        public void AMalformedKeyIsRefusedAsInvalid(string licenseKey)
        {
            Assert.Contains("The licence key is invalid.", Pipeline.Refusal(Approve(licenseKey)));
        }
    }
}
