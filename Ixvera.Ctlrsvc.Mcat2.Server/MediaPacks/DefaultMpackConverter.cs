/*
 * Serves as the fallback media pack converter: it accepts every family and returns it unchanged as
 * a one-element list. Before that, each media in the list is checked against the family's
 * parameter details and the server's media parameter details.
 */
using System.Collections.Generic;
using Ixvera.Ctlrsvc.Mcat2;
using Ixvera.Ctlrsvc.Mcat2.Utils;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.MCat2.MediaPacks
{
    class DefaultMpackConverter : IMpackConverter
    {
        private readonly McatServer server;

        internal DefaultMpackConverter(McatServer server)
        {
            this.server = server;
        }

        public InternalParameterDetails ParamDetailsToParse => server.AllInternalParameterDetails;

        // Since no other converters apply, we want to convert the family anyway, so always return true
        public bool AppliesToFamily(MediaPackFamilyDescriptor family)       
        {
            return true;
        }

        public List<MediaPackFamilyDescriptor> ConvertFamilyAndUpdateMediaList(MediaPackFamilyDescriptor family, List<Media> mediaList)
        {
            List<MediaPackFamilyDescriptor> families = new List<MediaPackFamilyDescriptor>();
            mediaList.ForEach(m =>
            {
                // Called for each media in list order. The family itself is not modified here;
                // only each media's two parameter lists are handed over.
                MpackUtilities.ValidateAndConvertMediapackMedia(m.MediaParameters, m.AdjustmentParameters,
                    family.MediaFamily.Parameterdetails, server.MediaInternalParameterDetails);
            });

            families.Add(family);
            return families;
        }
    }
}
