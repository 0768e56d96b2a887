/*
 * Decrypts each frame's payload with a fixed AES key before passing it on, and is the counterpart
 * of MediaFrameEncryptionFilter. MediaType frames, which describe the stream rather than carry
 * media, pass through untouched. Decrypted frames keep the original format, frame type, pre-roll,
 * start time and signature validity. Cryptographic failures surface as GeneralMediaException.
 */
using System.Security.Cryptography;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.MediaStreaming;
using CA.Core.Security.Cryptography;

namespace Shared.VideoProcessing.MediaStreaming
{
    public class MediaFrameDecryptionFilter : IWriteFilter<MediaFrame>
    {
        private readonly ILog log;
        private readonly IAesEncryptionService aesEncryptionService;
        private readonly EncryptionKey decryptionKey;

        /// <summary>
        /// Set once through Output; Write rejects calls made before it is set.
        /// </summary>
        private IWriteFilter<MediaFrame> output;
        
        public MediaFrameDecryptionFilter(IAesEncryptionService aesEncryptionService, EncryptionKey decryptionKey)
        {
            log = Log.Create();
            log.Debug("Constructing");

            this.aesEncryptionService = aesEncryptionService;
            this.decryptionKey = decryptionKey;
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

        /// <summary>
        /// Start and Stop only log and forward to the downstream filter.
        /// </summary>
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

            // The downstream Write is inside the try, so a CryptographicException thrown further
            // down the chain is wrapped here as well.
            try
            {
                if (mediaItem.MajorFormat == MajorFormat.MediaType)
                {
                    output.Write(mediaItem);
                    return;
                }

                // The whole payload is decrypted in one call; the key comes from the constructor
                // and is the same for every frame.
                byte[] encryptedData = mediaItem.GetData();
                byte[] decryptedData = aesEncryptionService.Decrypt(encryptedData, decryptionKey);

                output.Write(new MediaFrame(
                    mediaItem.MajorFormat,
                    mediaItem.FrameType,
                    mediaItem.PreRoll,
                    mediaItem.StartTime,
                    decryptedData,
                    mediaItem.DigitalSignatureValidity));
            }
            catch (CryptographicException ex)
            {
                throw new Axis.MediaStreaming.MediaExceptions.GeneralMediaException("Error while decrypting", ex);
            }
        }

        /// <summary>
        /// Reporting recurses into the downstream filter, so the result describes the rest of the
        /// chain too.
        /// </summary>
        public FilterInfo GetFilterInfo()
        {
            return new FilterInfo(nameof(MediaFrameDecryptionFilter), GetHashCode(), new[] { Output.GetFilterInfo() });
        }
    }
}
