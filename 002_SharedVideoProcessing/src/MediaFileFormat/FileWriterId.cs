/*
 * Wraps an int id as a value type with value equality and a tagged string form.
 */
using Axis.Core.Text;

namespace Shared.VideoProcessing.MediaFileFormat
{
	public struct FileWriterId
	{
		private readonly int id;

		public FileWriterId(int id)
		{
			this.id = id;
		}

		public static explicit operator int(FileWriterId fileWriterId)
		{
			return fileWriterId.id;
		}

		public static bool operator ==(FileWriterId fileWriterId1, FileWriterId fileWriterId2)
		{
			return fileWriterId1.id == fileWriterId2.id;
		}

		public static bool operator !=(FileWriterId fileWriterId1, FileWriterId fileWriterId2)
		{
			return fileWriterId1.id != fileWriterId2.id;
		}

		/// <summary>
		/// Any boxed value that is not exactly a FileWriterId, such as a plain int with the same
		/// number, compares unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (obj.GetType() != typeof(FileWriterId))
			{
				return false;
			}

			return id == ((FileWriterId)obj).id;
		}

		public override int GetHashCode()
		{
			return id.GetHashCode();
		}

		public override string ToString()
		{
			return Txt.I($"{nameof(FileWriterId)}#{id}");
		}
	}
}
