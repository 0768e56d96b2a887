/*
 * Reads an add-on package that is either a plain tar or a gzip-compressed tar, finds its
 * package.conf entry and passes the ASCII text to IPackageConfFileParser. Each public entry point
 * opens the same content twice: the plain-tar attempt consumes the first stream, and the second
 * stream is read only if that attempt fails and gzip is tried. Tar, gzip, range and file-opening
 * errors are rethrown as AcapFileParseException.
 */
namespace CA.Core.Acap.Private
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using CA.Core.FileSystem;
    using JetBrains.Annotations;
    using Axis.Core.Contracts;
    using ICSharpCode.SharpZipLib.GZip;
    using ICSharpCode.SharpZipLib.Tar;

    internal class AcapFileParser : IAcapFileParser
    {
        private const string PackageConfFileName = "package.conf";

        private readonly IFileReader fileReader;
        private readonly IPackageConfFileParser packageConfFileParser;
        private readonly IAssemblyResourceLoader assemblyResourceLoader;

        public AcapFileParser(IFileReader fileReader, IPackageConfFileParser packageConfFileParser, IAssemblyResourceLoader assemblyResourceLoader)
        {
            this.fileReader = fileReader;
            this.packageConfFileParser = packageConfFileParser;
            this.assemblyResourceLoader = assemblyResourceLoader;
        }

        /// <summary>
        /// Opens the file twice through ReadFile, so an I/O or access error becomes
        /// AcapFileParseException before any parsing starts.
        /// </summary>
        public PackageConfFileInfo GetApplicationFileInfo([NotNull] string filePath)
        {
            Parameter.RequiresNotNullOrWhiteSpace(filePath);

            using (var plainTarStream = ReadFile(filePath))
            using (var gzipTarStream = ReadFile(filePath))
            {
                return GetApplicationFileInfo(plainTarStream, gzipTarStream);
            }
        }

        /// <summary>
        /// Two MemoryStreams over the same array give each parse attempt its own read position,
        /// starting at zero.
        /// </summary>
        public PackageConfFileInfo GetApplicationFileInfo(byte[] acapFileRawContent)
        {
            Parameter.RequiresNotNull(acapFileRawContent);

            using (var plainTarStream = new MemoryStream(acapFileRawContent))
            using (var gzipTarStream = new MemoryStream(acapFileRawContent))
            {
                return GetApplicationFileInfo(plainTarStream, gzipTarStream);
            }
        }

        /// <summary>
        /// Returns false only when no file name is known for the type and architecture, or the name
        /// is blank. Once a name is found, a parse failure throws instead of returning false.
        /// </summary>
        public bool TryGetBundledFileVersion(AcapType acapType, AcapArchitecture acapArchitecture, out Version result)
        {
            if (!AcapInfoFactory.TryGetFileName(acapType, acapArchitecture, out var acapFileName) || string.IsNullOrWhiteSpace(acapFileName))
            {
                result = null;

                return false;
            }

            // The package is read from an embedded resource of that name, again as two independent
            // streams.
            using (var plainTarStream = assemblyResourceLoader.GetResourceStreamFromName(acapFileName))
            using (var gzipTarStream = assemblyResourceLoader.GetResourceStreamFromName(acapFileName))
            {
                var packageConfFileInfo = GetApplicationFileInfo(plainTarStream, gzipTarStream);

                result = packageConfFileInfo.ApplicationVersion;

                return true;
            }
        }

        /// <summary>
        /// Returns the parsed info when package.conf is found. A stream without that entry raises
        /// an AcapFileParseException that names the missing entry.
        /// </summary>
        internal PackageConfFileInfo GetApplicationInfoInternal(TarInputStream tarInputStream)
        {
            try
            {
                var appInfo = ProcessInputStream(tarInputStream);

                if (appInfo != null)
                {
                    return appInfo;
                }
            }
            catch (TarException ex)
            {
                throw new AcapFileParseException(ex.Message, ex);
            }
            catch (GZipException ex)
            {
                throw new AcapFileParseException(ex.Message, ex);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                throw new AcapFileParseException(ex.Message, ex);
            }

            throw new AcapFileParseException(string.Format(CultureInfo.InvariantCulture, "TarEntry named {0} not found in stream", PackageConfFileName));
        }

        /// <summary>
        /// Tries plain tar first. Any AcapFileParseException from that attempt, including the shown
        /// parser's missing-field error, triggers a second attempt that decompresses gzipTarStream as
        /// gzip. An exception from the second attempt reaches the caller.
        /// </summary>
        private PackageConfFileInfo GetApplicationFileInfo(Stream plainTarStream, Stream gzipTarStream)
        {
            TarInputStream tarInputStream = null;
            GZipInputStream gZipInputStream = null;
            // UTF-8 without a byte-order mark, given to TarInputStream for decoding entry names.
            var utf8Encoding = new UTF8Encoding(false);

            try
            {
                tarInputStream = new TarInputStream(plainTarStream, utf8Encoding);

                return GetApplicationInfoInternal(tarInputStream);
            }
            catch (AcapFileParseException)
            {
                gZipInputStream = new GZipInputStream(gzipTarStream);
                tarInputStream = new TarInputStream(gZipInputStream, utf8Encoding);

                return GetApplicationInfoInternal(tarInputStream);
            }
            finally
            {
                // Closes whichever tar and gzip streams were assigned last; the streams underneath
                // are disposed by the callers' using blocks.
                tarInputStream?.Close();
                gZipInputStream?.Close();
            }
        }

        private PackageConfFileInfo ProcessInputStream(TarInputStream tarInputStream)
        {
            // Walks the entries in order and stops at the first one whose name is exactly
            // package.conf, so a name with a directory prefix does not match.
            for (var entry = tarInputStream.GetNextEntry(); entry != null; entry = tarInputStream.GetNextEntry())
            {
                if (entry.Name != PackageConfFileName)
                {
                    continue;
                }

                // The buffer is sized from the tar header, so a 300-byte entry gives a 300-byte
                // array filled by a single Read call.
                var packageConfContent = new byte[entry.Size];

                tarInputStream.Read(packageConfContent, 0, (int)entry.Size);

                return ExtractAppInfo(packageConfContent);
            }

            // A null result tells GetApplicationInfoInternal that the entry was missing.
            return null;
        }

        private PackageConfFileInfo ExtractAppInfo(byte[] file)
        {
            string packageConfFileContents;

            try
            {
                // The decoded text goes to IPackageConfFileParser, which can throw
                // AcapFileParseException when a required field is absent.
                packageConfFileContents = Encoding.ASCII.GetString(file);
            }
            catch (DecoderFallbackException ex)
            {
                throw new AcapFileParseException(ex.Message, ex);
            }

            return this.packageConfFileParser.Parse(packageConfFileContents);
        }

        /// <summary>
        /// Wraps IOException and UnauthorizedAccessException from opening the file as
        /// AcapFileParseException, so callers handle a single exception type.
        /// </summary>
        private FileStream ReadFile(string filePath)
        {
            try
            {
                return this.fileReader.ReadFile(filePath);
            }
            catch (IOException ex)
            {
                throw new AcapFileParseException(ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new AcapFileParseException(ex.Message, ex);
            }
        }
    }
}
