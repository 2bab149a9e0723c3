// Stand-in for the MCat interface library (Ixvera.IFace.Mcat), written from its callers.
// Media families, their print modes and colour calibration, and the family changes sent to clients.
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.IFace.Colori;

namespace Ixvera.IFace.Mcat
{
    public class MediaFamilyDescriptor
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int CalibrationInterval { get; set; }
        public MediaSpecification CalibrationMedia { get; set; }
        public bool FactoryInstalled { get; set; }
        public bool DefaultMediaFamily { get; set; }
        public bool InUse { get; set; }

        public MediaFamilyDescriptor()
        {
        }

        /// <summary>The calibration media (an opaque Colori object) is shared, not copied.</summary>
        public MediaFamilyDescriptor(MediaFamilyDescriptor other)
        {
            Name = other.Name;
            Description = other.Description;
            CalibrationInterval = other.CalibrationInterval;
            CalibrationMedia = other.CalibrationMedia;
            FactoryInstalled = other.FactoryInstalled;
            DefaultMediaFamily = other.DefaultMediaFamily;
            InUse = other.InUse;
        }
    }

    public class MediaPrintModeDescriptor
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool DefaultPrintMode { get; set; }
        public bool Enabled { get; set; }
        public bool FactoryInstalled { get; set; }
        public bool G7 { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        public List<HalftoneProfile> HalftoneProfiles { get; set; } = new List<HalftoneProfile>();
        public ProductSpecificPrintModeParameters ProductSpecificParameters { get; set; }

        public MediaPrintModeDescriptor()
        {
        }

        internal MediaPrintModeDescriptor(MediaPrintModeDescriptor other)
        {
            Name = other.Name;
            Description = other.Description;
            DefaultPrintMode = other.DefaultPrintMode;
            Enabled = other.Enabled;
            FactoryInstalled = other.FactoryInstalled;
            G7 = other.G7;
            Parameters = Parameter.CopyList(other.Parameters);
            HalftoneProfiles = other.HalftoneProfiles?.Select(hp => new HalftoneProfile { Halftone = hp.Halftone, Profile = hp.Profile }).ToList();
            ProductSpecificParameters = other.ProductSpecificParameters?.Copy();
        }
    }

    /// <summary>Equal when Halftone and Profile are equal.</summary>
    public class HalftoneProfile
    {
        public string Halftone { get; set; }
        public string Profile { get; set; }

        public override bool Equals(object obj)
        {
            return obj is HalftoneProfile other && Halftone == other.Halftone && Profile == other.Profile;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Halftone, Profile);
        }
    }

    public class MediaPrintModeInfo
    {
        public int Id { get; set; }
        public MediaPrintModeDescriptor Descriptor { get; set; }
        public ColorCalibrationInfo ColorCalibrationInfo { get; set; }

        public MediaPrintModeInfo()
        {
        }

        /// <summary>Deep copy: the descriptor and calibration info are copied too.</summary>
        public MediaPrintModeInfo(MediaPrintModeInfo other)
        {
            Id = other.Id;
            Descriptor = other.Descriptor == null ? null : new MediaPrintModeDescriptor(other.Descriptor);
            ColorCalibrationInfo = other.ColorCalibrationInfo == null ? null : new ColorCalibrationInfo(other.ColorCalibrationInfo);
        }
    }

    public class MediaFamilyInfo
    {
        public int Id { get; set; }
        public MediaFamilyDescriptor Descriptor { get; set; }
        public List<MediaPrintModeInfo> MediaPrintModes { get; set; }

        public MediaFamilyInfo()
        {
        }

        /// <summary>Deep copy: the descriptor and every print mode are copied too.</summary>
        public MediaFamilyInfo(MediaFamilyInfo other)
        {
            Id = other.Id;
            Descriptor = other.Descriptor == null ? null : new MediaFamilyDescriptor(other.Descriptor);
            MediaPrintModes = other.MediaPrintModes?.Select(pm => new MediaPrintModeInfo(pm)).ToList();
        }
    }

    /// <summary>Calibration curves per halftone and side, and the calibration date of each.</summary>
    public class ColorCalibrationInfo
    {
        public List<HalftoneSheetSideCalibration> HalftoneSheetSideCalibrations { get; set; } = new List<HalftoneSheetSideCalibration>();
        public List<HalftoneSheetSideCalibrationDate> CalibrationDates { get; set; } = new List<HalftoneSheetSideCalibrationDate>();

        public ColorCalibrationInfo()
        {
        }

        internal ColorCalibrationInfo(ColorCalibrationInfo other)
        {
            HalftoneSheetSideCalibrations = other.HalftoneSheetSideCalibrations?.Select(c => new HalftoneSheetSideCalibration
            {
                HalftoneSheetSide = CopyOf(c.HalftoneSheetSide),
                CMYKCurves = c.CMYKCurves
            }).ToList();
            CalibrationDates = other.CalibrationDates?.Select(d => new HalftoneSheetSideCalibrationDate
            {
                HalftoneSheetSide = CopyOf(d.HalftoneSheetSide),
                Date = d.Date
            }).ToList();
        }

        private static HalftoneSheetSide CopyOf(HalftoneSheetSide side)
        {
            return side == null ? null : new HalftoneSheetSide { Halftone = side.Halftone, SheetSide = side.SheetSide };
        }
    }

    public class HalftoneSheetSideCalibration
    {
        public HalftoneSheetSide HalftoneSheetSide { get; set; }
        public CMYKCurves CMYKCurves { get; set; }
    }

    /// <summary>Date is null when the halftone and side were never calibrated.</summary>
    public class HalftoneSheetSideCalibrationDate
    {
        public HalftoneSheetSide HalftoneSheetSide { get; set; }
        public DateTime? Date { get; set; }
    }

    public class AdjustmentResult
    {
        public CmykCurveSettings AdjustmentCurve { get; set; }
        public bool DefaultMpm { get; set; }
    }

    public class CmsetMediaPrintModeResult
    {
        public string CmSetName { get; set; }
        public ICMSet CMSet { get; set; }
        public bool OverruledToDefault { get; set; }
        public string MediaPrintModeName { get; set; }
    }

    public class CmSetNameMapping
    {
        public string InternalName { get; set; }
        public string PresentationName { get; set; }
    }

    public class IdentifiedMediaFamilyActionResult
    {
        public int Id { get; set; }
        public MediaFamilyActionResult Result { get; set; }
    }

    public class IdentifiedMediaPrintModeActionResult
    {
        public int Id { get; set; }
        public MediaPrintModeActionResult Result { get; set; }
    }

    public class MediaFamilyInterfaceResult
    {
        public bool OverruledToDefault { get; set; }
        public IMediaFamily MediaFamilyInterface { get; set; }
        public string MediaFamilyName { get; set; }
    }

    public class AddedMediaFamily
    {
        public IMediaFamily MediaFamilyInterface { get; set; }
        public MediaFamilyInfo MediaFamily { get; set; }
        public List<ParameterDetail> ParamDetails { get; set; }
    }

    /// <summary>ParamDetails is null when the family's parameter details did not change.</summary>
    public class ChangedMediaFamily
    {
        public MediaFamilyInfo MediaFamily { get; set; }
        public List<ParameterDetail> ParamDetails { get; set; }
    }

    /// <summary>Lists left unset by the sender stay empty.</summary>
    public class MediaFamilyChanges
    {
        public List<AddedMediaFamily> Added { get; set; } = new List<AddedMediaFamily>();
        public List<ChangedMediaFamily> Changed { get; set; } = new List<ChangedMediaFamily>();
        public List<int> Deleted { get; set; } = new List<int>();
    }
}
