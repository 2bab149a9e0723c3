/*
 * Keeps an in-memory media catalogue in step with a persistence store, and wraps every change in a
 * transaction. ConnectToPersist loads paper formats, special media and the stored media once.
 * After that, callers open a Transaction, call CommitMedia, RemoveMedia, MoveMedia, Clear or
 * RevertToDefault, and close it with EndTransaction, which reports the collected changes to the
 * server only if something changed. Each change updates the cache (MediaList for order, MediaById
 * for lookup) and the persistence store together, and the State value enforces the order of these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.AO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Mcat2
{
    public class Storage
    {
        /// <summary>
        /// Used by SetSpecialMedia to run a whole transaction through RunSynchronously; the
        /// constructor also uses it to create the innerData wrapper.
        /// </summary>
        private readonly IActiveObject activeObject;
        /// <summary>
        /// All mutable state lives in one InnerData object, reached through Value, which the
        /// constructor has the active object create.
        /// </summary>
        private readonly IInner<InnerData> innerData;

        /// <summary>
        /// In this class only SetSpecialMedia checks this cap; when MediaList already holds this
        /// many entries, the special media is saved without being added to the catalogue.
        /// </summary>
        internal const int MaxNumberOfMedia = 300;


        /// <summary>
        /// Created lasts until ConnectToPersist sets Idle; CreateTransaction moves Idle to
        /// Transacting; the first change in a transaction moves it to Updated through
        /// UpdateCatalog; EndTransaction returns to Idle from either state.
        /// </summary>
        private enum State
        {
            Created,
            Idle,
            Transacting,
            /// <summary>
            /// Marks that at least one change ran in the current transaction, which is what makes
            /// EndTransaction notify the server.
            /// </summary>
            Updated
        }


        public Media GetMediaById(int i)
        {
            // Throws KeyNotFoundException from the dictionary indexer when no cached media has
            // this id.
            return innerData.Value.MediaById[i].Media;
        }

        public List<LocalMedia> GetMediaList()
        {
            // Returns the live cache list itself, so callers see later commits, and any change
            // they make alters the catalogue order.
            return innerData.Value.MediaList;
        }

        private class InnerData
        {
            internal State State { get; set; }

            internal McatServer Server { get; }

            internal IMcat2Persist Persist { get; set; }

            internal MediaPackRepository MediaPackRepository { get; }

            internal List<MediaFormat> AllFormats { get; set; }
            internal Dictionary<SpecialMediaId, Media> SpecialMedia { get; set; }

            internal List<Media> FactoryDefaultMediaList { get; set; }
            /// <summary>
            /// Highest media id seen so far; a new media gets MediaId + 1, and AddCachedMedia and
            /// FixEngineMedia only ever raise it, so ids are not handed out again after a delete or
            /// a Clear.
            /// </summary>
            internal int MediaId { get; set; }

            /// <summary>
            /// These four lists collect what the open transaction changed; CreateTransaction
            /// empties them and EndTransaction copies them for the server.
            /// </summary>
            internal List<Media> AddedMediaInThisTransaction { get; } = new List<Media>();
            internal List<Media> ChangedMediaInThisTransaction { get; } = new List<Media>();
            internal List<int> DeletedMediaInThisTransaction { get; } = new List<int>();
            internal List<MovedMedia> MovedMediaInThisTransaction { get; } = new List<MovedMedia>();

            /// <summary>
            /// MediaList holds the catalogue order and MediaById indexes the same LocalMedia
            /// objects by id; every add, update, remove and clear changes both so they stay in
            /// step.
            /// </summary>
            internal List<LocalMedia> MediaList { get; } = new List<LocalMedia>();
            internal Dictionary<int, LocalMedia> MediaById { get; } = new Dictionary<int, LocalMedia>();

            internal InnerData(McatServer server, MediaPackRepository mediaPackRepository)
            {
                Server = server;
                this.MediaPackRepository = mediaPackRepository;
            }
        }

        internal Storage(McatServer server, IActiveObject activeObject, IMcat2Persist persist, MediaPackRepository mediaPackRepository)
        {
            this.activeObject = activeObject;
            // Persist is set through the wrapper's Value only after the active object has created
            // the wrapper.
            innerData = activeObject.CreateInner(new InnerData(server, mediaPackRepository));
            innerData.Value.Persist = persist;
        }

        internal int NumberOfMedia => innerData.Value.MediaList.Count;

        internal List<SpecialMediaId> ConnectToPersist()
        {
            // Connecting works only once: any state other than Created fails the assert, and
            // success leaves the state at Idle.
            Dus.Assert(innerData.Value.State == State.Created, "Wrong state");

            innerData.Value.AllFormats = innerData.Value.Persist.GetPaperFormats();

            // Special media are kept only in this dictionary, not in MediaList. They get the same
            // filling and VerifyParameterOrder as catalogue media but are not added to the cache
            // here.
            innerData.Value.SpecialMedia = new Dictionary<SpecialMediaId, Media>();
            var ids = innerData.Value.Persist.GetAllSpecialMediaIds();
            ids.ForEach(id =>
            {
                var media = innerData.Value.Persist.GetSpecialMedia(id);
                ProductSpecificConverter.FillGenerics(media);
                ProductSpecificConverter.FillProductSpecificStruct(media);
                VerifyParameterOrder(media);
                innerData.Value.SpecialMedia.Add(id, media);
            });

            // Stored media go through InitializeMedia, which checks them against the server's
            // default media and caches each one with its stored id.
            InitializeMedia(MediaType.Normal, innerData.Value.Persist.GetMedia());

            innerData.Value.State = State.Idle;
            // The returned ids are exactly the keys now in SpecialMedia, which GetSpecialMedia and
            // SetSpecialMedia require.
            return ids;
        }

        // should only be called from persist closing which is from prc stopping
        internal void DisconnectFromPersist()
        {
            // After this, GetMediaFormats fails its assert, so no call that uses Persist or
            // AllFormats should follow.
            innerData.Value.Persist = null;
            innerData.Value.AllFormats = null;
        }

        /// <summary>
        /// Engine media are not added to the cache here; the method only completes the parameters,
        /// assigns an id and validates.
        /// </summary>
        internal void FixEngineMedia(Media media)
        {
            // complete the parameter list
            ProductSpecificConverter.CompleteParameters(media, innerData.Value.Server.DefaultMedia, innerData.Value.Server.DefaultMedia, innerData.Value.Server.MediaInternalParameterDetails);

            // assign id: above every catalogue id, and later catalogue ids above it
            media.Id = ++innerData.Value.MediaPackRepository.MpackHighestMediaId;
            // Example: MpackHighestMediaId 40 and MediaId 35 give media.Id 41 and raise MediaId to
            // 41, so the next committed media gets 42.
            innerData.Value.MediaId = Math.Max(innerData.Value.MediaId, media.Id);
            VerifyParameterOrder(media);
        }

        internal List<MediaFormat> GetMediaFormats(int minWidth, int maxWidth, int minLength, int maxLength)
        {
            Dus.Assert(innerData.Value.AllFormats != null, "AllFormats is null");

            // Both bounds are inclusive, so minWidth 100 and maxWidth 200 keep a format of width
            // 200 but not one of 201. The result is a new list, so callers can change it without
            // altering AllFormats.
            return new List<MediaFormat>(innerData.Value.AllFormats.FindAll(
                f => f.Width >= minWidth && f.Width <= maxWidth && f.Length >= minLength && f.Length <= maxLength));
        }

        internal Media GetSpecialMedia(SpecialMediaId id)
        {
            // An id that ConnectToPersist did not load fails this assert instead of throwing from
            // the dictionary.
            Dus.Assert(innerData.Value.SpecialMedia.ContainsKey(id), "This product does not support special media id: " + id);
            return innerData.Value.SpecialMedia[id];
        }

        internal void SetSpecialMedia(SpecialMediaId id, Media media)
        {
            Dus.Assert(innerData.Value.SpecialMedia.ContainsKey(id), "This product does not support special media id: " + id);

            // If the media's key matches a catalogue entry, the cached instance is used instead,
            // so the special media and the catalogue refer to the same object with its catalogue
            // id.
            var idx = innerData.Value.MediaList.FindIndex(m => m.HasEqualKey(media));
            if (idx != -1)
            {
                media = innerData.Value.MediaList[idx].Media;
            }
            else
            {
                // internal stuff
                VerifyParameterOrder(media);

                // When the catalogue is full, the media is still saved as special media but is not
                // added to the catalogue.
                if (innerData.Value.MediaList.Count < MaxNumberOfMedia)
                {
                    // CreateTransaction asserts Idle, so this path works only while no transaction
                    // is open on this storage.
                    activeObject.RunSynchronously(() =>
                    {
                        var t = CreateTransaction();
                        t.CommitMedia(new LocalMedia(media));
                        t.EndTransaction();
                    });
                }
            }

            // Both branches save to persistence first, then update the dictionary, then tell the
            // server.
            innerData.Value.Persist.SetSpecialMedia(id, media);
            innerData.Value.SpecialMedia[id] = media;
            innerData.Value.Server.UpdateSpecialMedia(id);
        }

        internal List<Media> GetMedia()
        {
            // Returned in catalogue order, with each media passed through PerformDirtyHackTrident.
            return innerData.Value.MediaList.Select(localMedia => ProductSpecificConverter.PerformDirtyHackTrident(localMedia.Media))
                .ToList();
        }

        internal List<string> GetInUseMediaFamilies()
        {
            // Entries with no ProductSpecificParameters or no family are skipped. Duplicates stay,
            // so a family used by three media appears three times.
            return innerData.Value.MediaList.Select(localMedia => localMedia.Media.ProductSpecificParameters?.MediaFamily)
                .Where(mediaFamily => mediaFamily != null).ToList();
        }

        internal Iterator CreateIterator()
        {
            // Iteration is only allowed outside a transaction. The iterator gets its own entries:
            // read-only copies of the current list, so nothing it leaves uncommitted stays here.
            Dus.Assert(innerData.Value.State == State.Idle, "Not idle");
            var it = new Iterator(this, innerData.Value.Server);
            innerData.Value.MediaList.ForEach(m => it.AddMedia(new LocalMedia(m.Id, m.Media)));
            return it;
        }

        internal Transaction CreateTransaction()
        {
            Dus.Trace2();
            Dus.Assert(innerData.Value.State == State.Idle, "Not idle");
            // A second CreateTransaction before EndTransaction fails the Idle assert.
            innerData.Value.State = State.Transacting;

            // Clearing here keeps EndTransaction's report limited to this transaction's changes.
            innerData.Value.AddedMediaInThisTransaction.Clear();
            innerData.Value.ChangedMediaInThisTransaction.Clear();
            innerData.Value.DeletedMediaInThisTransaction.Clear();
            innerData.Value.MovedMediaInThisTransaction.Clear();

            return new Transaction(this);
        }

        /// <summary>
        /// Chooses between discarding, adding and updating. Only the add and update paths write to
        /// persistence and mark the state Updated.
        /// </summary>
        internal void CommitMedia(LocalMedia media)
        {
            var state = innerData.Value.State;
            var mediaId = media.Id;
            var mediaToString = ToString(media.Media);

            // Updated is accepted too, because an earlier change in the same transaction has
            // already moved the state there.
            Dus.Assert(state == State.Transacting || state == State.Updated, "commitMedia must be called in a transaction, " + mediaToString);
            Dus.Assert(!media.ReadOnly, "Media is readonly [id="+mediaId+"]");

            // The key clash is checked first, so even a new media with Id 0 is dropped when
            // another entry has an equal key.
            if (!HasUniqueKey(media))
            {
                Dus.Trace2("Discarding commit new/update media (key exists), " + mediaToString);
            }
            else if (mediaId == 0)
            {
                // Example: MediaId 7 gives id 8, and AddCachedMedia then raises MediaId to 8.
                mediaId = innerData.Value.MediaId + 1;

                var localMedia = media.Media;
                Dus.Trace2("Commit new media, " + mediaToString);
                var addedMedia = AddCachedMedia(mediaId, localMedia);
                // The added-media list keeps the result of PerformDirtyHackTrident, while
                // persistence receives the media as the caller committed it.
                addedMedia = ProductSpecificConverter.PerformDirtyHackTrident(addedMedia);
                innerData.Value.Persist.AddMedia(mediaId, localMedia);
                innerData.Value.AddedMediaInThisTransaction.Add(addedMedia);
                UpdateCatalog();
            }
            else if (!innerData.Value.MediaById.ContainsKey(mediaId))
            {
                // A non-zero id that is no longer in MediaById means the media was removed from
                // the cache, so the update is dropped rather than adding it again.
                Dus.Trace2("Discarding commit media update (media was removed), " + mediaToString);
            }
            else
            {
                var localMedia = media.Media;
                Dus.Trace2("Commit media update, " + mediaToString);
                // UpdateCachedMedia keeps the entry at its position in MediaList.
                var changedMedia = UpdateCachedMedia(mediaId, localMedia);
                changedMedia = ProductSpecificConverter.PerformDirtyHackTrident(changedMedia);
                innerData.Value.Persist.UpdateMedia(mediaId, localMedia);
                innerData.Value.ChangedMediaInThisTransaction.Add(changedMedia);
                UpdateCatalog();
            }
        }

        internal void RemoveMedia(LocalMedia media)
        {
            var state = innerData.Value.State;
            var mediaId = media.Id;
            var mediaToString = ToString(media.Media);

            Dus.Assert(state == State.Transacting || state == State.Updated, "removeMedia must be called in a transaction, " + mediaToString);

            // Removal is keyed by id only; an unknown id is logged and ignored, so a second
            // removal of the same media has no further effect.
            if (!innerData.Value.MediaById.ContainsKey(mediaId))
            {
                Dus.Trace2("Discarding commit remove media (media already removed), " + mediaToString);
            }
            else
            {
                Dus.Trace2("Commit remove media, " + mediaToString);
                // The cache is updated first, then persistence, then the deleted id is recorded
                // and the state is marked Updated.
                RemoveCachedMedia(media);
                innerData.Value.Persist.RemoveMedia(mediaId);
                innerData.Value.DeletedMediaInThisTransaction.Add(mediaId);
                UpdateCatalog();
            }
        }

        internal void MoveMedia(LocalMedia media)
        {
            var state = innerData.Value.State;
            var mediaId = media.Id;
            var moveDelta = media.MoveDelta;
            var mediaToString = ToString(media.Media);

            Dus.Assert(state == State.Transacting || state == State.Updated, "moveMedia must be called in a transaction, " + mediaToString);

            if (!innerData.Value.MediaById.ContainsKey(mediaId))
            {
                Dus.Trace2("Discarding commit move media (media was removed), " + mediaToString);
            }
            else if (((moveDelta) % innerData.Value.MediaList.Count) == 0)
            {
                Dus.Trace2("Discarding commit move media (media was moved zero places), " + mediaToString);
            }
            else
            {
                Dus.Trace2("Commit move media, " + mediaToString);
                var newPosition = MoveCachedMedia(media);

                var movedMedia = new MovedMedia { MovedMediaId = mediaId, NewPosition = newPosition };
                innerData.Value.MovedMediaInThisTransaction.Add(movedMedia);

                // Persistence is cleared and rewritten from MediaList so that its stored order
                // matches the new cache order; ids stay the same.
                innerData.Value.Persist.Clear();
                innerData.Value.MediaList.ForEach(m => innerData.Value.Persist.AddMedia(m.Id, m.Media));
                UpdateCatalog();
            }
        }

        internal void Clear()
        {
            var state = innerData.Value.State;
            Dus.Assert(state == State.Transacting || state == State.Updated, "clear must be called in a transaction");

            // Ids are recorded before the cache is emptied, because afterwards there is nothing
            // left to read them from.
            innerData.Value.MediaList.ForEach(m => innerData.Value.DeletedMediaInThisTransaction.Add(m.Id));

            ClearMediaCache();

            innerData.Value.Persist.Clear();
            // Only the cache and persistence are emptied; MediaId is kept, so media added later
            // get ids above the cleared ones.
            UpdateCatalog();
        }

        internal void RevertToDefault()
        {
            var state = innerData.Value.State;
            Dus.Assert(state == State.Transacting || state == State.Updated, "revertToDefault must be called in a transaction");

            innerData.Value.MediaList.ForEach(m => innerData.Value.DeletedMediaInThisTransaction.Add(m.Id));

            ClearMediaCache();

            // Factory defaults are read from persistence once and kept for later reverts. The list
            // must exist before InitializeMedia runs, because InitializeMedia appends to it.
            if (innerData.Value.FactoryDefaultMediaList == null)
            {
                innerData.Value.FactoryDefaultMediaList = new List<Media>();
                InitializeMedia(MediaType.FactoryDefault, innerData.Value.Persist.GetFactoryDefaultMedia());
            }
            // Each default gets the next free id, because AddCachedMedia raises MediaId after
            // every add. Example: MediaId 12 and three defaults give ids 13, 14 and 15.
            innerData.Value.FactoryDefaultMediaList.ForEach(m => AddCachedMedia(innerData.Value.MediaId + 1, m));

            innerData.Value.Persist.Clear();
            // The cache now holds only the defaults, so persistence is rebuilt from it and every
            // entry is reported as added.
            innerData.Value.MediaList.ForEach(m => innerData.Value.Persist.AddMedia(m.Id, m.Media));
            innerData.Value.MediaList.ForEach(m => innerData.Value.AddedMediaInThisTransaction.Add(ProductSpecificConverter.PerformDirtyHackTrident(m.Media)));
            UpdateCatalog();
        }

        internal CommitResult EndTransaction()
        {
            var state = innerData.Value.State;
            Dus.Assert(state == State.Transacting || state == State.Updated, "endTransaction must be called in a transaction");

            // Used in older protocol versions.
            var result = CommitResult.CR_SUCCESS_IMMEDIATE;

            // Used in newer protocol versions.
            var addedMedia = new List<Media>(innerData.Value.AddedMediaInThisTransaction);
            // Copies are handed to the server, so a later CreateTransaction clearing the lists
            // does not empty what the server received.
            var changedMedia = new List<Media>(innerData.Value.ChangedMediaInThisTransaction);
            var deletedMedia = new List<int>(innerData.Value.DeletedMediaInThisTransaction);
            var movedMedia = new List<MovedMedia>(innerData.Value.MovedMediaInThisTransaction);

            // A transaction in which nothing changed stays Transacting, so the server is not
            // called and the immediate result is returned.
            if (state == State.Updated)
            {
                innerData.Value.Server.UpdateCatalog(GetInUseMediaFamilies(), addedMedia, changedMedia, deletedMedia, movedMedia);
                result = CommitResult.CR_SUCCESS_POST_INSTALLATION;
            }


            innerData.Value.State = State.Idle;
            return result;
        }

        //__ Private

        private void UpdateCatalog()
        {
            // Only records that the transaction changed something; the server is notified later,
            // in EndTransaction.
            var state = innerData.Value.State;
            Dus.Assert(state != State.Created, "updateCatalog can only be called if the media cache is filled.");
            Dus.Assert(state != State.Idle, "updateCatalog should only be (indirectly) called from a transaction.");

            innerData.Value.State = State.Updated;
        }

        private void ClearMediaCache()
        {
            innerData.Value.MediaById.Clear();
            innerData.Value.MediaList.Clear();
        }

        /// <summary>
        /// True when no other entry has an equal key. The entry with the same id is skipped, so an
        /// update does not clash with its own earlier version. An empty catalogue gives true.
        /// </summary>
        private bool HasUniqueKey(LocalMedia media) =>
            innerData.Value.MediaList.TrueForAll(m => media.Id == m.Id || !media.HasEqualKey(m));

        /// <summary>
        /// True when each visible adjustment parameter equals its default, compared after ToLower.
        /// Invisible ones are ignored, and an empty list gives true. A key missing from
        /// MediaInternalParameterDetails throws from the dictionary indexer.
        /// </summary>
        private bool HasDefaultAdjustments(Media media) =>
            media.AdjustmentParameters.TrueForAll(p =>
                !innerData.Value.Server.MediaInternalParameterDetails[p.Key].ParameterDetail.Visible
                || innerData.Value.Server.MediaInternalParameterDetails[p.Key].ParameterDetail.Defaultvalue.ToLower() == p.Value.ToLower());

        /// <summary>
        /// True as soon as any generic, media or adjustment parameter has IsDefined false.
        /// </summary>
        private static bool HasUndefinedParameters(Media media)
        {
            var parameters = new List<Parameter>();
            parameters.AddRange(media.GenericParameters);
            parameters.AddRange(media.MediaParameters);
            parameters.AddRange(media.AdjustmentParameters);
            return parameters.Exists(p => !p.IsDefined);
        }

        private Media AddCachedMedia(int id, Media media)
        {
            // The flags and the id are set on the new Media built here, not on the caller's
            // object.
            var copiedMedia = new Media(media);

            copiedMedia.HasDefaultAdjustments = HasDefaultAdjustments(copiedMedia);
            copiedMedia.HasUndefinedParameters = HasUndefinedParameters(copiedMedia);

            // MediaId only grows, so caching a lower id, as InitializeMedia may do for stored
            // media, does not lower it. Example: with MediaId 20, adding id 5 keeps MediaId at 20.
            if (innerData.Value.MediaId < id)
            {
                innerData.Value.MediaId = id;
            }
            // Engine and pack media count their ids on from the highest catalogue id.
            innerData.Value.MediaPackRepository.MpackHighestMediaId = Math.Max(innerData.Value.MediaPackRepository.MpackHighestMediaId, id);

            copiedMedia.Id = id;
            VerifyParameterOrder(copiedMedia);

            // The same LocalMedia is appended to the end of MediaList and indexed in MediaById.
            var localMedia = new LocalMedia(id, copiedMedia);
            innerData.Value.MediaList.Add(localMedia);
            innerData.Value.MediaById[id] = localMedia;

            return localMedia.Media;
        }

        private void RemoveCachedMedia(LocalMedia media)
        {
            // The iterator holds copies, so the cached entry is found by id.
            innerData.Value.MediaList.Remove(innerData.Value.MediaById[media.Id]);
            // The id leaves MediaById only after the list entry has been found through it.
            innerData.Value.MediaById.Remove(media.Id);
        }

        private int MoveCachedMedia(LocalMedia media)
        {
            // MoveDelta counts places toward the front, so it is subtracted from the current index
            // and wrapped with %. Example: 5 media, index 1, MoveDelta 3 gives (1 - 3) % 5 = -2,
            // and since C# % keeps the sign of the dividend, the next step adds 5 to make it 3.
            // The iterator holds copies, so the cached entry is found by id.
            var cached = innerData.Value.MediaById[media.Id];
            var targetPosition = (innerData.Value.MediaList.IndexOf(cached) - media.MoveDelta) % innerData.Value.MediaList.Count;
            if (targetPosition < 0)
            {
                targetPosition += innerData.Value.MediaList.Count;
            }
            // targetPosition is at most Count - 1, which after the Remove equals the shorter
            // list's length, so the Insert stays within range.
            innerData.Value.MediaList.Remove(cached);
            innerData.Value.MediaList.Insert(targetPosition, cached);
            // Resetting MoveDelta on the caller's entry means a repeated MoveMedia with the same
            // entry is discarded as a zero move.
            media.MoveDelta = 0;
            // The returned index becomes MovedMedia.NewPosition in the transaction report.
            return targetPosition;
        }

        private Media UpdateCachedMedia(int id, Media media)
        {
            // Parameters are reordered and normalised before the flags are computed, so the flags
            // see the stored values.
            var copiedMedia = new Media(media) {Id = id};
            VerifyParameterOrder(copiedMedia);
            copiedMedia.HasDefaultAdjustments = HasDefaultAdjustments(copiedMedia);
            copiedMedia.HasUndefinedParameters = HasUndefinedParameters(copiedMedia);

            var oldMedia = innerData.Value.MediaById[id];
            var newMedia = new LocalMedia(id, copiedMedia);

            // LogMediaEdit receives the old and new instances before the cache switches over to
            // the new one.
            innerData.Value.Server.LogMediaEdit(oldMedia.Media, newMedia.Media);

            innerData.Value.MediaById[id] = newMedia;
            // Replacing the entry at the old index keeps the media's place in the catalogue order.
            innerData.Value.MediaList[innerData.Value.MediaList.IndexOf(oldMedia)] = newMedia;

            return newMedia.Media;
        }

        private void InitializeMedia(MediaType mediaType, IEnumerable<Media> media)
        {
            foreach (var med in media)
            {
                InitializeMedia(mediaType, med);
            }
        }

        /// <summary>
        /// Checks a media loaded from persistence against the server's default media and may
        /// replace its family value. It then either caches the media (Normal) or keeps it for
        /// RevertToDefault (FactoryDefault).
        /// </summary>
        public void InitializeMedia(MediaType mediaType, Media media)
        {
            var id = media.Id;
            var mediaToString = ToString(media);

            Dus.Trace2(mediaToString);

            // verify media against config...
            var defaultMedia = innerData.Value.Server.DefaultMedia;

            // Check that the number of parameters is the same as for the default media....
            Dus.Assert(media.GenericParameters.Count == defaultMedia.GenericParameters.Count, $"Number of generic parameters in media {mediaToString} ({media.GenericParameters.Count}) does not match number of generic parameters in default media ({defaultMedia.GenericParameters.Count}).");
            Dus.Assert(media.MediaParameters.Count == defaultMedia.MediaParameters.Count, $"Number of media parameters in media {mediaToString} ({media.MediaParameters.Count}) does not match number of media parameters in default media ({defaultMedia.MediaParameters.Count}).");
            Dus.Assert(media.AdjustmentParameters.Count == defaultMedia.AdjustmentParameters.Count, $"Number of adjustment parameters in media {mediaToString} ({media.AdjustmentParameters.Count}) does not match number of adjustment parameters in default media ({defaultMedia.AdjustmentParameters.Count}).");

            // Stored ids are kept as they are, so two stored media with the same id fail this
            // assert.
            Dus.Assert(!innerData.Value.MediaById.ContainsKey(id), "Media is already in the catalog, " + mediaToString);

            // overriding the family name of the media
            if (innerData.Value.Server.MediaInternalParameterDetails.ContainsKey("media_family"))
            {
                var internalFamilyParameterDetails = innerData.Value.Server.MediaInternalParameterDetails["media_family"];
                // ParamType selects which of the three lists holds the "media_family" parameter,
                // and the same choice is made for the default media below.
                var parameters = internalFamilyParameterDetails.ParamType == ParamType.Generic
                    ? media.GenericParameters
                    : internalFamilyParameterDetails.ParamType == ParamType.Media
                        ? media.MediaParameters
                        : media.AdjustmentParameters;
                var familyParameter = parameters.Find(prm => prm.Key == internalFamilyParameterDetails.ParameterDetail.Key);
                // A family value not among the server's MediaFamilyNames is replaced with the
                // default media's value. A media with no family parameter is left unchanged.
                if (familyParameter != null && !innerData.Value.Server.MediaFamilyNames.Contains(familyParameter.Value))
                {
                    Dus.Trace3("Overriding media family name");
                    var defaultFamilyParameter = (internalFamilyParameterDetails.ParamType == ParamType.Generic
                        ? defaultMedia.GenericParameters
                        : internalFamilyParameterDetails.ParamType == ParamType.Media
                            ? defaultMedia.MediaParameters
                            : defaultMedia.AdjustmentParameters).Find(prm => prm.Key == familyParameter.Key);
                    if (defaultFamilyParameter != null)
                    {
                        familyParameter.Value = defaultFamilyParameter.Value;
                        // The replaced value counts as defined unless the parameter is marked
                        // Critical, so HasUndefinedParameters later flags media whose critical
                        // family had to be replaced.
                        familyParameter.IsDefined = !innerData.Value.Server.MediaInternalParameterDetails[familyParameter.Key].ParameterDetail.Critical;
                        switch (internalFamilyParameterDetails.ParamType)
                        {
                            case ParamType.Generic:
                                media.GenericParameters = parameters;
                                break;
                            case ParamType.Media:
                                media.MediaParameters = parameters;
                                break;
                            case ParamType.Adjust:
                                media.AdjustmentParameters = parameters;
                                break;
                            default:
                                Dus.Fatal("Invalid paramtype: " + internalFamilyParameterDetails.ParamType);
                                break;
                        }
                    }
                }
            }

            // Both fill steps run after any family override, on the media as it will be kept.
            ProductSpecificConverter.FillGenerics(media);
            ProductSpecificConverter.FillProductSpecificStruct(media);

            if (mediaType == MediaType.Normal)
            {
                // AddCachedMedia reorders and validates the parameters. Factory defaults are only
                // validated later, when RevertToDefault adds them through AddCachedMedia.
                AddCachedMedia(id, media);
            }
            else if (mediaType == MediaType.FactoryDefault)
            {
                innerData.Value.FactoryDefaultMediaList.Add(media);
            }
            else
            {
                Dus.Fatal("Unknown media type: " + mediaType);
            }
        }

        public string GetDefaultValueForDependantParameter(string key, string defaultvalue, List<Parameter> mediaParameters)
        {
            return ProductSpecificConverter.getDefaultValueForDependantParameter(key, defaultvalue, mediaParameters);
        }

        /// <summary>
        /// Validates each parameter against MediaInternalParameterDetails, then rebuilds the three
        /// lists sorted by each key's Order. SortedList.Add throws ArgumentException if two
        /// parameters in one list share an Order value.
        /// </summary>
        private void VerifyParameterOrder(Media m)
        {
            var ipds = innerData.Value.Server.MediaInternalParameterDetails;
            var genericParameters = new SortedList<int, Parameter>();
            var mediaParameters = new SortedList<int, Parameter>();
            var adjustmentParameters = new SortedList<int, Parameter>();

            // Checks that the key is known and belongs to the list it was found in, then checks
            // the value against the parameter's type.
            void AddParameter(Parameter param, ParamType paramType)
            {
                Dus.Assert(ipds.ContainsKey(param.Key), "ParameterKey does not exist: " + param.Key);
                var details = ipds[param.Key];
                Dus.Assert(details.ParamType == paramType, "Parameter [" + param.Key + "] has wrong type [" + paramType + "] instead of [" + details.ParamType + "]");
                switch (details.ParameterDetail.ParameterType)
                {
                    case ParameterType.Boolean:
                        try
                        {
                            // bool.Parse ignores letter case, so "TRUE" is stored back as "true".
                            bool b = bool.Parse(param.Value);
                            param.Value = b.ToString().ToLower();
                        }
                        catch (Exception x)
                        {
                            Dus.NonFatalException(x);
                            Dus.Fatal("Parameter [" + param.Key + "] has no boolean value [" + param.Value + "]");
                        }
                        break;
                    case ParameterType.Enum:
                        Dus.Assert(details.ParameterDetail.EnumValues.Contains(param.Value), "Parameter [" + param.Key + "] has invalid value [" + param.Value + "]");
                        break;
                    case ParameterType.Integer:
                        // Integer values are only checked, never rewritten; String values are not
                        // checked at all.
                        if (!int.TryParse(param.Value, out _))
                        {
                            Dus.Fatal("Parameter [" + param.Key + "] has no integer value [" + param.Value + "]");
                        }
                        break;
                    case ParameterType.String:
                        break;
                    default:
                        Dus.Fatal("Unknown parameter type: " + details.ParameterDetail.ParameterType);
                        break;
                }
            }

            // Example: parameters whose keys have Order 3, 1 and 2 come out in the order 1, 2, 3.
            m.GenericParameters.ForEach(p => { AddParameter(p, ParamType.Generic); genericParameters.Add(ipds[p.Key].Order, p); });
            m.MediaParameters.ForEach(p => { AddParameter(p, ParamType.Media); mediaParameters.Add(ipds[p.Key].Order, p); });
            m.AdjustmentParameters.ForEach(p => { AddParameter(p, ParamType.Adjust); adjustmentParameters.Add(ipds[p.Key].Order, p); });

            // The lists are replaced by new ones, so a reference to an old list still sees the old
            // order.
            m.GenericParameters = new List<Parameter>(genericParameters.Values);
            m.MediaParameters = new List<Parameter>(mediaParameters.Values);
            m.AdjustmentParameters = new List<Parameter>(adjustmentParameters.Values);
        }

        private string ToString(Media media)
        {
            // Log text carries the id and the generic parameters only, in the form "Media [id=n]
            // [key=value]".
            var s = "Media [id=" + media.Id + "]";
            media.GenericParameters.ForEach(p => s += " [" + p.Key + "=" + p.Value + "]");
            return s;
        }
    }
}
