/*
 * Holds the signed-in account's profile and its role flags. CreateInstance builds the profile from
 * the dictionary that AccountApiClient.BuildProfileProps returns and replaces the static Instance
 * with a new object, so code still holding the old reference keeps the old values. Until the first
 * call, Instance is an empty profile with null strings, DateTime.MinValue dates and no features.
 * UserServerRoles is derived separately, from the role list the service reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveVel.Licensing
{
    // The signed-in account's profile and entitlement dates (AccountApiClient.BuildProfileProps);
    // the last one established is Instance.
    internal class UserServerProperties
    {
        public static UserServerProperties Instance { get; private set; } = new UserServerProperties();

        public string IdentityToken { get; set; }
        public string UserName { get; private set; }
        public string DisplayName { get; private set; }
        public string UpdateChannel { get; set; }
        public bool PurchasedJalveVel { get; private set; }
        public bool IsTrial { get; private set; }
        public DateTime DateTrialFrom { get; private set; }
        public DateTime DateTrialTo { get; private set; }
        public DateTime MaintenanceEndDate { get; private set; }
        public DateTime TemplateSubEndDate { get; private set; }
        public DateTime ChartCentralSubEndDate { get; private set; }
        public DateTime ServerTime { get; private set; }
        /// <summary>
        /// Feature names compare without regard to case, so "Beta" and "beta" count as the same
        /// feature.
        /// </summary>
        private HashSet<string> features = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null name gives false instead of reaching the set.
        /// </summary>
        public bool HasFeature(string featureName) => featureName != null && features.Contains(featureName);

        public static UserServerProperties CreateInstance(Dictionary<string, object> props)
        {
            // A null dictionary, a missing key or a value of another runtime type all give the
            // default: null, false or DateTime.MinValue. For example, "Features" stored as a
            // List<string> instead of a string[] would leave the profile with no features.
            T Get<T>(string key) => props != null && props.TryGetValue(key, out object v) && v is T t ? t : default;

            Instance = new UserServerProperties
            {
                IdentityToken = Get<string>("IdentityToken"),
                UserName = Get<string>("UserName"),
                DisplayName = Get<string>("DisplayName"),
                UpdateChannel = Get<string>("UpdateChannel"),
                PurchasedJalveVel = Get<bool>("PurchasedJalveVel"),
                IsTrial = Get<bool>("IsTrial"),
                DateTrialFrom = Get<DateTime>("DateTrialFrom"),
                DateTrialTo = Get<DateTime>("DateTrialTo"),
                MaintenanceEndDate = Get<DateTime>("MaintenanceEndDate"),
                TemplateSubEndDate = Get<DateTime>("TemplateSubEndDate"),
                ChartCentralSubEndDate = Get<DateTime>("ChartCentralSubEndDate"),
                ServerTime = Get<DateTime>("ServerTime"),
                features = new HashSet<string>(Get<string[]>("Features") ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase),
            };
            return Instance;
        }
    }

    // Roles the account service reports for the signed-in user.
    internal class UserServerRoles
    {
        public bool Subscriber { get; private set; }

        /// <summary>
        /// The roles array must not be null. The match ignores case, so "subscriber" also sets
        /// Subscriber.
        /// </summary>
        public static UserServerRoles CreateInstance(string[] roles) =>
            new UserServerRoles { Subscriber = roles.Contains("Subscriber", StringComparer.OrdinalIgnoreCase) };
    }
}
