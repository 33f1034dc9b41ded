using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>
    /// The program's dealings with the licence server and the store: subscriptions, trials,
    /// activation of licence keys on computers, prices and plan changes. What the licence server
    /// grants is put in force in LicenseValidator.Instance. Requests go through WebUtils, which may
    /// send them to another address (LICENSE_SERVER_URL, STORE_URL); a server there is asked, but
    /// what it grants is refused, so no server but the licence server can license the program.
    /// </summary>
    public static class Licensing
    {
        private const string LicenseServer = "https://licensing.vendor.example/";
        private const string Store = "https://store.vendor.example/";
        private const string NotTheLicenseServer = "The answer came from a server other than the licence server, so it can't license PrintableCal.";

        /// <summary>The settings, which keep the licence key and the name it is registered to.</summary>
        public static ProgramSettings Settings { get; set; }

        /// <summary>The user's saved calendars, given at start-up together with the settings.</summary>
        public static Calendars Calendars { get; set; }

        /// <summary>The installation's licence key or trial code; empty for a new installation.</summary>
        public static string SubscriptionCode => Settings?.SubscriptionCode;

        /// <summary>
        /// Whether this build was made for an affiliate, whose customers buy through the licence web
        /// page. Such a build carries the assembly metadata Affiliate=true.
        /// </summary>
        public static bool IsAffiliate => typeof(Licensing).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Any(metadata => metadata.Key == "Affiliate" && metadata.Value == "true");

        /// <summary>
        /// Puts the subscription in force: a trial until it ends; a paid plan while it has not ended,
        /// if it is registered to a name; otherwise the free edition. Only a subscription that the
        /// licence server issued counts: for null or one made otherwise, the free edition.
        /// </summary>
        public static void UpdateLicenseType(Subscription subscription, string registeredTo)
        {
            if (subscription?.IsIssued != true)
            {
                LicenseValidator.Instance.Grant(LicenseType.Lite, null);
            }
            else if (subscription.Status == "trialing")
            {
                LicenseValidator.Instance.Grant(LicenseType.Lite, subscription.Cancellation_Effectivity);
            }
            else if (subscription.Cancellation_Effectivity?.ToUniversalTime() <= DateTime.UtcNow || string.IsNullOrWhiteSpace(registeredTo))
            {
                LicenseValidator.Instance.Grant(LicenseType.Lite, null);
            }
            else
            {
                LicenseValidator.Instance.Grant(EditionOf(subscription.Subscription_Plan_ID), null);
            }
        }

        /// <summary>
        /// Reads an offline licence file. Such a file is issued by the publisher for one name and is
        /// valid only with the publisher's signature; this program holds no key to check that
        /// signature, so it can't tell an issued file from a made one and accepts none.
        /// </summary>
        public static Subscription ReadLicenseFile(string path, string registeredTo)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The licence file was not found.", path);
            throw new InvalidDataException("The licence file's signature can't be checked, so the file can't activate PrintableCal. Please activate online.");
        }

        /// <summary>
        /// Asks the licence server for the subscription of the code and puts it in force; null, with
        /// the free edition in force, when the server has none for the code and name. Throws when the
        /// server can't be reached.
        /// </summary>
        public static Subscription GetSubscription(string code, string registeredTo)
        {
            Subscription subscription = null;
            if (!string.IsNullOrEmpty(code))
            {
                try
                {
                    subscription = WebUtils.FromJson<Subscription>(WebUtils.Send(LicenseServer + "GetSubscription?subscription_code="
                        + Uri.EscapeDataString(code) + "&registered_to=" + Uri.EscapeDataString(registeredTo ?? "")));
                    subscription.IsIssued = IsLicenseServer;
                    if (!subscription.IsIssued) subscription = null;
                }
                catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError)
                {
                }
            }

            UpdateLicenseType(subscription, registeredTo);
            return subscription;
        }

        /// <summary>The trial the licence server keeps for the code, put in force; null when there is none or the server can't be reached.</summary>
        public static TrialActivation GetTrialActivation(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            try
            {
                var trial = WebUtils.FromJson<TrialActivation>(WebUtils.Send(LicenseServer + "GetTrialActivation?subscription_code=" + Uri.EscapeDataString(code)));
                if (!IsLicenseServer) return null;
                LicenseValidator.Instance.Grant(LicenseType.Lite, trial.Expiration_Date);
                return trial;
            }
            catch (Exception e) when (e is WebException || e is IOException || e is SerializationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Activates the key on the computer under the name. When the server activates it, the key
        /// and name are saved in the settings and the subscription is put in force.
        /// </summary>
        public static async Task<ActivationResult> ActivateLicenseAsync(string key, string computerName, string registeredTo)
        {
            var result = WebUtils.FromJson<ActivationResult>(await WebUtils.SendAsync(LicenseServer + "ActivateLicense",
                new Request { License_Key = key, Computer_Name = computerName, Registered_To = registeredTo }).ConfigureAwait(false));
            if (result.Error == ActivationResult.ErrorType.None && result.Subscription != null
                && result.Activations?.Any(activation => string.Equals(activation.ComputerName, computerName, StringComparison.OrdinalIgnoreCase)) == true)
            {
                if (!IsLicenseServer) throw new InvalidOperationException(NotTheLicenseServer);
                result.Subscription.IsIssued = true;
                Settings.SubscriptionCode = key;
                Settings.RegisteredTo = registeredTo;
                Settings.Save();
                UpdateLicenseType(result.Subscription, registeredTo);
            }

            return result;
        }

        /// <summary>
        /// Starts a trial on the computer. The trial's code is saved in the settings and the trial is
        /// put in force. Throws, with the server's reason, when the server refuses.
        /// </summary>
        public static async Task<TrialActivation> ActivateTrialAsync(string machineName)
        {
            var trial = WebUtils.FromJson<TrialActivation>(await WebUtils.SendAsync(LicenseServer + "ActivateTrial",
                new Request { Computer_Name = machineName }).ConfigureAwait(false));
            if (!IsLicenseServer) throw new InvalidOperationException(NotTheLicenseServer);
            Settings.SubscriptionCode = trial.Subscription_Code;
            Settings.Save();
            LicenseValidator.Instance.Grant(LicenseType.Lite, trial.Expiration_Date);
            return trial;
        }

        /// <summary>Frees the key's seats on the given computers. Throws, with the server's reason, when the server refuses.</summary>
        public static async Task DeactivateLicenseAsync(string key, List<Activation> activations)
        {
            await WebUtils.SendAsync(LicenseServer + "DeactivateLicense", new Request { License_Key = key, Activations = activations }).ConfigureAwait(false);
        }

        /// <summary>The store's prices for the region (an ISO 3166 two-letter code).</summary>
        public static async Task<PricesResponse> GetPricesAsync(string isoRegion)
        {
            return WebUtils.FromJson<PricesResponse>(await WebUtils.SendAsync(Store + "prices?region=" + Uri.EscapeDataString(isoRegion)).ConfigureAwait(false));
        }

        /// <summary>
        /// Asks the store to move the subscription to the plan, paid through the subscription's
        /// billing. A refusal or a failure to reach the store is answered as unsuccessful, with its reason.
        /// </summary>
        public static async Task<PaddleSubscriptionMoveUserResponse> UpgradeSubscriptionAsync(Subscription subscription, long planId)
        {
            try
            {
                return WebUtils.FromJson<PaddleSubscriptionMoveUserResponse>(await WebUtils.SendAsync(Store + "subscriptions/move",
                    new Request { Subscription_Code = subscription.Subscription_Code, Plan_ID = planId }).ConfigureAwait(false));
            }
            catch (Exception e) when (e is WebException || e is IOException || e is SerializationException)
            {
                return new PaddleSubscriptionMoveUserResponse { Error = new PaddleSubscriptionMoveUserResponse.ErrorInfo { Message = e.Message } };
            }
        }

        /// <summary>Whether requests reach the licence server at its own address, not a server that stands in for it.</summary>
        private static bool IsLicenseServer => WebUtils.MapAddress(new Uri(LicenseServer)) == new Uri(LicenseServer);

        /// <summary>The edition of a plan (the plan IDs are those of the store's products).</summary>
        private static LicenseType EditionOf(long planId)
        {
            switch (planId)
            {
                case 594768:
                case 594769:
                    return LicenseType.Basic;
                case 544087:
                case 548817:
                    return LicenseType.Standard;
                case 544088:
                case 548818:
                    return LicenseType.Premium;
                case 544090:
                case 548819:
                    return LicenseType.Ultimate;
                default:
                    return LicenseType.Lite;
            }
        }

        /// <summary>What is sent to the licence server or the store; unset fields are left out.</summary>
        [DataContract]
        private class Request
        {
            [DataMember(EmitDefaultValue = false)] public string License_Key { get; set; }
            [DataMember(EmitDefaultValue = false)] public string Computer_Name { get; set; }
            [DataMember(EmitDefaultValue = false)] public string Registered_To { get; set; }
            [DataMember(EmitDefaultValue = false)] public List<Activation> Activations { get; set; }
            [DataMember(EmitDefaultValue = false)] public string Subscription_Code { get; set; }
            [DataMember(EmitDefaultValue = false)] public long? Plan_ID { get; set; }
        }
    }
}
