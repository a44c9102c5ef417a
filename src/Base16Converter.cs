/*
 * Converts between byte arrays and hexadecimal text using SoapHexBinary, turning each rejected
 * case it checks into a FormatException. Input in either letter case is accepted, and output is
 * upper case.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace Pulse
{
    public class Base16Converter
    {
        // We do not allow creation or implicit creation of base16 converters

        //---------------------------------------------------------------------
        private Base16Converter() { }

        //---------------------------------------------------------------------
        public static byte[] FromString(string input)
        {
            // Null and empty input are rejected rather than returning an empty array.
            if (String.IsNullOrEmpty(input))
            {
                throw new FormatException("Input must not be null or empty.");
            }

            // Each byte is two hex digits, so an odd length is rejected up front: "ABC" fails
            // here, while "0aFF" passes.
            if (input.Length % 2 != 0)
            {
                throw new FormatException("Length of string must be even.");
            }

            try
            {
                // Upper-casing normalizes mixed-case input; "0aFF" yields the bytes 0x0A and 0xFF.
                SoapHexBinary shb = SoapHexBinary.Parse(input.ToUpper());
                return shb.Value;
            }

            catch (RemotingException e)
            {
                // Rewrapped with the original as the inner exception, so callers can catch
                // FormatException for parse failures too.
                throw new FormatException("Invalid format.", e);
            }
        }

        //---------------------------------------------------------------------
        public static string ToString(byte[] input)
        {
            if (input == null)
            {
                throw new FormatException("Input must not be null.");
            }

            // An empty array is rejected, so every successful result is non-empty text.
            if (input.Length == 0)
            {
                throw new FormatException("Input must not be empty.");
            }

            try
            {
                SoapHexBinary shb = new SoapHexBinary(input);
                // Example: the bytes 0x0A and 0xFF give "0AFF".
                return shb.ToString().ToUpper();
            }

            catch (RemotingException e)
            {
                throw new FormatException("Invalid format.", e);
            }
        }
    }
}
