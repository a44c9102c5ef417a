/*
 * Converts a pair of GUIDs, a reference id and a recipient account id, to and from one hexadecimal
 * token, and pulls that token out of a notification email address. ParseNotificationAddress parses
 * the address with NotificationEmailConfig.TryParse, takes the text after the plus sign in its
 * user part and hands it to FromString, which splits the 32 decoded bytes back into the two GUIDs.
 * ToString writes the same 32-byte layout. FromString reports empty, wrong-length or undecodable
 * input by returning null instead of throwing.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Pulse
{
    public class OldNotificationReferenceId
    {
        public Guid ReferenceId { get; set; }
        public Guid ToAccountId { get; set; }

        public OldNotificationReferenceId(Guid referenceId, Guid toAccountId)
        {
            ReferenceId = referenceId;
            ToAccountId = toAccountId;
        }

        public static OldNotificationReferenceId FromString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            try
            {
                // Upper-casing first lets lower-case hex tokens go through the decoder the same
                // way as upper-case ones.
                var bytes = Base16Converter.FromString(input.ToUpper());
                // Exactly 32 bytes are required, 16 per Guid; a 64-digit token passes, while 62 or
                // 66 digits return null.
                if (bytes.Length != 32) return null;
                // The first 16 bytes become ReferenceId and the last 16 become ToAccountId, the
                // same order ToString concatenates them in.
                return new OldNotificationReferenceId(
                    new Guid(bytes.Take(16).ToArray()),
                    new Guid(bytes.Skip(16).ToArray()));
            }
            catch (FormatException)
            {
                // A FormatException or ArgumentException during decoding becomes null, so callers
                // only need a null check.
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static OldNotificationReferenceId ParseNotificationAddress(string address)
        {
            var email = NotificationEmailConfig.TryParse(address);
            if (email != null)
            {
                // The pattern starts at the first plus sign and greedily captures the rest, so a
                // user part "notify+ABC" yields "ABC" and "a+b+c" yields "b+c".
                var regex = new Regex("\\+(?<afterPlus>.+)");
                var match = regex.Match(email.User);
                if(match.Success)
                {
                    return FromString(match.Groups["afterPlus"].Value);
                }
            }

            // Returns null when the address does not parse or its user part has no plus sign
            // followed by at least one character.
            return null;
        }

        public override string ToString()
        {
            // Guid.ToByteArray and the Guid(byte[]) constructor use the same byte order, so the
            // 16+16 bytes written here decode back to the same two ids in FromString.
            return Base16Converter.ToString(ReferenceId.ToByteArray().Concat(ToAccountId.ToByteArray()).ToArray());
        }
    }
}
