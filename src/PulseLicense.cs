/*
 * Supplies a license manager that reports every check as passed with no limits, plus a
 * serial-number info type that carries an optional maximum user count. PulseLicenseManager answers
 * from constants: genuine, activated, valid, never expiring, serial id -1, no user cap, while its
 * Load, Save and Activate methods do nothing. PulseSerialNumberInfo appends a max-user field to
 * the base info string in ToInfoString and reads it back from the last four characters in
 * FromInfoString, with -1 meaning no limit.
 */
using System;
using Nordetra.Licensing;

namespace Pulse
{
    public class PulseLicenseManager : LicenseManager
    {
        public virtual int? MaxUsers
        {
            get
            {
                // Null means no user limit; the property is virtual so a subclass can return a
                // number.
                return null;
            }
        }

        public static PulseLicenseManager GetLicenseManager()
        {
            // Passes null for the store, which the constructor does not use.
            return new PulseLicenseManager(null);
        }
        /// <summary>
        /// The settingsStore argument is ignored; only the product id reaches the base class.
        /// </summary>
        public PulseLicenseManager(SettingsStore settingsStore)
            : base(ProductId.Pulse)
        {
        }

        public override void Load()
        {
        }

        public override void Save()
        {
        }

        public override bool IsGenuine
        {
            get { return true; }
        }

        public override bool IsActivated
        {
            get { return true; }
        }
        
        public override int SerialId
        {
            get { return -1; }
        }

        public override bool IsValid
        {
            get { return true; }
        }

        public override DateTime? ExpirationDate
        {
            get { return null; }
        }

        public override bool IsExpired
        {
            get { return false; }
        }

        public override void Activate()
        {
        }

        public override void Activate(string activationCode)
        {
        }
    }

    public class PulseSerialNumberInfo : SerialNumberInfo
    {
        public int? MaxUsers
        {
            get;
            private set;
        }

        public PulseSerialNumberInfo(ProductId productId, int? maxUsers)
            : base(productId)
        {
            MaxUsers = maxUsers;
        }

        public static PulseSerialNumberInfo FromInfoString(string info)
        {
            var sni = SerialNumberInfo.FromInfoString(info);

            if (sni.ProductId != ProductId.Pulse)
            {
                // Info strings for any other product are rejected with LicenseException.
                throw new LicenseException(string.Format("Wrong productId.  Expected Pulse, got {0}", sni.ProductId));
            }

            // The max-user field is taken as the last four characters, where ToInfoString appends
            // it after the base info.
            var encodedMaxUsers = info.Substring(info.Length - 4, 4);

            var maxUsers = SerialNumberInfo.Int32FromString(encodedMaxUsers);

            // -1 decodes to a null MaxUsers, the reverse of the mapping ToInfoString applies.
            if (maxUsers == -1)
            {
                return new PulseSerialNumberInfo(sni.ProductId, null);
            }
            else
            {
                return new PulseSerialNumberInfo(sni.ProductId, maxUsers);
            }
        }

        public override string ToInfoString()
        {
            // A null MaxUsers is written as -1 so the field is always present for FromInfoString
            // to read.
            return (base.ToInfoString() +
                ((MaxUsers.HasValue)
                ? SerialNumberInfo.FromInt32(MaxUsers.Value)
                : SerialNumberInfo.FromInt32(-1)));
        }
    }
}
