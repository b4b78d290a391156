using System;

namespace JalveVel.Licensing
{
    /// <summary>
    /// Exception that is thrown when an action requires the user to hold a valid, active subscription.
    /// Its message tells the user to log in to their account to subscribe. Currently, this is only for
    /// Premium data.
    /// </summary>
    [Serializable]
    internal class PremiumDataLicenseException : Exception
    {
        public PremiumDataLicenseException() { }

        public PremiumDataLicenseException(string message)
            : base(message) { }

        public PremiumDataLicenseException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Message always returns this fixed text, whatever message a constructor was given; an
        /// inner exception is still kept.
        /// </summary>
        public override string Message => "JalveVel Premium subscription required. Please log in to your account to subscribe: https://www.vendor.example";
    }
}
