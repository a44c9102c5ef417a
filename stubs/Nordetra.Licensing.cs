// Stand-in for the outside Nordetra.Licensing library: the base types that PulseLicense.cs builds
// on. It makes and accepts no serial, key or activation code; every check stays with the product.
using System;
using System.Linq;
using System.Text;

namespace Nordetra.Licensing
{
	public enum ProductId
	{
		None = 0,
		Pulse = 1,
	}

	public class LicenseException : Exception
	{
		public LicenseException(string message) : base(message) { }
	}

	public abstract class LicenseManager
	{
		protected LicenseManager(ProductId productId) { ProductId = productId; }

		public ProductId ProductId { get; private set; }
		public abstract void Load();
		public abstract void Save();
		public abstract bool IsGenuine { get; }
		public abstract bool IsActivated { get; }
		public abstract int SerialId { get; }
		public abstract bool IsValid { get; }
		public abstract DateTime? ExpirationDate { get; }
		public abstract bool IsExpired { get; }
		public abstract void Activate();
		public abstract void Activate(string activationCode);
	}

	/// <summary>The plain facts a serial number carries, as text: four characters for each number.</summary>
	public class SerialNumberInfo
	{
		private const int width = 4;

		public SerialNumberInfo(ProductId productId) { ProductId = productId; }

		public ProductId ProductId { get; private set; }

		/// <summary>Writes a number as four characters of eight bits each, most significant first.</summary>
		public static string FromInt32(int value)
		{
			var bytes = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
			return new string(bytes.Select(b => (char)b).ToArray());
		}

		public static int Int32FromString(string encoded)
		{
			if (encoded == null || encoded.Length != width || encoded.Any(c => c > 0xFF))
				throw new LicenseException("Malformed serial number information");
			var bytes = encoded.Select(c => (byte)c).ToArray();
			if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
			return BitConverter.ToInt32(bytes, 0);
		}

		public static SerialNumberInfo FromInfoString(string info)
		{
			if (info == null || info.Length < width) throw new LicenseException("Malformed serial number information");
			return new SerialNumberInfo((ProductId)Int32FromString(info.Substring(0, width)));
		}

		public virtual string ToInfoString() { return FromInt32((int)ProductId); }
	}
}
