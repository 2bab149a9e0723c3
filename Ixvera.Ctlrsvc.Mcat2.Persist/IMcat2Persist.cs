using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2
{
  public interface IMcat2Persist
  {
    // during server startup, architecture attempts to InitPersist, but can fail
    void InitPersist(InternalParameterDetails allInternalParameterDetails,
      InternalParameterDetails mediaInternalParameterDetails, 
      InternalParameterDetails printModeInternalParameterDetails, Media defaultMedia);

    /*
     * Restore Color Factory Defaults
     */

    /// <summary>
    /// Attempts to restore color factory defaults and if unsuccessful, sets to do so after a restart. Preferred method.
    /// </summary>
    /// <param name="defaultFamilyName">The default family name.</param>
    /// <exception cref="Exception">Attempting to restore color factory defaults.</exception>
    void RestoreColorFactoryDefaults(string defaultFamilyName);

    /// <summary>
    /// Designates whether color factory defaults should be restored after a restart.
    /// </summary>
    /// <param name="shouldRestoreColorFactoryDefaultsAfterRestart"></param>
    void SetRestoreColorFactoryDefaultsAfterRestart(bool shouldRestoreColorFactoryDefaultsAfterRestart);

    /// <summary>
    /// Designates whether the server has scheduled a restore color factory defaults at the next startup
    /// </summary>
    /// <returns></returns>
    bool ShouldRestoreColorFactoryDefaultsAfterRestart();

    /*
     * Import/Export
     */
    void RestoreColorConfiguration(Mcat2PersistData.ColorConfigurationExport colorConfigurationExport);

    /*
     * Media Family management
     */
    void AddMediaFamily(Mcat2PersistData.MediaFamilyDescriptor mediafamilyinfo);
    List<Mcat2PersistData.MediaFamilyDescriptor> GetMediaFamilies();
    void EditMediaFamily(Mcat2PersistData.MediaFamilyDescriptor mfi);
    /// <summary>
    /// Bulk form of DeleteMediaFamily taking a list of family ids.
    /// </summary>
    void DeleteMediaFamilies(List<int> fids);
    void DeleteMediaFamily(int fid);

    /*
     * Media access
     */
    List<Media> GetMedia();
    List<Media> GetFactoryDefaultMedia();
    List<MediaFormat> GetPaperFormats();

    /*
     * Acrobat Temp Media management
     */
    List<SpecialMediaId> GetAllSpecialMediaIds();
    Media GetSpecialMedia(SpecialMediaId id);
    void SetSpecialMedia(SpecialMediaId id, Media media);

    /*
     * Media management
     */
    void UpdateMedia(int id, Media media);
    void AddMedia(int id, Media media);
    void RemoveMedia(int id);

    /*
     * Media Print Mode
     */
    void AddMediaPrintMode(int fid, Mcat2PersistData.MediaPrintModeDescriptor mpd);
    void EditMediaPrintMode(int fid, Mcat2PersistData.MediaPrintModeDescriptor mpd);
    /// <summary>
    /// Print mode ids are scoped to the family given by fid.
    /// </summary>
    void DeleteMediaPrintModes(int fid, List<int> pids);

    /*
     * Bulk operations
     */
    void Clear();
  }
}
