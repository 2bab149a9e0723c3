// Stand-in for the colour-management server (Colori): one CM set, written from its callers in
// MCat2 (PrintModeService, MediaFamilyController, Extensions), not from the real product.
using System;
using System.Collections.Generic;

namespace Ixvera.IFace.Colori
{
    /// <summary>
    /// One CM set held by <see cref="ColorServer"/>. Every change is saved by the owner; a set
    /// that was removed from the server can still be changed but is no longer saved.
    /// </summary>
    internal sealed class CMSet : ICMSet
    {
        /// <summary>State of one halftone and sheet side.</summary>
        internal sealed class SideState
        {
            public CMYKCurves Curves;
            public DateTime? Date;
            public bool Target;
            public bool IsEmpty => Curves == null && Date == null && !Target;
        }

        readonly ColorServer owner;
        internal readonly Dictionary<string, string> Profiles = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, CmykCurveSettings> Adjustments = new Dictionary<string, CmykCurveSettings>(StringComparer.Ordinal);
        internal readonly Dictionary<(string Halftone, SheetSide Side), SideState> Sides = new Dictionary<(string, SheetSide), SideState>();
        internal string Name { get; }
        internal string Description;
        internal bool G7;
        internal int Interval;
        internal MediaSpecification Media;

        internal CMSet(ColorServer owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        /// <summary>Copy under a new name; the opaque curve and media objects are shared.</summary>
        internal CMSet CopyAs(string name)
        {
            var copy = new CMSet(owner, name) { Description = Description, G7 = G7, Interval = Interval, Media = Media };
            foreach (var p in Profiles) copy.Profiles[p.Key] = p.Value;
            foreach (var a in Adjustments) copy.Adjustments[a.Key] = a.Value;
            foreach (var s in Sides) copy.Sides[s.Key] = new SideState { Curves = s.Value.Curves, Date = s.Value.Date, Target = s.Value.Target };
            return copy;
        }

        static (string, SheetSide) Key(HalftoneSheetSide halftoneSheetSide)
        {
            return (halftoneSheetSide.Halftone, halftoneSheetSide.SheetSide);
        }


        T Read<T>(Func<T> read)
        {
            lock (owner.Sync) return read();
        }

        void Change(Action change)
        {
            lock (owner.Sync)
            {
                change();
                owner.Changed(this);
            }
        }

        SideState Side(HalftoneSheetSide halftoneSheetSide)
        {
            Sides.TryGetValue(Key(halftoneSheetSide), out var state);
            return state;
        }

        void DropIfEmpty(HalftoneSheetSide halftoneSheetSide)
        {
            var key = Key(halftoneSheetSide);
            if (Sides.TryGetValue(key, out var state) && state.IsEmpty) Sides.Remove(key);
        }

        public bool IsG7() => Read(() => G7);
        public void SetG7(bool g7) => Change(() => G7 = g7);
        public void SetDescription(string description) => Change(() => Description = description);
        public int GetCalibrationInterval() => Read(() => Interval);

        public void SetCalibrationInterval(int interval) => Change(() => Interval = interval);

        public bool HasMediaForCalibration() => Read(() => Media != null);
        public MediaSpecification GetMediaForCalibration() => Read(() => Media);
        public void SetMediaForCalibration(MediaSpecification media) => Change(() => Media = media);
        public void ClearMediaForCalibration() => Change(() => Media = null);

        public void SetProfile(string halftone, string profile) => Change(() =>
        {
            if (profile == null) Profiles.Remove(halftone);
            else Profiles[halftone] = profile;
        });

        public string GetProfile(string halftone) => Read(() => Profiles.TryGetValue(halftone, out var profile) ? profile : null);
        public CMYKCurves GetCalibration(HalftoneSheetSide halftoneSheetSide) => Read(() => Side(halftoneSheetSide)?.Curves);
        public DateTime? GetCalibrationDate(HalftoneSheetSide halftoneSheetSide) => Read(() => Side(halftoneSheetSide)?.Date);
        public bool HasCalibration(HalftoneSheetSide halftoneSheetSide) => Read(() => Side(halftoneSheetSide)?.Curves != null);

        /// <summary>Stores the curves, stamps the date and makes this calibration the target.</summary>
        public void SetCalibration(HalftoneSheetSide halftoneSheetSide, CMYKCurves curves)
        {
            var key = Key(halftoneSheetSide);
            Change(() => Sides[key] = new SideState { Curves = curves, Date = DateTime.Now, Target = true });
        }

        /// <summary>Removes curves and date; the target stays.</summary>
        public void ClearCalibration(HalftoneSheetSide halftoneSheetSide) => Change(() =>
        {
            var state = Side(halftoneSheetSide);
            if (state == null) return;
            state.Curves = null;
            state.Date = null;
            DropIfEmpty(halftoneSheetSide);
        });

        /// <summary>Removes the target only; curves and date stay.</summary>
        public void ClearCalibrationTarget(HalftoneSheetSide halftoneSheetSide) => Change(() =>
        {
            var state = Side(halftoneSheetSide);
            if (state == null) return;
            state.Target = false;
            DropIfEmpty(halftoneSheetSide);
        });

        public CmykCurveSettings GetAdjustment(string halftone) => Read(() => Adjustments.TryGetValue(halftone, out var settings) ? settings : null);

        public void SetAdjustment(string halftone, CmykCurveSettings settings) => Change(() =>
        {
            if (settings == null) Adjustments.Remove(halftone);
            else Adjustments[halftone] = settings;
        });

        public void ClearAdjustment(string halftone) => Change(() => Adjustments.Remove(halftone));
    }
}
