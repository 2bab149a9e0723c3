// Stand-in for the colour-management server's interface library (Ixvera.IFace.Colori): the
// interfaces and value types that MCat2 calls, written from its callers only.
using System;
using System.Collections.Generic;

namespace Ixvera.IFace.Colori
{
    public enum SheetSide
    {
        Front,
        Back
    }

    public class HalftoneSheetSide
    {
        public string Halftone { get; set; }
        public SheetSide SheetSide { get; set; }
    }

    /// <summary>Calibration curves of one halftone and side; opaque to MCat2.</summary>
    public class CMYKCurves
    {
    }

    /// <summary>Adjustment curves of one halftone; opaque to MCat2.</summary>
    public class CmykCurveSettings
    {
    }

    /// <summary>The media a CM set is calibrated on; opaque to MCat2.</summary>
    public class MediaSpecification
    {
    }

    public interface IProfile
    {
        string GetName();
    }

    public interface IProfiles
    {
        bool Parse(string name, string locale, string path, out IProfile profile);
        void Add(IProfile profile);
        bool Contains(string name);
    }

    public interface IConfiguration
    {
        IProfiles GetOutputProfiles();
    }

    public interface ICMSet
    {
        bool IsG7();
        void SetG7(bool g7);
        void SetDescription(string description);
        int GetCalibrationInterval();
        void SetCalibrationInterval(int interval);
        bool HasMediaForCalibration();
        MediaSpecification GetMediaForCalibration();
        void SetMediaForCalibration(MediaSpecification media);
        void ClearMediaForCalibration();
        void SetProfile(string halftone, string profile);
        string GetProfile(string halftone);
        CMYKCurves GetCalibration(HalftoneSheetSide halftoneSheetSide);
        DateTime? GetCalibrationDate(HalftoneSheetSide halftoneSheetSide);
        bool HasCalibration(HalftoneSheetSide halftoneSheetSide);
        void SetCalibration(HalftoneSheetSide halftoneSheetSide, CMYKCurves curves);
        void ClearCalibration(HalftoneSheetSide halftoneSheetSide);
        void ClearCalibrationTarget(HalftoneSheetSide halftoneSheetSide);
        CmykCurveSettings GetAdjustment(string halftone);
        void SetAdjustment(string halftone, CmykCurveSettings settings);
        void ClearAdjustment(string halftone);
    }

    public interface ICMSets
    {
        bool Contains(string name);
        ICMSet Get(string name);
        bool Add(string name, List<string> profilesInHalftoneOrder);
        bool Copy(string source, string destination);
        void Remove(string name);
    }

    public interface IColorDefaults
    {
        void SetDefaultCMSet(string name);
    }

    public interface IConversionData
    {
        void ClearIlsConversionData(string familyName);
    }
}
