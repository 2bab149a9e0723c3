/*
 * Wraps a catalogue media record with an Id, a pending move offset and a read-only flag. Entries
 * built with an Id start read-only and must go through GetWriteAccess before they are changed,
 * which yields a writable object that keeps the Id and MoveDelta. HasEqualKey decides whether two
 * records are the same entry, and QueryMedia filters entries against a query.
 */
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2
{
    public class LocalMedia
    {
        internal int Id { get; }
        internal Media Media { get; set; }
        internal int MoveDelta { get; set; }
        internal bool ReadOnly { get; }

        /// <summary>
        /// Used for new entries: Id stays 0 and ReadOnly is false, so the entry is writable at
        /// once.
        /// </summary>
        internal LocalMedia(Media media)
        {
            Media = new Media(media);
        }

        /// <summary>
        /// Entries made with an Id are read-only until GetWriteAccess replaces them.
        /// </summary>
        internal LocalMedia(int id, Media media)
        {
            Id = id;
            Media = new Media(media);
            ReadOnly = true;
        }

        /// <summary>
        /// Writable copy of a storage entry: the Id and a move already made are kept, so the commit
        /// updates and moves that entry; ReadOnly is false.
        /// </summary>
        private LocalMedia(LocalMedia media)
        {
            Id = media.Id;
            MoveDelta = media.MoveDelta;
            Media = new Media(media.Media);
        }

        /// <summary>
        /// All ten fields must match; two media differing only in Width, for example, count as
        /// different entries.
        /// </summary>
        internal bool HasEqualKey(Media m)
        {
            return Media.Name == m.Name
                && Media.Type == m.Type
                && Media.IsTab == m.IsTab
                && Media.IsInsert == m.IsInsert
                && Media.Width == m.Width
                && Media.Length == m.Length
                && Media.Weight == m.Weight
                && Media.ColorName == m.ColorName
                && Media.PunchCount == m.PunchCount
                && Media.CycleLength == m.CycleLength;
        }

        internal bool HasEqualKey(LocalMedia other)
        {
            return HasEqualKey(other.Media);
        }

        /// <summary>
        /// A criterion is checked only when its Has flag is set, so an empty query matches every
        /// media; bounds are inclusive, so Width 210 passes MinWidth 210.
        /// </summary>
        internal bool QueryMedia(MediaQuery query)
        {
            if (query.HasName && Media.Name != query.Name) return false;
            if (query.HasType && Media.Type != query.Type) return false;
            if (query.HasIsTab && Media.IsTab != query.IsTab) return false;
            if (query.HasIsInsert && Media.IsInsert != query.IsInsert) return false;
            if (query.HasMinWidth && !(Media.Width >= query.MinWidth)) return false;
            if (query.HasMaxWidth && !(Media.Width <= query.MaxWidth)) return false;
            if (query.HasMinLength && !(Media.Length >= query.MinLength)) return false;
            if (query.HasMaxLength && !(Media.Length <= query.MaxLength)) return false;
            if (query.HasMinWeight && !(Media.Weight >= query.MinWeight)) return false;
            if (query.HasMaxWeight && !(Media.Weight <= query.MaxWeight)) return false;
            if (query.HasColorName && Media.ColorName != query.ColorName) return false;
            if (query.HasPunchCount && Media.PunchCount != query.PunchCount) return false;
            if (query.HasCycleLength && Media.CycleLength != query.CycleLength) return false;

            return true;
        }

        /// <summary>
        /// A writable entry returns itself, so repeated calls create no extra objects; the caller
        /// must store the result in place of the read-only original.
        /// </summary>
        internal LocalMedia GetWriteAccess()
        {
            return ReadOnly ? new LocalMedia(this) : this;
        }
    }
}
