using System;
using System.Collections.Generic;
using Ixvera.IFace.Mcat;
using Dus = Ixvera.Proglibs.Dus.Dus;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Walks the media list from the end towards index 0; index starts one past the last entry, so
    /// the first NextMedia lands on the last element. Changes are buffered and written in one
    /// transaction by Commit.
    /// </summary>
    class Iterator : IMediaIterator
    {
        #region fields

        /// <summary>
        /// Upper bound on entries the storage may hold after a commit; checked only against the
        /// count of new entries.
        /// </summary>
        private const int maxNumberOfMedia = Storage.MaxNumberOfMedia;

        private readonly Storage storage;
        private readonly McatServer server;

        private readonly List<LocalMedia> mediaList = new List<LocalMedia>();
        /// <summary>
        /// Entries to delete from storage at commit; stays empty after Clear, because the
        /// transaction then clears the whole storage instead.
        /// </summary>
        private readonly List<LocalMedia> removed = new List<LocalMedia>();

        private MediaQuery query;

        private bool isCommitted;
        private bool isCleared;
        private bool error;

        private int index;
        /// <summary>
        /// Net count of inserted entries, compared with free storage space at commit. EraseMedia
        /// decrements it for any erased entry, so it can go below zero.
        /// </summary>
        private int numberOfNewEntries;
        #endregion

        #region properties
        LocalMedia CurrentMedia
        {
            get
            {
                Dus.Assert(index >= 0 && index < mediaList.Count, "Iterator is not pointing at a media.");
                return mediaList[index];
            }
            set
            {
                Dus.Assert(index >= 0 && index < mediaList.Count, "Iterator is not pointing at a media.");
                mediaList[index] = value;
            }
        }
        #endregion

        #region constructors

        internal Iterator(Storage storage, McatServer server)
        {
            this.storage = storage;
            this.server = server;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Steps index down until an entry matches the query or index reaches 0. Returns false at
        /// the start of the list and leaves index at 0, so further calls stay false.
        /// </summary>
        private bool NextMediaInternal()
        {
            var result = false;
            while (!result && index > 0)
            {
                index--;
                result = query == null || CurrentMedia.QueryMedia(query);
            }
            return result;
        }

        #endregion

        #region internal methods

        internal int MaxNumberOfMedia => maxNumberOfMedia;
        internal int NumberOfMedia => mediaList.Count;

        /// <summary>
        /// Inserts at the cursor position when no entry has the same key. Otherwise it only swaps
        /// the matching entry for a writable copy, so that entry is written at commit, and the
        /// cursor is restored afterwards.
        /// </summary>
        internal void AddMediaIfNotExists(Media media)
        {
            Dus.Assert(!isCommitted, "Iterator is already committed.");
            var index = mediaList.FindIndex(m => m.HasEqualKey(media));
            if (index == -1)
            {
                var newMedia = new LocalMedia(media);
                mediaList.Insert(this.index, newMedia);
                ++numberOfNewEntries;
            }
            else
            {
                var currentIndex = this.index;
                this.index = index;
                CurrentMedia = CurrentMedia.GetWriteAccess();
                this.index = currentIndex;
            }
        }

        /// <summary>
        /// Storage entries are added at the front, so after loading, index equals Count, the start
        /// position for the backward walk.
        /// </summary>
        internal void AddMedia(LocalMedia media)
        {
            mediaList.Insert(0, media);
            index = mediaList.Count;
        }

        internal bool GetNextMediaInternal(out Media media)
        {
            Dus.Assert(!isCommitted, "Iterator is already committed.");

            if (NextMediaInternal())
            {
                media = CurrentMedia.Media;
                return true;
            }

            media = new Media();
            return false;
        }

        internal void UpdateMediaInternal(Media media)
        {
            Dus.Assert(!isCommitted, "Iterator is already committed.");

            // Complete new media with missing or faulty media internal parameters
            ProductSpecificConverter.CompleteParameters(media, CurrentMedia.Media, server.DefaultMedia, server.MediaInternalParameterDetails);

            if (!CurrentMedia.HasEqualKey(media))
            {
                // A key change that collides with another entry is allowed only when both carry
                // the same Id; the other entry is then dropped and the current one takes its
                // place.
                var index = mediaList.FindIndex(m => m.HasEqualKey(media));
                Dus.Assert(index != this.index, "Media should have different identifying attributes.");
                if (index != -1)
                {
                    if (mediaList[index].Id != media.Id)
                    {
                        // Found MediaId is unique in repository, modified media does not fit in one of current media.
                        error = true;
                        Dus.Trace2("Existing media item with same media ID's");
                    }
                    else
                    {
                        if (!isCleared) removed.Add(mediaList[index]);
                        mediaList.RemoveAt(index);
                        // Removing an entry below the cursor shifts the current entry down by one,
                        // so the cursor follows it.
                        if (index < this.index) --this.index;
                    }
                }
            }
            // Read-only storage entries are copied before the new values are set, so the change is
            // committed rather than skipped.
            CurrentMedia = CurrentMedia.GetWriteAccess();
            CurrentMedia.Media = media;
        }


        internal void Reset()
        {
            index = mediaList.Count;
            error = false;
        }
        #endregion

        #region IMediaIterator implementation

        public void AddMedia(Media media)
        {
            Dus.Assert(!isCommitted, "Iterator is already committed.");

            // Handles the defect 647109/647643 dirty hack for Trident version.
            // A media will be created in the shared memory having the same size
            // as the paper from which the tab or insert will be generated with the same name, 
            // media ID, cycle length, total punch stock amount.
            var m = ProductSpecificConverter.UndoDirtyHackTrident(media, media);

            // Complete new media with missing or faulty media internal parameters
            ProductSpecificConverter.CompleteParameters(m, server.DefaultMedia, server.DefaultMedia, server.MediaInternalParameterDetails);

            // Duplicate keys are refused; the error flag makes the next commit fail until Reset or
            // Clear.
            if (mediaList.FindIndex(m2 => m2.HasEqualKey(m)) == -1)
            {
                var newMedia = new LocalMedia(m);
                mediaList.Insert(index, newMedia);
                ++numberOfNewEntries;
            }
            else
            {
                // Found MediaId is unique in repository, added media does not fit in one of current media.
                error = true;
                Dus.Trace2("Existing media item with same media ID's");
            }
        }

        public void Clear()
        {
            Dus.Assert(!isCommitted, "Iterator is already committed.");

            // Cursor is 0 after clearing, so entries added afterwards are inserted at the front
            // and NextMedia returns false until Reset.
            mediaList.Clear();
            numberOfNewEntries = 0;
            removed.Clear();
            isCleared = true;
            index = 0;
            error = false;
        }

        internal CommitResult ScheduledCommit()
        {
            Dus.Trace2("");
            Dus.Assert(!isCommitted, "Iterator is already committed.");
            CommitResult result;

            // An empty list also fails, so a cleared iterator cannot empty the storage.
            if (!error && mediaList.Count > 0)
            {
                // Free space is taken from the storage count before this commit changes it: the
                // erased entries are already subtracted from numberOfNewEntries, and a cleared
                // iterator starts from an empty storage.
                var freeSpace = maxNumberOfMedia - (isCleared ? 0 : storage.NumberOfMedia);
                var transaction = storage.CreateTransaction();
                if (numberOfNewEntries <= freeSpace)
                {
                    if (isCleared)
                    {
                        Dus.Assert(removed.Count == 0, "A cleared iterator should not keep removed media.");
                        transaction.Clear();
                    }
                    else
                    {
                        removed.ForEach(m => transaction.RemoveMedia(m));
                    }

                    // The list is held in reverse of the storage order; reversing restores the
                    // storage order before writing and moving entries.
                    mediaList.Reverse();
                    mediaList.ForEach(m =>
                    {
                        if (!m.ReadOnly) transaction.CommitMedia(m);
                        if (m.MoveDelta != 0) transaction.MoveMedia(m);
                    });
                    result = transaction.EndTransaction();
                }
                else
                {
                    result = CommitResult.FAIL;
                    Dus.Trace2($"Iterator can't commit {numberOfNewEntries} new media entries to the catalogue. This commit will be ignored entirely!");
                    // The transaction is still ended so it is not left open; nothing was changed
                    // in it.
                    transaction.EndTransaction();
                }

                // Once committed, the iterator is spent: every public operation asserts against
                // further use.
                isCommitted = true;
                mediaList.Clear();
                numberOfNewEntries = 0;
                removed.Clear();
                index = 0;
            }
            else
            {
                result = CommitResult.FAIL;
                Dus.Trace2("Can't commit iterator with error, or empty media list.");
            }
            return result;
        }

        public CommitResult Commit()
        {
            // Runs the commit on the server's active object thread and blocks until it returns.
            return server.ActiveObject.RunSynchronously(ScheduledCommit);
        }

        public void EraseMedia()
        {
            Dus.Assert(!isCommitted, "Iterator is already committed.");

            // Deletions after Clear need no recording, since the storage is cleared entirely
            // anyway.
            if (!isCleared) removed.Add(CurrentMedia);
            mediaList.RemoveAt(index);
            --numberOfNewEntries;
        }

        public Media GetMedia()
        {
            Dus.Assert(!isCommitted, "Iterator is already committed.");

            return ProductSpecificConverter.PerformDirtyHackTrident(CurrentMedia.Media);
        }

        public bool GetNextMedia(out Media media)
        {
            var result = GetNextMediaInternal(out var tMedia);
            media = ProductSpecificConverter.PerformDirtyHackTrident(tMedia);
            return result;
        }

        public void MoveMedia(Direction direction)
        {
            Dus.Assert(!isCommitted, "Already committed");
            // Only the net offset is kept; moves in opposite directions cancel each other out and
            // cause no move at commit. The storage counts MoveDelta toward the front, so BEFORE is +1.
            CurrentMedia.MoveDelta += (direction == Direction.BEFORE) ? +1 : -1;
        }

        public bool NextMedia()
        {
            Dus.Assert(!isCommitted, "Already committed");

            return NextMediaInternal();
        }

        public void SetMediaQuery(MediaQuery query)
        {
            Dus.Assert(!isCommitted, "Already committed");
            this.query = query;
        }

        public void UpdateMedia(Media media)
        {
            // Handles the dirty hack for Trident. This hack contains that the
            // paper sizes in the Shared Memory can differ from the real sizes
            // of a paper in the database. Now it is only necessary that
            // one of the current width / length
            // combination is the internal representation of the real width /
            // length. Therefore specific information specified by the real
            // width / length is passed separately.
            // Then media with the same name but different width / length
            // combination than the current real media width / length can differ from the current media size or.
            // One exception is for media having the same name and being tabs
            // and/or inserts in which the width / length will be checked on being
            // plus/minus one.
            // When changing the title of the current real media to the
            // title of a media in the mediaList the size is adjusted for media
            // size that does not fit the dirty hack.
            UpdateMediaInternal(ProductSpecificConverter.UndoDirtyHackTrident(media, CurrentMedia.Media));
        }

        #endregion
    }
}
