/*
 * Keeps imported media pack families and their media items in two in-memory lists, and manages the
 * pack folder on disk. The constructor makes sure the repository and export folders exist.
 * Families and media are appended with StoreMediapackFamily and StoreMediaItem. Media ids come
 * from a counter that ClearMPackMedia leaves untouched, even though it empties both lists and the
 * disk folder. UseMediaPackMediaFamily looks up a stored family by name, registers its ICC
 * profiles with the color configuration, converts its print modes into catalog descriptors, and
 * hands them to MediaFamilyManager. UnZip extracts a pack archive and refuses entries that would
 * resolve outside the target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixvera.IFace.Colori;
using Ixvera.IFace.Flogi;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Mcat;
using Ixvera.Ctlrsvc.MCat2.Exceptions;
using Ixvera.Ctlrsvc.MCat2.MediaPacks;
using Ixvera.Ctlrsvc.Mcat2.Utils;
using Ionic.Zip;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Holds the media pack families and media items in memory and owns the on-disk pack folder
    /// under MediaPackRepositoryPath, whose layout is
    /// segment/packVersion/compatibilityVersion/name.
    /// </summary>
    internal class MediaPackRepository
    {
        internal McatServer Server { get; set; }
        internal List<String> AvailableHalftones { get; }
        internal List<Ixvera.IFace.Mcat.Media> MediaPackMediaList { get; private set; }
        internal List<MediaPackFamilyDescriptor> MediaPackFamilyList { get; private set; }
        /// <summary>
        /// Counter behind StoreMediaItem. It is pre-incremented, so from 0 the first stored item
        /// gets id 1.
        /// </summary>
        internal int MpackHighestMediaId { get; set; }
        private readonly IConfiguration colorConfiguration;
        private readonly MediaFamilyManager mediaFamilyManager;

        internal MediaPackRepository(IConfiguration colorConfiguration,
                                     McatServer server,
                                     MediaFamilyManager mediaFamilyManager,
                                     List<string> availableHalftones)
        {
            this.colorConfiguration = colorConfiguration;
            this.mediaFamilyManager = mediaFamilyManager;
            Server = server;
            MediaPackMediaList = new List<Ixvera.IFace.Mcat.Media>();
            MediaPackFamilyList = new List<MediaPackFamilyDescriptor>();
            AvailableHalftones = availableHalftones;
            InitRepository();
        }

        /// <summary>
        /// Name, type, family name and export time are joined with no separator. For example, "A",
        /// "Plain", "Fam" and "T1" give "APlainFamT1". Media without a family contributes an empty
        /// family part.
        /// </summary>
        public string MakeOriginalMediaId(IFace.Mcat.Media m, string exportUtcTime)
        {
            return m.Name + m.Type + GetMediaFamilyName(m) + exportUtcTime;
        }

        /// <summary>
        /// DirectoryInfo.Delete(true) removes everything below the folder, and it throws if the
        /// folder does not exist. The folder is then recreated empty so later imports have
        /// somewhere to extract.
        /// </summary>
        internal static void EmptyMediaPackRepositoryOnDisk()
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(Constants.MediaPackRepositoryPath);
            directoryInfo.Delete(true);
            Directory.CreateDirectory(Constants.MediaPackRepositoryPath);
        }

        /// <summary>
        /// The lists are replaced with new instances rather than cleared, so any caller holding the
        /// old lists keeps their contents.
        /// </summary>
        public void ClearMPackMedia()
        {
            MediaPackMediaList = new List<Ixvera.IFace.Mcat.Media>();
            MediaPackFamilyList = new List<MediaPackFamilyDescriptor>();

            MediaPackRepository.EmptyMediaPackRepositoryOnDisk();
            Dus.Trace2("Clear ok.");
        }

        /// <summary>
        /// Gives segment/packVersion/compatibilityVersion under the repository. For example,
        /// segment "S" with versions 3 and 2 gives &lt;repo&gt;\S\3\2.
        /// </summary>
        internal string GetMediaPackRootPath(MediaPackFamilyDescriptor mediaFamily)
        {
            return Path.Combine(Constants.MediaPackRepositoryPath,
                   mediaFamily.PackSegment,
                   mediaFamily.MediaFamily.MediaPackVersion.ToString(),
                   mediaFamily.MediaFamily.MediaCompatibilityVersion.ToString());
        }

        internal string GetMediaPackPath(MediaPackFamilyDescriptor mediaFamily)
        {
            // Only current-version packs (Constants.MediaPackVersion) store the family under a
            // hex-encoded OriginalName. Older packs use the name as is, so the same family name
            // maps to different folders per version.
            return Path.Combine(GetMediaPackRootPath(mediaFamily), mediaFamily.MediaFamily.MediaPackVersion == Constants.MediaPackVersion ? MpackUtilities.ToHex(mediaFamily.OriginalName) : mediaFamily.OriginalName);
        }
        
        internal void MakeProfilesAvailableOnColori(MediaPackFamilyDescriptor familyDescriptor)
        {
            Dus.Trace2("OpenConfiguration: MCAT2");
            // Each profile parsed below is added to this one profile set from the color
            // configuration.
            IProfiles profiles = this.colorConfiguration.GetOutputProfiles();

            familyDescriptor.MediaFamily.PrintModes.ForEach(pm =>
            {
                foreach (var halftoneProfile in pm.HalftoneProfiles)
                {
                    String fqProfilepath = Path.Combine(GetMediaPackPath(familyDescriptor), "profiles", familyDescriptor.MediaFamily.MediaPackVersion == Constants.MediaPackVersion ? pm.Id.ToString() : "", halftoneProfile.Path);
                    IProfile profile;
                    profiles.Parse(halftoneProfile.Profile, "en_US", fqProfilepath, out profile);
                    profiles.Add(profile);
                    Dus.Trace2("Loaded profile to CS: " + profile.GetName());
                }
            });
        }

        public void UseMediaPackMediaFamily(string familyName)
        {
            // Step 1 - see if media family is known
            MediaPackFamilyDescriptor descr = MediaPackFamilyList.Find(f => object.Equals(f.MediaFamily.Name, familyName));
            // An unknown name is only traced. Nothing is installed and no error reaches the
            // caller.
            if (descr == null)
            {
                Dus.Trace3("Unknown family name");
                return;
            }
            MediaFamily mediaFamily = descr.MediaFamily;

            // Step 2 - Installing profiles
            // Step 2.1 - make ICC profiles available on Colori Framework
            MakeProfilesAvailableOnColori(descr);

            // Step 2.2 - Install media
            // All ICC profiles in the system are unknown to the system and to ColorServer.
            // Add the new profiles to the system.
            MediaFamilyDescriptor family = new MediaFamilyDescriptor()
            {
                Name = mediaFamily.Name,
                Description = mediaFamily.Description ?? "",
                FactoryInstalled = false,
                InUse = true,
                DefaultMediaFamily = false
            };
            // Each pack print mode becomes a catalog print mode descriptor. Its parameters are
            // validated and converted against both the family's parameter details and the server's
            // internal parameter details.
            List<MediaPrintModeDescriptor> modes = mediaFamily.PrintModes.Select(printMode =>
            {
                MediaPrintModeDescriptor modeDescriptor =
                    new MediaPrintModeDescriptor
                    {
                        DefaultPrintMode = printMode.DefaultPrintMode,
                        Name = printMode.Name,
                        Description = printMode.Description,
                        FactoryInstalled = true,
                        Enabled = true,
                        Parameters = MpackUtilities.ValidateAndConvertMediapackPrintmode(
                                                        printMode.Parameters,
                                                        mediaFamily.Parameterdetails,
                                                        Server.PrintModeInternalParameterDetails),
                        G7 = printMode.G7
                    };
                
                // Only Halftone and Profile are copied. The file Path of each pack profile is used
                // solely when loading it in MakeProfilesAvailableOnColori.
                modeDescriptor.HalftoneProfiles = printMode.HalftoneProfiles.Select(halftoneProfile => 
                {
                    return new IFace.Mcat.HalftoneProfile()
                    {
                        Halftone = halftoneProfile.Halftone,
                        Profile = halftoneProfile.Profile
                    };
                }).ToList();

                ProductSpecificConverter.FillProductSpecificStruct(modeDescriptor);

                return modeDescriptor;
            }).ToList();

            // A family that already exists is only traced, so reusing a family is tolerated. Every
            // other exception goes to Dus.FatalException.
            try
            {
                mediaFamilyManager.
                    AddMediaFamilyFromMediaPack(family,     // new media family name and description. The 'mediapack' family name has lost identity
                                                modes,
                                                mediaFamily.Parameterdetails);
            }
            catch (Ixvera.Ctlrsvc.MCat2.Exceptions.AlreadyExistsException e)
            {
                Dus.Trace1(e.Message);
            }
            catch (FailedToCreateCmSetException e)
            {
                Ixvera.Proglibs.Dus.Dus.FatalException(e);
            }
            catch (Exception e)
            {
                Ixvera.Proglibs.Dus.Dus.FatalException(e);
            }
        }

        public string GetMediaFamilyName(IFace.Mcat.Media m)
        {
            // The name is taken from the "media_family" media parameter, and only when the
            // product-specific flags say the media has a family. Otherwise the result is the empty
            // string.
            if (m.ProductSpecificParameters.HasMediaFamily)
            {
                Parameter familyParameter = m.MediaParameters.Find(q => q.Key.Equals("media_family"));
                Dus.Assert(familyParameter != null, "");
                Ixvera.Proglibs.Dus.Dus.Trace2(familyParameter.Value);
                return familyParameter.Value;
            }
            Dus.Trace2("Unexpected attempt to obtain FamilyName from media: " + m);
            return "";
        }

        internal bool FamilyInRepository(string family)
        {
            // Uses ordinal string equality, so the lookup is case-sensitive, as is the Find in
            // UseMediaPackMediaFamily.
            return MediaPackFamilyList.Any(r => family == r.MediaFamily.Name);
        }
        
        internal void StoreMediapackFamily(MediaPackFamilyDescriptor mediafamily)
        {
            Dus.Trace2("Adding " + mediafamily.MediaFamily.Name + " to mMpack list");
            // Appended without a name check. FamilyInRepository is the way to test for an existing
            // name first.
            MediaPackFamilyList.Add(mediafamily);
        }
        
        internal void StoreMediaItem(IFace.Mcat.Media m)      // When creating the repo
        {
            // Any id the media already carries is overwritten with the next counter value.
            m.Id = ++MpackHighestMediaId;
            MediaPackMediaList.Add(m);
            Dus.Trace2("Media added to mpack list with media id" + m.Id);
        }

        /// <summary>
        /// Creates only the folders that are missing, so calling it again is harmless.
        /// </summary>
        public void InitRepository()
        {
            if (!Directory.Exists(Constants.MediaPackRepositoryPath))
            {
                Directory.CreateDirectory(Constants.MediaPackRepositoryPath);
            }
            if (!Directory.Exists(Constants.MediaPackExportPath))
            {
                Directory.CreateDirectory(Constants.MediaPackExportPath);
            }
        }

        /// <summary>
        /// targetdir must end with a separator. Every entry is checked against the full target path
        /// before it is extracted, so a name like "..\x" is rejected instead of being written
        /// outside the folder. Any failure, including that rejection, is wrapped in
        /// MediaPackExtractionException.
        /// </summary>
        public void UnZip(String zipFileName, String targetdir)
        {
            Dus.Assert(targetdir.Last<Char>() == Path.DirectorySeparatorChar, "targetdir must be directory, do not use ., use ." + Path.DirectorySeparatorChar);   // Design by Contract
            try
            {
                // The full target path is normalized and given a trailing separator. This stops a
                // sibling folder such as "mpacksX" from passing the prefix test for "mpacks\".
                string targetFullPath = Path.GetFullPath(targetdir);
                if (!targetFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    targetFullPath += Path.DirectorySeparatorChar;
                }
                using (ZipFile zip = ZipFile.Read(zipFileName))
                {
                    foreach (var zipEntry in zip)
                    {
                        // Resolving the combined path collapses "..". For example, target C:\r\
                        // with entry "..\x" resolves to C:\x, which fails the prefix test and
                        // throws.
                        string entryFullPath = Path.GetFullPath(Path.Combine(targetFullPath, zipEntry.FileName));
                        // The second test accepts an entry that resolves to the target folder
                        // itself, such as "./", whose full path lacks the trailing separator.
                        if (!entryFullPath.StartsWith(targetFullPath, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(entryFullPath + Path.DirectorySeparatorChar, targetFullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Zip entry '" + zipEntry.FileName + "' lies outside the target directory.");
                        }
                        // Each entry is checked on its own, so an archive can mix encrypted and
                        // plain entries. Existing files are overwritten without notice.
                        if (zipEntry.UsesEncryption)
                        {
                            zipEntry.ExtractWithPassword(targetdir, ExtractExistingFileAction.OverwriteSilently, Constants.MPackZipPassword);
                        }
                        else
                        {
                            zipEntry.Extract(targetdir, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception. Callers only need to
                // catch MediaPackExtractionException.
                throw new MediaPackExtractionException("Unable to extract mpack. Exception occurred: " + e.Message, e);
            }
        }

        /// <summary>
        /// Name is "mprf" + UTC seconds + a new GUID, so two calls within one second differ.
        /// </summary>
        internal string GenerateSafeProfileFilename()
        {
            // Produces "mprf", 14 digits of UTC time, 32 hex digits of the GUID without dashes,
            // then ".icc": 54 characters in all.
            return "mprf" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".icc";
        }
    }
}
