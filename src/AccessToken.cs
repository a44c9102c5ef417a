using System;

namespace Pulse {
    /// <summary>
    /// Access token.
    /// </summary>
    public class AccessToken {

        /// <summary>
        /// Initializes a new instance of the AccessToken class.
        /// </summary>
        private AccessToken() {
        }

        /// <summary>
        /// Initializes a new instance of the AccessToken class.
        /// </summary>
        internal AccessToken(string value, int? expiration = null) {

            Value = value;
            Expiration = expiration;
        }

        public string Value { get; private set; }

        /// <summary>
        /// Gets or sets the token's expiration.
        /// </summary>
        public int? Expiration { get; internal set; }

        public override string ToString() {

            // Returns only the token value, so a token can be written straight into strings and
            // headers.
            return Value;
        }

        /// <summary>
        /// Generates a new access token.
        /// </summary>
        public static AccessToken Generate() {

            // The value is the GUID's default "D" form, 36 characters with hyphens, and carries no
            // expiration, so Expiration stays null.
            return new AccessToken(Guid.NewGuid().ToString());
        }
    }
}
