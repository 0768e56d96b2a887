using System;
using System.Linq;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using CA.Core.Security.Cryptography;
using Axis.MediaStreaming.MediaExceptions;
using ExceptionExtensions = System.ExceptionExtensions; // Used to suppress warning Aks01 (exception catch).

namespace Shared.VideoProcessing.MediaStreaming
{
	/// <summary>
	/// Filter to encrypt retrieved byte buffers before passing them on
	/// </summary>
	public class ByteArrayEncryptionFilter : IWriteFilter<ByteArraySpan>, IWriteFilter<DataSpan>
	{
		private readonly IAesEncryptionService aesEncryptionService;
		private readonly EncryptionKey encryptionKey;

		private readonly ILog log = Log.Create();
		
		private IWriteFilter<ByteArraySpan> output;

		/// <summary>
		/// Initializes a new instance of the <see cref="ByteArrayEncryptionFilter"/> class.
		/// </summary>
		/// <exception cref="ArgumentNullException">when <paramref name="encryptionKey"/> is null</exception>
		/// <param name="encryptionKey">The key information to be used.</param>
		public ByteArrayEncryptionFilter(IAesEncryptionService aesEncryptionService, EncryptionKey encryptionKey)
		{
			Parameter.RequiresNotNull(encryptionKey);

			log.Debug("Constructing");
			
			this.aesEncryptionService = aesEncryptionService;
			this.encryptionKey = encryptionKey;
		}

		#region Implementation of IWriteFilter<ByteArraySpan>

		/// <summary>
		/// Gets or sets the write filter to pass encrypted data to.
		/// </summary>
		/// <remarks>Can only be set once.</remarks>
		public IWriteFilter<ByteArraySpan> Output
		{
			get => output;
			set
			{
				Parameter.RequiresNotNull(value);
				Asserter.Requires(output == null, "Output filter already set.");

				output = value;
			}
		}

		/// <inheritdoc />
		public void Start()
		{
			log.Debug("Start");
		}

		/// <inheritdoc />
		public void Stop()
		{
			log.Debug("Stop");
		}

		/// <inheritdoc />
		public void Write(ByteArraySpan mediaItem)
		{
			log.Trace($"{mediaItem.Length} bytes");
			
			// Each segment is encrypted on its own, so a span split into several segments produces
			// several length-prefixed blocks on the output.
			mediaItem.WriteTo(new WriteByteArraySegment((data, index, length) =>
			{
				try
				{
					// Uses the backing array directly when there is one, avoiding a copy. Index
					// and length are cast to int for the encryption API.
					var encrypted = aesEncryptionService.Encrypt(data as byte[] ?? data.ToArray(), (int)index, (int)length, encryptionKey);
					
					// Saving encrypted length in the first 4 bytes. (This works even if we apply our own obfuscation)
					var encryptedLength = BitConverter.GetBytes(encrypted.Length);
					
					// The prefix must be written before the block, because the decryption filter
					// reads exactly four bytes first.
					output.Write(encryptedLength);
					output.Write(encrypted);
				}
				catch (Exception e) when (ExceptionExtensions.IsNotFatal(e))
				{
					// Non-fatal failures from encryption or downstream writes are wrapped in the
					// pipeline's media exception. Fatal ones propagate unchanged.
					throw new GeneralMediaException("Could not write data to stream.", e);
				}
			}));
		}

		#endregion

		#region Implementation of IWriteFilter<in DataSpan>

		/// <inheritdoc />
		public void Write(DataSpan mediaItem)
		{
			mediaItem.WriteTo(Write);
		}

		#endregion

		#region Implementation of IFilterInfo

		/// <inheritdoc />
		public FilterInfo GetFilterInfo()
		{
			return new FilterInfo(nameof(ByteArrayEncryptionFilter), GetHashCode(), Output.GetFilterInfo());
		}

		#endregion
	}
}
