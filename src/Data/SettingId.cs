/*
 * Defines fixed Guid identifiers for configuration settings, grouped by area: general, mail,
 * notifications, maintenance, system, video, logging, word filtering, cloud mail and language.
 * Each field only names a setting; no setting value lives in this class.
 */
using System;

namespace Pulse.Data {
    /// <summary>
    /// The fields are static readonly rather than const because Guid cannot be a compile-time
    /// constant. Each value is parsed once, when the class is first initialized, from the braced
    /// string form that the Guid(string) constructor accepts. Every field must keep a Guid that no
    /// other field uses, since two equal values could not be told apart as keys.
    /// </summary>
    public static class SettingId {

        // General
        public static readonly Guid AuthenticationProviders     = new Guid("{9220F2E1-6E63-49A1-90BB-92B2A4E8E459}");
        /// <summary>
        /// Authentication providers and domain security providers get separate keys, so each
        /// setting is read and written independently.
        /// </summary>
        public static readonly Guid DomainSecurityProviders     = new Guid("{6C06DAB4-CC68-4CC8-AC0D-78A6E8B51C5D}");
        public static readonly Guid SiteUrl                     = new Guid("{D731938F-B87F-4E2C-BDF9-5F4A714EF3A1}");
        public static readonly Guid EnableClientAccess          = new Guid("{03E3CBB5-EB0E-4FF3-8F6A-15AEE4DBEB3F}");

        // Incoming/Outgoing Mail
        public static readonly Guid SmtpHost                    = new Guid("{4C55DE0B-2AE6-4AAA-9B75-C59E6B61BB56}");
        /// <summary>
        /// Port and the SSL switch are keys like any other here; whatever type their values have is
        /// decided where the setting is read, not in this class.
        /// </summary>
        public static readonly Guid SmtpPort                    = new Guid("{300E8B9C-494B-4E7D-962A-1DA5B01C4E0B}");
        public static readonly Guid SmtpEnableSsl               = new Guid("{66AD20E9-E4C2-4FCF-B460-579B2A239C86}");
        public static readonly Guid SmtpUsername                = new Guid("{FFF20598-8CEE-491D-A560-B0B8DDEFC942}");
        /// <summary>
        /// Holds only the identifier for the password setting; the password itself is not stored in
        /// this field.
        /// </summary>
        public static readonly Guid SmtpPassword                = new Guid("{9C91DC73-A6B1-4970-B3E9-FBF65785187B}");
        public static readonly Guid IncomingMailType            = new Guid("{E70134F2-9D89-48AC-BCFE-0A676555860A}");
        public static readonly Guid IncomingMailHost            = new Guid("{A375B6D1-0FE8-47E7-8879-14F1C9E54BB8}");
        public static readonly Guid IncomingMailUsername        = new Guid("{5F70E50C-9421-46A4-BD0A-D78AAF2E791C}");
        public static readonly Guid IncomingMailPassword        = new Guid("{F25ED8A2-DA32-4CCE-8B3A-2A4943DBE68C}");
        public static readonly Guid IncomingMailTaskFrequency   = new Guid("{1122FF4C-9531-4A1A-A679-4F61C5F3C4A4}");
        /// <summary>
        /// Pop3EnableSsl is a separate key from SmtpEnableSsl, so the two are set independently.
        /// </summary>
        public static readonly Guid Pop3EnableSsl               = new Guid("{37F4AE40-BABA-4B38-B870-7A903582C004}");
        public static readonly Guid EwsDomain                   = new Guid("{1D139297-B8BF-46DF-8436-01609E6ED98B}");

        // Notifications
        public static readonly Guid NotificationEmailConfig     = new Guid("{88CE117F-23CB-40F7-B269-E0EB70E5DC3B}");

        // Maintenance
        public static readonly Guid MessageArchiveTaskFrequency = new Guid("{8B72B781-90E6-4E18-BEF6-865944550320}");
        /// <summary>
        /// Archive frequency and maximum age are separate keys, so either can change without the
        /// other.
        /// </summary>
        public static readonly Guid MessageArchiveTaskMaxAge    = new Guid("{CDB1A18C-F900-4DD3-9529-2B18C7C2F37B}");

        // System
        public static readonly Guid SerialNumber                = new Guid("{D3AFA2C5-872A-4664-B3D7-CAF0E18F551B}");
        public static readonly Guid ActivationCode              = new Guid("{7F88EC7C-F6EA-4ECC-AAEE-DB5C30B88705}");
        public static readonly Guid WindowsAutoLoginIPRanges    = new Guid("{13583E2E-1D03-4D35-A3AE-5644B0902F2F}");
        public static readonly Guid UserProfileUrl              = new Guid("{AE606A04-79E1-4A72-A99D-32511447227B}");
        public static readonly Guid HostSiteUrl                 = new Guid("{2F4439BF-D957-4B58-9841-8BFC68E2D5B6}");
        public static readonly Guid ForceSsl                    = new Guid("{F8C84F41-C4C5-4036-A3B5-409AF2E90481}");
        public static readonly Guid ScheduledTaskRunMaxAge      = new Guid("{CAF92830-F3A0-4604-B8C5-5DFBEC7E341E}");
        public static readonly Guid ScheduledTaskRunCleanupFrequency = new Guid("{81262FD1-F369-4EA9-BF00-841BA3922720}");
        public static readonly Guid PulseDatabaseVersion        = new Guid("{2B782734-80E3-478C-B0DC-8479CB8EDD7C}");
        public static readonly Guid SsoUrl                      = new Guid("{8A4558F0-353C-4D94-8B99-A1508E3C16E3}");
        public static readonly Guid LyncApplicationName  = new Guid("{4DCBEE76-C1C7-4A76-893F-CB14C01D3B28}");
        /// <summary>
        /// AuthenticationKey and AuthenticationPrivateKey identify two distinct settings; neither
        /// field contains key material.
        /// </summary>
        public static readonly Guid AuthenticationKey  = new Guid("{2D8719E9-B863-471B-8AA1-97204897C548}");
        public static readonly Guid AuthenticationPrivateKey  = new Guid("{1E46EBB1-97F9-499F-B0CD-FE7D43D79DAE}");

        // Videos
        public static readonly Guid EnableVideoEncoding         = new Guid("{4D136A22-6300-47E6-8E03-693BECFE2E5F}");
        /// <summary>
        /// The video settings are four independent keys; nothing in this class links enabling one
        /// to the others.
        /// </summary>
        public static readonly Guid EncodingOptions             = new Guid("{5F637861-4438-436A-BBF5-9DB867B21BBB}");
        public static readonly Guid EnableGpuEncoding           = new Guid("{3C21D61F-1223-4493-9A6C-E15C8C2BB9DA}");
        public static readonly Guid TranscodingEngine           = new Guid("{04989310-892D-43ED-8FFC-278258F8AD8C}");

        // Logging
        public static readonly Guid LogRetentionDays            = new Guid("{881A3594-D6C1-43C8-916B-04A5426BBE17}");

        // Word filtering
        public static readonly Guid WordFilter                  = new Guid("{A079A8F8-C67F-47E5-8ECA-BC5329F2CD8B}");

        // Cloud email sender and receiver
        public static readonly Guid SmtpUseCloudSettings        = new Guid("{62A0EB98-784D-407B-BCCB-AFCA5993673D}");
        /// <summary>
        /// From here down, the cloud mail keys parallel the outgoing and incoming mail keys above
        /// but use different Guids. A value saved under a cloud key is therefore never read through
        /// the matching non-cloud key, and the reverse holds too.
        /// </summary>
        public static readonly Guid SmtpCloudHost               = new Guid("{E35C348C-C5A3-49F9-A33D-710DF3D4DEA1}");
        public static readonly Guid SmtpCloudPort               = new Guid("{36E03052-B305-438B-A72D-93738D64E324}");
        public static readonly Guid SmtpCloudEnableSsl          = new Guid("{9E6E078E-D467-48F5-B2F6-206544D988FC}");
        public static readonly Guid SmtpCloudUsername           =  new Guid("{31E968EE-1C35-4C38-966B-12A1128F897F}");
        public static readonly Guid SmtpCloudPassword  = new Guid("{92753D24-083C-4546-BAEE-682F63CD0D21}");
        public static readonly Guid IncomingCloudHost  = new Guid("{1FCCEF01-A3C9-41AC-8938-97258CD25AEF}");
        public static readonly Guid IncomingCloudMailType  = new Guid("{92B97F2D-0B3F-4A05-8D6C-0682F59B8A35}");
        public static readonly Guid IncomingCloudUsername = new Guid("{7BC748CE-0096-4898-B436-EF2800CE07C2}");
        public static readonly Guid IncomingCloudPassword = new Guid("{36E9C603-6079-469E-B852-86E5A63BE257}");
        public static readonly Guid IncomingCloudTaskFrequency =  new Guid("{46B949EA-AA64-4592-89B0-568D775D388D}");
        public static readonly Guid IncomingCloudEnableSsl = new Guid("{E27205A8-AB2E-4DEE-B3E9-4C0DF5FD04CF}");
        /// <summary>
        /// Kept apart from NotificationEmailConfig in the same way, with its own Guid.
        /// </summary>
        public static readonly Guid CloudNotificationEmailConfig =  new Guid("{5A9DBE80-531F-48C9-A576-10EA8999DFDA}");

        // Default Language settings
        public static readonly Guid DefaultLaungage =  new Guid("{9037BCA8-3508-454B-AA8C-E4D5F8F8ECB5}");
        /// <summary>
        /// DefaultLaungage and SupportedLanguages are separate keys; nothing in this class ties the
        /// default to the supported set.
        /// </summary>
        public static readonly Guid SupportedLanguages = new Guid("{4E9469A8-FC2F-4EAA-82FD-339BCEFAAFB2}");
    }
}
