using System;
using System.Globalization;

namespace Shared.VideoProcessing.MediaStreaming
{
	/// <summary>
	/// Data constants for unit sizes in steps of 1024.
	/// </summary>
	internal static class DataSize
	{
		/// <summary>
		/// The number of bytes in one Kilobyte.
		/// </summary>
		public const long Kilobyte = 1024L;

		/// <summary>
		/// The number of bytes in one Megabyte.
		/// </summary>
		public const long Megabyte = Kilobyte * 1024L;

		/// <summary>
		/// The number of bytes in one Gigabyte.
		/// </summary>
		public const long Gigabyte = Megabyte * 1024L;

		/// <summary>
		/// The number of bytes in one Terabyte.
		/// </summary>
		public const long Terabyte = Gigabyte * 1024L;

		#region Functions

		/// <summary>
		/// Gets the byte size text.
		/// </summary>
		/// <param name="size">The size.</param>
		/// <returns>System.String.</returns>
		public static string GetByteSizeText(long size)
		{
			// A negative size is cast to a huge unsigned value and is shown as terabytes.
			return GetByteSizeText((ulong)size);
		}

		/// <summary>
		/// Gets the byte size text.
		/// </summary>
		/// <param name="size">The size.</param>
		/// <returns>System.String.</returns>
		public static string GetByteSizeText(int size)
		{
			return GetByteSizeText((ulong)size);
		}

		/// <summary>
		/// Gets the byte size text.
		/// </summary>
		/// <param name="size">The size.</param>
		/// <returns>System.String.</returns>
		public static string GetByteSizeText(ulong size)
		{
			// Units are checked from largest to smallest, so the first unit the size reaches is
			// used. Example: 1536 gives "1.50 KB".
			if (size >= Terabyte)
			{
				double fSize = size / (double)Terabyte;
				return string.Format(CultureInfo.InvariantCulture, "{0} TB", GetFractionString(fSize));
			}

			if (size >= Gigabyte)
			{
				double fSize = size / (double)Gigabyte;
				return string.Format(CultureInfo.InvariantCulture, "{0} GB", GetFractionString(fSize));
			}

			if (size >= Megabyte)
			{
				double fSize = size / (double)Megabyte;
				return string.Format(CultureInfo.InvariantCulture, "{0} MB", GetFractionString(fSize));
			}

			if (size >= Kilobyte)
			{
				double fSize = size / (double)Kilobyte;
				return string.Format(CultureInfo.InvariantCulture, "{0} KB", GetFractionString(fSize));
			}

			// Sizes below 1024 print as a whole number with no decimals.
			return string.Format(CultureInfo.InvariantCulture, "{0} B", size);
		}

		private static string GetFractionString(double d)
		{
			return d.ToString(GetFractionFormatString(d), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Fewer decimals for larger values keep roughly three significant digits. Example: 123.4
		/// gives "123", 12.34 gives "12.3", and 1.234 gives "1.23".
		/// </summary>
		private static string GetFractionFormatString(double d)
		{
			if (d >= 100) return "F0";

			if (d >= 10) return "F1";

			return "F2";
		}

		#endregion
	}
}
