using System;
using System.Linq;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using JetBrains.Annotations;
using CA.Core.Security.Cryptography;
using Axis.MediaStreaming;
using Axis.MediaStreaming.MediaExceptions;

namespace Shared.VideoProcessing.MediaStreaming
{
	/// <summary>
	/// A <see cref="IByteReadFilter"/> object that read filter that decrypts the data
	/// </summary>
	public class ByteArrayDecryptionFilter : IByteReadFilter
	{
		/// <summary>
		/// Width of the block length prefix; it matches the four bytes the encryption filter writes
		/// with BitConverter.GetBytes(int).
		/// </summary>
		private const int IntSize = sizeof(int);

		[NotNull] 
		private readonly IAesEncryptionService aesEncryptionService;
		[NotNull] 
		private readonly EncryptionKey encryptionKey;

		[NotNull] private readonly ILog log = Log.Create();

		[NotNull] private IDataSpanReadFilter input;
		private byte[] dataArray;
		private uint dataArrayIndex;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ByteArrayDecryptionFilter"/> class.
		/// </summary>
		/// <param name="encryptionKey"> A key for next stage in pipeline.</param>
		public ByteArrayDecryptionFilter(IAesEncryptionService aesEncryptionService, EncryptionKey encryptionKey)
		{
			Parameter.RequiresNotNull(encryptionKey);

			log.Debug("Constructing");

			this.aesEncryptionService = aesEncryptionService;
			this.encryptionKey = encryptionKey;
		}

		/// <summary>
		/// Gets or sets the read filter that provide byte source.
		/// </summary>
		/// <remarks>Can only be set once of the filters.</remarks>
		[NotNull]
		public IDataSpanReadFilter Input
		{
			get => input;
			set
			{
				Parameter.RequiresNotNull(value);
				Asserter.Requires(input == null, "Input filter already set.");
			
				input = value;
			}
		}

		/// <summary>
		/// Bytes of the buffered decrypted block not yet handed out. Only valid while dataArray is
		/// not null.
		/// </summary>
		private uint NumberAvailableBytes => (uint)dataArray.Length - dataArrayIndex;

		#region Implementation of IBaseFilter

		/// <summary>
		/// Prepare to read by starting upstream read filter.
		/// </summary>
		public void Start()
		{
			Asserter.Requires(input != null, "Missing output filter.");
			
			log.Debug("Start");
			
			input.Start();

			// Drops any leftover decrypted block so a restarted read begins at a fresh length
			// prefix.
			dataArray = null;
			dataArrayIndex = 0;
		}

		#endregion

		#region Implementation of IByteReadFilter

		/// <summary>
		/// Reads a sequence of bytes from the current stream and advances the position within the stream by the
		/// number of bytes read.
		/// </summary>
		/// <remarks>
		/// Calls to <see cref="M:System.IO.Stream.Read(System.Byte[],System.Int32,System.Int32)"/> may return less
		/// bytes than requested. For callers which want to explicitly read the exact number of bytes requested, the
		/// <see cref="T:System.IO.BinaryReader"/> and <see cref="T:System.IO.StreamReader"/>
		/// classes may be better fits.
		/// </remarks>
		/// <param name="buffer">
		/// An array of bytes. This method copies <paramref name="count"/> bytes from <paramref name="buffer"/> to the
		/// current stream.
		/// </param>
		/// <param name="offset">
		/// The byte offset in <paramref name="buffer"/> at which to begin reading bytes from.
		/// </param>
		/// <param name="count">
		/// The maximum number of bytes to be read from the current stream.
		/// </param>
		/// <returns>
		/// The total number of bytes read into the buffer. 
		///This can be less than the number of bytes requested if that many bytes are not
		///currently available, or zero (0) if the end of the stream has been reached. 
		/// </returns>
		/// <exception cref="T:System.IO.IOException">
		/// An I/O error occurred.
		/// </exception>
		public int Read(byte[] buffer, int offset, int count)
		{
			Parameter.RequiresNotNull(buffer);
			Parameter.Requires(offset >= 0);
			Parameter.Requires(count >= 0);
			Parameter.Requires(offset + count <= buffer.Length);
			
			log.Trace($"Read request for {count} bytes");

			// A block left over from an earlier call is drained first; a new block is read and
			// decrypted only once it is used up. One call never spans two blocks, so it can return
			// fewer bytes than requested.
			var readLength = dataArray == null
				? ReadWhenEmptyDataArray(buffer, offset, count)
				: ReadWhenAvailableDataArray(buffer, offset, count);

			log.Trace($"{readLength} bytes were read");

			return readLength;
		}

		[CanBeNull]
		#pragma warning disable CA1065
		byte[] IByteReadFilter.Read()
		#pragma warning restore CA1065
		{
			// Only the buffer-based Read is supported. Whole-array reads would skip the block
			// buffering kept in dataArray.
			throw new NotSupportedException();
		}

		#endregion

		#region Implementation of IFilterInfo

		public FilterInfo GetFilterInfo()
		{
			return new FilterInfo(nameof(ByteArrayDecryptionFilter), GetHashCode(), Input.GetFilterInfo());
		}

		#endregion

		[MustUseReturnValue]
		private int ReadWhenAvailableDataArray(byte[] buffer, int offset, int count)
		{
			// When the request covers the rest of the block, the whole remainder is returned and
			// the buffer is cleared, so the next call reads a new block.
			if (count >= NumberAvailableBytes)
			{
				Array.Copy(dataArray, dataArrayIndex, buffer, offset, NumberAvailableBytes);
				// Must be captured before dataArray is cleared, because NumberAvailableBytes reads
				// dataArray.
				var numToCopy = NumberAvailableBytes;
				dataArray = null;
				dataArrayIndex = 0;
				return (int) numToCopy;
			}
			
			Array.Copy(dataArray, dataArrayIndex, buffer, offset, count);
			// Example: a 100 byte block read with count 30 leaves the index at 30, so 70 bytes are
			// still available.
			dataArrayIndex += (uint)count;
			return count;
		}
		
		[MustUseReturnValue]
		private int ReadWhenEmptyDataArray(byte[] buffer, int offset, int count)
		{
			// Retrieve length of block, independent of possible obfuscation
			var encryptedHeader = ReadFully(IntSize);
			// A header cut short by the end of the stream is treated as end of stream and returns 0.
			if (encryptedHeader.Length < IntSize)
			{
				return 0;
			}

			// Read with the platform byte order, so both ends must agree on endianness. The
			// encryption filter writes it with BitConverter too.
			var lengthOfBlock = BitConverter.ToUInt32(encryptedHeader, 0);

			// The block length is written as a non-negative int by the encryption filter
			if (lengthOfBlock > int.MaxValue)
			{
				throw new GeneralMediaException("Invalid block length in stream.");
			}

			// The upstream filter may return fewer bytes per read than lengthOfBlock, so reading goes
			// on until the block is whole. Only an empty result is treated as end of stream here.
			var encryptedData = ReadFully(lengthOfBlock);

			if (encryptedData.Length == 0)
			{
				return 0;
			}

			var decrypted = aesEncryptionService.Decrypt(encryptedData, encryptionKey);
			log.Trace($"{decrypted.Length} bytes were decrypted");
			
			// Example: a 4096 byte decrypted block and count 1000 copy 1000 bytes now and keep the
			// block with its index at 1000.
			var readLength = Math.Min(count, decrypted.Length);

			Array.Copy(decrypted, 0, buffer, offset, readLength);

			// Keep the block only if bytes remain. When count equals the block length, nothing is
			// left to buffer.
			if (count < decrypted.Length)
			{
				dataArray = decrypted;
				dataArrayIndex = (uint)readLength;
			}
			else
			{
				dataArray = null;
				dataArrayIndex = 0;
			}
			return readLength;
		}

		/// <summary>
		/// Reads from the upstream filter until length bytes have come or it gives no more.
		/// </summary>
		private byte[] ReadFully(uint length)
		{
			using var collected = new System.IO.MemoryStream();
			DataSpan part;
			while (collected.Length < length && (part = input.Read(length - (uint)collected.Length)).Length > 0)
			{
				collected.Write(part.ToByteArray());
			}
			return collected.ToArray();
		}
	}
}
