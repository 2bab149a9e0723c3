// Stand-in for the MCat interface library (Ixvera.IFace.Mcat), written from its callers.
// The interfaces the MCat2 server implements and the callbacks it calls on its clients.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixvera.IFace.Colori;

namespace Ixvera.IFace.Mcat
{
    /// <summary>A client's session with the media catalogue server.</summary>
    public interface IServerSession : IDisposable
    {
        bool HasCriticalParameters();
        DefaultMedia GetDefaultMedia();
        List<Media> GetEngineMediaList();
        List<MediaFormat> GetMediaFormats(int minWidth, int maxWidth, int minLength, int maxLength);
        List<SpecialMediaId> GetAvailableSpecialMedia();
        Media GetSpecialMedia(SpecialMediaId id);
        bool IsMediacatalogFull();
        IMediaIterator OpenCatalog();
        List<ReadResult> ReadCatalog(string stream, bool merge);
        List<ReadResult> ReadSpecialMedia(string stream);
        void RevertToDefault(bool clearmedialibraryonly);
        void RestoreColorFactoryDefaults();
        Task<bool> ReadColorConfiguration(string zipFileName);
        Task<bool> WriteColorConfiguration(string stream);
        ReadMpackResult ReadMediaPack(string zipFileName, bool splitMediaFamiliesPerMediaPrintMode);
        bool WriteMediaPack(string zipFileName, List<int> mediaIds, string version);
        void SetEngineMediaList(List<Media> engineMediaList);
        void SetSpecialMedia(SpecialMediaId id, Media media);
        void SubscribeEngineMediaList(IEngineMediaListClient client);
        void Unregister();
        bool WriteCatalog(string stream);
        bool WriteCatalogPrintmodes(string stream);
        bool WriteCatalogInPreOtsFormat(string stream);
        bool WriteSpecialMedia(string stream);
        IMediaFamilyManager GetMediaFamilyManager();
        void CreateColorConfigurationReport(string file);
    }

    /// <summary>An editable view of the catalogue; changes take effect on Commit.</summary>
    public interface IMediaIterator
    {
        void AddMedia(Media media);
        void Clear();
        CommitResult Commit();
        void EraseMedia();
        Media GetMedia();
        bool GetNextMedia(out Media media);
        void MoveMedia(Direction direction);
        bool NextMedia();
        void SetMediaQuery(MediaQuery query);
        void UpdateMedia(Media media);
    }

    public interface IMediaFamilyManager
    {
        bool CreateFromGeneric(string genericFamilyName, string newFamilyName);
        MediaFamilyActionResult AddMediaFamily(MediaFamilyDescriptor mediaFamilyDescriptor, MediaPrintModeDescriptor mediaPrintModeDescriptor);
        MediaFamilyActionResult EditMediaFamily(int familyId, MediaFamilyDescriptor descriptor, MediaPrintModeDescriptor printModeDescriptor);
        List<IdentifiedMediaFamilyActionResult> DeleteMediaFamilies(List<int> ids);
        MediaFamilyInterfaceResult GetMediaFamilyInterface(string name);
        bool Copy(int sourceMediaFamilyId, string targetMediaFamilyName);
        List<string> GetHalftoneNames();
        List<ParameterDetail> GetSystemLevelAdjustParameterDetails();
        List<IdentifiedMediaFamilyActionResult> UpdateParameterDetailsForMediaFamily(int mfId, List<ParameterDetail> parameterDetails);
    }

    public interface IMediaFamily
    {
        MediaPrintModeActionResult AddMediaPrintMode(MediaPrintModeDescriptor descriptor);
        MediaPrintModeActionResult EditMediaPrintMode(int id, MediaPrintModeDescriptor descriptor, bool isEditFactoryInstalledAllowed);
        List<IdentifiedMediaPrintModeActionResult> DeleteMediaPrintModes(List<int> printModeIds);
        CmsetMediaPrintModeResult GetCmsetForMediaPrintMode(string printModeName);
        void CalibrationDone();
        void SetMediaForCalibration(MediaSpecification mediaForCalibration);
        void ClearMediaForCalibration();
        ColorManagementActionResult ClearAdjustment(int id, string halftone);
        AdjustmentResult GetAdjustment(int id, string halftone);
        ColorManagementActionResult SetAdjustment(int id, string halftone, CmykCurveSettings cmykCurveSettings);
        void SetCalibrationInterval(int calibrationInterval);
        ColorManagementActionResult SetCalibration(int id, HalftoneSheetSide halftoneSheetSide, CMYKCurves curves);
        void ClearCalibrationTarget(int id, HalftoneSheetSide halftoneSheetSide);
        void ClearCalibration(int id, HalftoneSheetSide halftoneSheetSide);
        MediaFamilyInfo GetMediaFamilyInfo();
    }

    /// <summary>Client callback that only learns that something changed.</summary>
    public interface IClientSession
    {
        void CatalogChanged();
        void SpecialMediaChanged(SpecialMediaId id);
    }

    /// <summary>Client callback that receives the changes themselves.</summary>
    public interface IClientSessionDetailed
    {
        void MediaFamiliesChanged(MediaFamilyChanges changes, bool full);
        void CatalogChanged(CatalogChanges changes, bool catalogFull);
        void SpecialMediaChanged(SpecialMediaId id);
    }

    public interface IEngineMediaListClient
    {
        void EngineMediaListChanged(List<Media> engineMediaList, List<Media> genericMediaList);
    }
}
