/*
 * Relays server notifications to a plain IClientSession that receives no change details. Every
 * catalog and media-family notification, whatever its arguments, is reduced to a parameterless
 * client.CatalogChanged call, while special-media changes pass their id through. Calls are
 * deferred through activeObject.Schedule. Because DisposeImpl nulls the client and each lambda
 * uses ?., work that runs after disposal does nothing.
 */
using System.Collections.Generic;
using Ixvera.Ctlrsvc.Mcat2;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.MCat2
{
    internal class GlobalServerSession : AbstractServerSession
    {
        IClientSession client;

        public GlobalServerSession(McatServer server, IMediaFamilyManager mediaFamilyManager, IClientSession client)
            : base(server, mediaFamilyManager)
        {
            this.client = client;
        }

        protected override void DisposeImpl()
        {
            client = null;
        }

        internal override void MediaFamiliesChanged(MediaFamilyChanges mfcs, bool full)
        {
            activeObject.Schedule(() => client?.CatalogChanged());
        }

        internal override void CatalogChanged(List<Media> added, List<Media> changed, List<int> deleted, List<MovedMedia> moved, bool catalogFull)
        {
            activeObject.Schedule(() => client?.CatalogChanged());
        }

        internal override void SpecialMediaChanged(SpecialMediaId id)
        {
            activeObject.Schedule(() => client?.SpecialMediaChanged(id));
        }

        internal override void CatalogChanged(List<Media> changed, List<ParameterDetail> parameterDetails, bool catalogFull)
        {
            activeObject.Schedule(() => client?.CatalogChanged());
        }
    }
}
