using System;
using System.Collections.Generic;

namespace Ixvera.Ctlrsvc.MCat2.Exceptions
{
    /// <summary>
    /// During import of an mpack, a media family with the same name already exists.
    /// </summary>
    class MediaFamilyAlreadyExistsException : AlreadyExistsException
    {
        /// <summary>
        /// The item type is "media family", so the message reads "media family &lt;name&gt; already
        /// exists."
        /// </summary>
        internal MediaFamilyAlreadyExistsException(string mediaFamilyName) : base("media family", mediaFamilyName)
        {
        }
    }

    /// <summary>
    /// During import of an mpack, this exception is thrown if the associated media family contains media with
    /// a incorrect or inconsistent media family name.
    /// </summary>
    class MediaWithInvalidFamilyNameException : Exception
    {
        public string MediaFamilyName { get; set; }
        public string ExpectedFamilyName { get; set; }

        public MediaWithInvalidFamilyNameException(string mediaFamilyName, string expectedFamilyName)
            : base($"The media pack contains media with family name {mediaFamilyName} inside a xml that is for family {expectedFamilyName}, which is different. They should be consistent.")
        {
            MediaFamilyName = mediaFamilyName;
            ExpectedFamilyName = expectedFamilyName;
        }
    }

    /// <summary>
    /// During import of an mpack, this exception is thrown if a media family name exceeds the maximum length.
    /// </summary>
    class MediaFamilyNameTooLongException : Exception
    {
        public string MediaFamilyName { get; }
        public int MaxLength { get; }

        public MediaFamilyNameTooLongException(string mediaFamilyName, int maxLength)
            : base($"Media family name {mediaFamilyName} exceeds the maximum length of {maxLength}.}}")
        {
            MediaFamilyName = mediaFamilyName;
            MaxLength = maxLength;
        }
    }

    /// <summary>
    /// During import of an mpack, no profiles were found in a print mode directory.
    /// </summary>
    class MissingProfilesException : Exception
    {
        public string MediaFamilyName { get; set; }
        public string PrintModeName { get; set; }

        internal MissingProfilesException(string mediaFamilyName, string printModeName)
            : base($"Media family {mediaFamilyName} does not contain a profile directory for print mode {printModeName}.")
        {
            MediaFamilyName = mediaFamilyName;
            PrintModeName = printModeName;
        }
    }

    /// <summary>
    /// During import of an mpack, a print mode with the same name already exists.
    /// </summary>
    class PrintModeAlreadyExistsException : AlreadyExistsException
    {
        internal PrintModeAlreadyExistsException(string printModeName) : base("print mode", printModeName)
        {
        }
    }

    /// <summary>
    /// Common base for name collisions during import. ItemId holds the name that collided.
    /// </summary>
    class AlreadyExistsException : Exception
    {
        internal string ItemId { get; }

        internal AlreadyExistsException(string itemType, string itemId) : base($"{itemType} {itemId} already exists.")
        {
            ItemId = itemId;
        }
    }

    /// <summary>
    /// The base for version mismatches. versionType is inserted into the message. Example: "Media
    /// pack has version 1. Only version 2 is supported."
    /// </summary>
    class VersionIncompatibleException : Exception
    {
        internal int ActualVersion { get; }

        internal int ExpectedVersion { get; }

        internal VersionIncompatibleException(int actualVersion, int expectedVersion, string versionType) : base($"Media pack has {versionType} {actualVersion}. Only {versionType} {expectedVersion} is supported.")
        {
            ActualVersion = actualVersion;
            ExpectedVersion = expectedVersion;
        }
    }

    /// <summary>
    /// Reported as a mismatch of the "compatibility version".
    /// </summary>
    class MediaCompatibilityVersionIncompatible : VersionIncompatibleException {
        public MediaCompatibilityVersionIncompatible(int actualVersion, int expectedVersion)
            :base(actualVersion, expectedVersion, "compatibility version") { }
    }

    /// <summary>
    /// The legacy converter throws this with version 1 as actual and the modern version as
    /// expected when narrowing leaves no valid values.
    /// </summary>
    class MediaPackVersionIncompatibleException : VersionIncompatibleException
    {
        public MediaPackVersionIncompatibleException(int actualVersion, int expectedVersion)
            : base(actualVersion, expectedVersion, "version")
        { }
    }

    /// <summary>
    /// During import of an mpack, this exception is thrown if the associated print mode contains halftone types
    /// that are not supported by the server.
    /// </summary>
    class UnknownHalftonesException : Exception
    {
        internal string PrintModeName { get; }

        internal IList<string> UnknownHalftones { get; }

        internal IList<string> SupportedHalftones { get; }

        /// <summary>
        /// Both lists are joined into the message when the exception is built, so later changes to
        /// them do not change the message.
        /// </summary>
        internal UnknownHalftonesException(string printModeName,
            IList<string> unknownHalftones, IList<string> supportedHalftones) : base($"Print mode {printModeName} has unknown halftones [{string.Join(", ", unknownHalftones)}]. Supported halftones are [{string.Join(", ", supportedHalftones)}].")
        {
            PrintModeName = printModeName;
            UnknownHalftones = unknownHalftones;
            SupportedHalftones = supportedHalftones;
        }
    }

    /// <summary>
    /// During import of an mpack, this exception is thrown if the associated print mode is missing halftone types
    /// that are supported by the server.
    /// </summary>
    class MissingHalftonesException : Exception
    {
        internal string PrintModeName { get; }

        internal IList<string> MissingHalftones { get; }

        internal IList<string> SupportedHalftones { get; }

        internal MissingHalftonesException(string printModeName,
            IList<string> missingHalftones, IList<string> supportedHalftones) : base($"Print mode {printModeName} is missing halftones [{string.Join(", ", missingHalftones)}]. Supported halftones are [{string.Join(", ", supportedHalftones)}].")
        {
            PrintModeName = printModeName;
            MissingHalftones = missingHalftones;
            SupportedHalftones = supportedHalftones;
        }
    }

    /// <summary>
    /// During import of an mpack, this exception indicates that a print mode is missing required parameters.
    /// </summary>
    class PrintModeMissingParametersException : Exception
    {
        /// <summary>
        /// The print mode name is used only in the message and is not kept as a property.
        /// </summary>
        internal PrintModeMissingParametersException(string printModeName)
            : base($"{printModeName} is missing product specific parameters.")
        {
        }
    }

    /// <summary>
    /// During import of an mpack, this exception indicates that a file could not be loaded/parsed
    /// </summary>
    class UnableToLoadFileException : Exception
    {
        public string FileName { get; }

        /// <summary>
        /// The original failure is kept as InnerException.
        /// </summary>
        internal UnableToLoadFileException(string fileName, Exception innerException) : base($"File {fileName} could not be loaded.", innerException)
        {
            FileName = fileName;
        }
    }

    /// <summary>
    /// During import of an mpack, this exception indicates that a color profile could not be parsed/loaded
    /// </summary>
    class ProfileParseException : Exception
    {
        public string ProfilePath { get; }

        internal ProfileParseException(string profilePath) : base($"Profile {profilePath} could not be parsed.")
        {
            this.ProfilePath = profilePath;
        }
    }
}
