/*
 * Turns server-side catalog, media-family and special-media notifications into detailed callbacks
 * for one IClientSessionDetailed client. Each override wraps its work in a lambda passed to
 * activeObject.Schedule, so the client is called when the scheduled work runs, not inside the
 * notifying call. Catalog changes are repackaged into a CatalogChanges object, with parameter
 * details attached to each added or changed media. DisposeImpl clears the client reference, and
 * every scheduled lambda reaches the client through ?., so work that runs after disposal calls
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Ixvera.Ctlrsvc.Mcat2;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.MCat2
{
    internal class DetailedServerSession : AbstractServerSession
    {
        IClientSessionDetailed detailedClient;

        public DetailedServerSession(McatServer server, IMediaFamilyManager mediaFamilyManager,
            IClientSessionDetailed detailedClient)
            : base(server, mediaFamilyManager)
        {
            this.detailedClient = detailedClient;
        }

        protected override void DisposeImpl()
        {
            detailedClient = null;
        }

        internal override void MediaFamiliesChanged(MediaFamilyChanges mfcs, bool full)
        {
            activeObject.Schedule(() => detailedClient?.MediaFamiliesChanged(mfcs, false));
        }

        internal override void CatalogChanged(List<Media> added, List<Media> changed, List<int> deleted, List<MovedMedia> moved, bool catalogFull)
        {
            activeObject.Schedule(() =>
            {
                // Parameter details are looked up per media through
                // server.GetMediaParameterDetails and passed through PerformDirtyHackTrident. This
                // happens inside the scheduled lambda, so the lookup runs when the work executes
                // rather than when the notification arrives.
                List<AddedMedia> effectiveAdded = added.Select(media => new AddedMedia
                {
                    Media = media,
                    ParamDetails = server.GetMediaParameterDetails(media).PerformDirtyHackTrident()
                }).ToList();

                List<ChangedMedia> effectiveChanged = changed.Select(media => new ChangedMedia
                {
                    Media = media,
                    ParamDetails = server.GetMediaParameterDetails(media).PerformDirtyHackTrident()
                }).ToList();

                var catalogChanges = new CatalogChanges
                {
                    Added = effectiveAdded,
                    Changed = effectiveChanged,
                    Deleted = deleted,
                    Moved = moved
                };

                detailedClient?.CatalogChanged(catalogChanges, catalogFull);
            });
        }

        internal override void CatalogChanged(List<Media> changed, List<ParameterDetail> parameterDetails, bool catalogFull)
        {
            activeObject.Schedule(() =>
            {
                // Unlike the five-list overload, every changed media gets the same caller-supplied
                // parameter details, and Added, Deleted and Moved are left unset on the
                // CatalogChanges.
                var catalogChanges = new CatalogChanges
                {
                    Changed = changed.Select(m => new ChangedMedia
                    {
                        Media = m,
                        ParamDetails = parameterDetails.PerformDirtyHackTrident()
                    }).ToList()
                };
                detailedClient?.CatalogChanged(catalogChanges, catalogFull);
            });
        }

        internal override void SpecialMediaChanged(SpecialMediaId id)
        {
            activeObject.Schedule(() => detailedClient?.SpecialMediaChanged(id));
        }
    }
}
