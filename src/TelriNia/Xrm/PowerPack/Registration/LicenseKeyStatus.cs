/*
 * Reads one licence key from a configuration row and checks it offline against the embedded public
 * key. ConfirmRegistration fetches the key and hands it, with the expected product name, to
 * CheckKey. CheckKey returns a status object instead of throwing, and only ConfirmRegistration
 * turns a result other than REGISTERED into an InvalidPluginExecutionException. The name-field
 * value does double duty: it picks the row, and it must equal the product field inside the signed
 * payload.
 */
using System;
using System.Globalization;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using TelriNia.Xrm.PowerPack.PowerApproval;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Result of checking the licence key stored in the configuration entity. A key is
    /// "&lt;payload&gt;.&lt;signature&gt;", both Base64; the payload is UTF-8
    /// "&lt;product&gt;|&lt;expiry as yyyy-MM-dd&gt;", signed with SHA256withRSA.
    /// </summary>
    public class LicenseKeyStatus
    {
        public const string NOTREGISTERED = "NOTREGISTERED";
        public const string EXPIRED = "EXPIRED";
        public const string REGISTERED = "REGISTERED";

        /// <summary>
        /// Base64 SubjectPublicKeyInfo (RSA 2048) of the key that signs licence keys.
        /// </summary>
        private const string PUBLICKEY = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEArPDlx3x1uaa8OOOnQOJ6uIjZSo9XVHyBmPDkwu7k7ZvZkXIH0v2UDP4hAV317/leepgVWsNXd7D7WvgoIbu8Sqw6VESYXhABHx22WZD4zgvwC7CKAOaFhpNwTdLWPH9dCeofsDTvxn7au9hnS6SDQbGhAIeQc3Z9vV61yqh6yUBvTWNc1uPw0NGXI+ez8mCRO05Lz1qkUVOFoeVSUARJDMB07RLLxz14yyU1+fHv37AFi62T3Ip3cSkvntXQzJoUC79awzA2gE0X7XUgAz1DZvtKOiCjH5lMZ73Ji4aQF5CmTtrvjgenC9pDYElFPCdIWFiV8fziePSTEEsOlBOsEQIDAQAB";

        public bool Success { get; set; }
        public string Status { get; set; }
        public string StatusMessage { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Reads the key from the configuration row named by configInfo and throws
        /// InvalidPluginExecutionException unless it is a valid, unexpired key for that product.
        /// </summary>
        public static void ConfirmRegistration(ConfigEntityInfo configInfo, string licenseKeyField, IServiceProvider serviceProvider)
        {
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // A null user id gives a service that runs as the system user, so the read does not
            // depend on the calling user's access to the configuration row.
            IOrganizationService service = factory.CreateOrganizationService(null);

            QueryExpression query = new QueryExpression(configInfo.EntityName);
            query.ColumnSet = new ColumnSet(licenseKeyField);
            query.Criteria.AddCondition(configInfo.NameField, ConditionOperator.Equal, configInfo.NameFieldValue);
            EntityCollection rows = service.RetrieveMultiple(query);
            // Only the first returned row is read; no row, or an empty field, leaves key null,
            // which reads as not registered.
            string key = rows.Entities.Count > 0 ? rows.Entities[0].GetAttributeValue<string>(licenseKeyField) : null;

            LicenseKeyStatus status = CheckKey(key, configInfo.NameFieldValue);
            // Invalid results leave Status null, so they fail this test as well as NOTREGISTERED
            // and EXPIRED.
            if (status.Status != REGISTERED)
            {
                throw new InvalidPluginExecutionException(Helper.GetErrorMessage(status));
            }
        }

        private static LicenseKeyStatus CheckKey(string key, string product)
        {
            if (string.IsNullOrEmpty(key))
            {
                return new LicenseKeyStatus { Success = true, Status = NOTREGISTERED, StatusMessage = "No licence key is registered." };
            }
            try
            {
                // Base64 never contains a dot, so a well-formed key splits into exactly two parts;
                // a key with no dot gives one part and is refused.
                string[] parts = key.Split('.');
                if (parts.Length != 2)
                {
                    return Invalid("The key is not in the form payload.signature.");
                }
                byte[] payload = Convert.FromBase64String(parts[0]);
                ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
                // Verification needs only the public key, and nothing in the payload is read until
                // the signature over its exact bytes has matched.
                signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(PUBLICKEY)));
                signer.BlockUpdate(payload, 0, payload.Length);
                if (!signer.VerifySignature(Convert.FromBase64String(parts[1])))
                {
                    return Invalid("The signature does not match.");
                }
                string[] fields = Encoding.UTF8.GetString(payload).Split('|');
                if (fields.Length != 2 || fields[0] != product)
                {
                    return Invalid("The key is not for " + product + ".");
                }
                // A date not written exactly as year, month and day throws FormatException, which
                // is caught below like bad Base64.
                DateTime expiry = DateTime.ParseExact(fields[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The expiry is compared with today's UTC date, so a key whose expiry is today
                // still counts as registered; it fails from the next UTC day.
                if (expiry < DateTime.UtcNow.Date)
                {
                    return new LicenseKeyStatus { Success = true, Status = EXPIRED, StatusMessage = "The licence key has expired.", ErrorMessage = "It expired on " + fields[1] + "." };
                }
                return new LicenseKeyStatus { Success = true, Status = REGISTERED };
            }
            catch (FormatException ex)
            {
                return Invalid(ex.Message);
            }
        }

        private static LicenseKeyStatus Invalid(string reason)
        {
            return new LicenseKeyStatus { Success = false, StatusMessage = "The licence key is invalid.", ErrorMessage = reason };
        }
    }
}
