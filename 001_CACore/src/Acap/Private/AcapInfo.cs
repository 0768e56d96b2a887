/*
 * Immutable record of a package's name, application ID and minimum embedded version, all set once
 * in the constructor. Name and ID may be null, as in AcapConstantInfo.LocalFileAcapInfo.
 */
namespace CA.Core.Acap.Private
{
    using System;

    internal class AcapInfo
    {
        public AcapInfo(string name, string applicationId, Version minimumEmbeddedDevelopmentVersion)
        {
            Name = name;
            ApplicationId = applicationId;
            MinimumEmbeddedDevelopmentVersion = minimumEmbeddedDevelopmentVersion;
        }

        public string Name { get; }

        public string ApplicationId { get; }

        public Version MinimumEmbeddedDevelopmentVersion { get; }
    }
}
