using Ixvera.Ctlrsvc.Mcat2;
using Ixvera.Ctlrsvc.Mcat2.Utils;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvera.Ctlrsvc.MCat2.MediaPacks
{
    /// <summary>
    /// This class converts a modern mpack into a legacy one.
    /// To do so it splits each family into one family per print mode, per the "optional" converter.
    /// </summary>
    class MpackDowngrade : IMpackConverter
    {
        /// <summary>
        /// The flag alone decides whether this converter runs, whatever the pack version; the
        /// version is asserted later.
        /// </summary>
        internal MpackDowngrade(McatServer server, bool splitMediaFamiliesPerMediaPrintMode)
        {
            this.server = server;
            this.shouldApplyConverter = splitMediaFamiliesPerMediaPrintMode;
        }

        private readonly McatServer server;

        private readonly bool shouldApplyConverter;

        /// <summary>
        /// Applies to the combined "&lt;printmode&gt;: &lt;type&gt;" string, which is cut off at 40
        /// characters.
        /// </summary>
        private static readonly int MaxMediaTypeLength = 40;

        public InternalParameterDetails ParamDetailsToParse => server.AllInternalParameterDetails;

        public bool AppliesToFamily(MediaPackFamilyDescriptor family)
        {
            return this.shouldApplyConverter;
        }

        /// <summary>
        /// Produces one family per print mode. mediaList is emptied and refilled with a copy of
        /// every media for every print mode. Example: 4 media and 3 print modes give 12 media.
        /// </summary>
        public List<MediaPackFamilyDescriptor> ConvertFamilyAndUpdateMediaList(MediaPackFamilyDescriptor family, List<Media> mediaList)
        {
            Dus.Assert(family.MediaFamily.MediaPackVersion == MpackValidator.SECOND_MPACK_VERSION, "Can only downgrade modern media packs");

            var families = new List<MediaPackFamilyDescriptor>();

            // hang on to the medias
            var mediasCopy = mediaList.ToList();
            // The list is emptied in place, so whoever holds mediaList sees the converted media.
            mediaList.Clear();   // mediaList will be fed with the medias converted to the legacy mpack format

            var nameHelper = new MpackNameDescriptionHelper(family.MediaFamily, family.MediaFamily.PrintModes.Count);

            // for each printmode: generate a new family, then append that printmode as its only printmode
            foreach (var printMode in family.MediaFamily.PrintModes)
            {
                var nameAndDescription = nameHelper.GetNewNameAndDescription();

                // create new family based on old one
                var newFamily = new MediaFamily()
                {
                    Name = nameAndDescription.Item1,
                    Description = nameAndDescription.Item2,
                    Version = family.MediaFamily.Version,
                    MediaPackVersion = family.MediaFamily.MediaPackVersion,
                    MediaCompatibilityVersion = family.MediaFamily.MediaCompatibilityVersion,
                    Parameterdetails = family.MediaFamily.Parameterdetails.Select(pd => new ParameterDetail(pd)).ToList(),
                    PrintModes = new List<PrintMode>()
                };
                foreach (var media in mediasCopy)
                {
                    // we need to duplicate media and change parameter values to comply with the legacy format:
                    // legacy medias must specify med family and type/print mode, global parameters are not defined
                    var newMedia = new Media(media);
                    // legacy media types are a <printmode name>: <description>
                    // only the first <description> part cannot exceed max length
                    if (family.MediaFamily.PrintModes.Count > 1)
                    {
                        // The name is only prefixed when there are several print modes, so types
                        // stay unique across the split families. An empty type becomes just the
                        // print mode name.
                        newMedia.Type = media.Type.Length > 0 ?
                            string.Format("{0}: {1}", printMode.Name, media.Type).Truncate(MaxMediaTypeLength) : printMode.Name;
                        // This throws if a media has no "type" generic parameter.
                        newMedia.GenericParameters.Find(p => p.Key == "type").Value = newMedia.Type;
                    }

                    // update media genericparams, mediaparams and productspecific struct

                    // set medias' family names
                    newMedia.MediaParameters.Find(p => p.Key == ParameterKeys.MEDIA_FAMILY).Value = newFamily.Name;
                    // set correct values of productSpecific structs to ensure legacy behavior
                    ProductSpecificConverter.FillProductSpecificStruct(newMedia);
                    // fix functionality to add defaults & restrict enums
                    // no need to dance around profiles, the family will only have one printmode
                    MpackUtilities.ValidateAndConvertMediapackMedia(newMedia.MediaParameters, newMedia.AdjustmentParameters, newFamily.Parameterdetails, this.server.MediaInternalParameterDetails);
                    // The copy is added; the original media object is not changed.
                    mediaList.Add(newMedia);
                }

                // prepare printmode
                // move "long text" to description
                printMode.Description = MpackNameDescriptionHelper.ConcatNameDescription(printMode.Name, printMode.Description);
                // The original PrintMode object is changed and reused, so the source family's
                // print modes change as well.
                printMode.Name = "Default";
                printMode.DefaultPrintMode = true;
                newFamily.PrintModes.Add(printMode);

                // create new descriptor
                var newMediaPackFamilyDescriptor = new MediaPackFamilyDescriptor()
                {
                    PackSegment = family.PackSegment, // We save the media pack file with the media family's name
                    OriginalName = family.OriginalName, // relic of the 1 and 0 version mediapacks
                    MediaFamily = newFamily
                };
                families.Add(newMediaPackFamilyDescriptor);
            }
            return families;
        }
    }
}
