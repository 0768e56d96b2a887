/*
 * Encrypts each frame's payload with a fixed AES key before passing it on, and is the counterpart
 * of MediaFrameDecryptionFilter. With no key it becomes a pass-through. MediaType frames always
 * pass unencrypted so downstream stages can still read the stream description. Encrypted frames
 * are rebuilt with the original format, frame type, pre-roll and start time.
 */
using System.Linq;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using CA.Core.Security.Cryptography;

namespace Shared.VideoProcessing.MediaStreaming
{
    public class MediaFrameEncryptionFilter : IWriteFilter<MediaFrame>
    {
        private readonly ILog log;
        private readonly IAesEncryptionService aesEncryptionService;
        private readonly EncryptionKey encryptionKey;

        private IWriteFilter<MediaFrame> output;

        public MediaFrameEncryptionFilter(IAesEncryptionService aesEncryptionService, EncryptionKey encryptionKey)
        {
            log = Log.Create();
            log.Debug("Constructing");

            this.aesEncryptionService = aesEncryptionService;
            this.encryptionKey = encryptionKey;
        }

        public IWriteFilter<MediaFrame> Output
        {
            get => output;
            set
            {
                Parameter.RequiresNotNull(value, nameof(Output));
                Asserter.Requires(output is null, "Output filter already set.", nameof(Output));
                output = value;
            }
        }

        public void Start()
        {
            log.Debug("Start");
            output.Start();
        }

        public void Stop()
        {
            log.Debug("Stop");
            output.Stop();
        }

        public void Write(MediaFrame mediaItem)
        {
            Parameter.RequiresNotNull(mediaItem, nameof(mediaItem));
            Asserter.Requires(output is not null, "Output has not been set.", nameof(Write));

            log.Trace(mediaItem);

            // A null key disables encryption for every frame, including media frames.
            if (encryptionKey == null)
            {
                output.Write(mediaItem);
                return;
            }

            if (mediaItem.MajorFormat == MajorFormat.MediaType)
            {
                output.Write(mediaItem);
                return;
            }

            // The result is assigned inside the WriteTo callback and read after it returns.
            byte[] encryptedMediaData = null;

            mediaItem.Data.ToByteArraySpan().WriteTo((data, index, length) =>
                {
                    // The segment's offset and length are handed to the service so only that part
                    // is encrypted. The buffer is copied only when it is not already a byte array.
                    encryptedMediaData =
                        aesEncryptionService.Encrypt(data as byte[] ?? data.ToArray(), (int) index, (int) length, encryptionKey);
                });

            output.Write(new MediaFrame(
                mediaItem.MajorFormat,
                mediaItem.FrameType,
                mediaItem.PreRoll,
                mediaItem.StartTime,
                encryptedMediaData));
        }

        /// <summary>
        /// Like the other filters, reporting includes the downstream filter's information.
        /// </summary>
        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(
                nameof(MediaFrameEncryptionFilter),
                GetHashCode(),
                new[] { Output.GetFilterInfo() });
        }
    }
}
