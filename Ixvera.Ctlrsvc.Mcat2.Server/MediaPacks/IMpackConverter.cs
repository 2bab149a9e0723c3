/*
 * Describes a media pack family converter: a check of whether it applies to a family, a conversion
 * that returns families and updates a media list, and the parameter details to parse.
 */
namespace Ixvera.Ctlrsvc.MCat2.MediaPacks

{
    interface IMpackConverter
    {
        bool AppliesToFamily(MediaPackFamilyDescriptor family);
        System.Collections.Generic.List<MediaPackFamilyDescriptor> ConvertFamilyAndUpdateMediaList(MediaPackFamilyDescriptor family, System.Collections.Generic.List<IFace.Mcat.Media> mediaList);
        Ixvera.Ctlrsvc.Mcat2.InternalParameterDetails ParamDetailsToParse { get; }
    }
}
