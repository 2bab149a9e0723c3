using System.Collections.Generic;
using System.Threading.Tasks;

using Ixvera.IFace.Mcat;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.AO;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Classes derive from AbstractServerSession implements IServerSession.
    /// </summary>
    internal abstract class AbstractServerSession : IServerSession
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Ixvera.Ctlrsvc.Mcat2.AbstractServerSession"/> class.
        /// </summary>
        /// <param name="server">McatServer, this parameter can not be null</param>
        protected AbstractServerSession(McatServer server, IMediaFamilyManager mediaFamilyManager)
        {
            // Construction stops here if either dependency is missing, because every session call
            // forwards to the server and the family manager.
            Dus.Assert(server != null,
                "Session needs a valid reference to the server for callbacks.");

            Dus.Assert(mediaFamilyManager != null,
                "Session needs a valid reference to the media family manager for managing families.");

            this.server = server;
            this.mediaFamilyManager = mediaFamilyManager;
        }
        /// <summary>
        /// Dispose all resources occupied work with Media Catalog 
        /// </summary>
        public void Dispose()
        {
            // Locks on the session itself so that two concurrent Dispose calls cannot interleave
            // DisposeImpl with clearing the client.
            lock (this)
            {
                // The derived class releases its own resources first, while the engine media list
                // client is still set.
                DisposeImpl();

                // After this, EngineMediaListChanged callbacks still queued on the session's
                // active object find no client and do nothing.
                engineMediaListClient = null;
            }
        }

        /// <summary> Forwards the call to the server. </summary>
        bool IServerSession.HasCriticalParameters()
        {
            return server.HasCriticalParameters;
        }

        /// <summary>
        /// Returns the media and media format for the default media (based on name) defined in the media library and possible ceritem xml.
        /// </summary>
        DefaultMedia IServerSession.GetDefaultMedia()
        {
            // The media is passed through ProductSpecificConverter before it reaches the client.
            // SetSpecialMedia applies the matching UndoDirtyHackTrident on the way back in.
            Media media = ProductSpecificConverter.PerformDirtyHackTrident(server.DefaultMedia);

            // The parameter details are converted the same way as the media, so both parts of the
            // result match.
            DefaultMedia defaultMedia = new DefaultMedia
            {
                Media = media,
                ParameterDetails = ProductSpecificConverter.PerformDirtyHackTrident(server.GetMediaParameterDetails())
            };
            return defaultMedia;
        }

        /// <summary>
        /// Gets the list of media that is available in the engine media list.
        /// </summary>
        /// <returns>The list of media that is available in the engine media list.</returns>
        List<Media> IServerSession.GetEngineMediaList()
        {
            // RunSynchronously blocks the calling thread until the server's active object has run
            // the query. Server state is then only read on that one thread.
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.GetEngineMediaList();
            });
        }

        /// <summary>
        /// Returns a list of media formats matching the specified constraints. This method should only be called under the calling thread if it's safe to do so.
        /// It does not contact the estoesp for information, therefore paperFormats either come from memory or from the paper catalog.
        /// 
        /// For instance, it is safe to call this method from the settingswindow.
        /// The reason for this is that estoesp and mcatclient are modal, so while the user is busy with the settings window,
        /// no estoesp triggered functions can take place (such as clientClosedOnemainduplexTray or oem2.ControllerStatusEvent).
        /// 
        /// Warning:    never call this method if the user interface is not modal since it could take
        /// too much time to return and, even worse, return inconsistent paper formats since the previous
        /// reason is not applicable anymore.
        /// </summary>
        /// <param name="minWidth">The minimum width.</param>
        /// <param name="maxWidth">The maximum width.</param>
        /// <param name="minLength">The minimum length.</param>
        /// <param name="maxLength">The maximum length.</param>
        /// <returns></returns>
        List<MediaFormat> IServerSession.GetMediaFormats(int minWidth, int maxWidth, int minLength, int maxLength)
        {
            // Runs on the server's active object and blocks the caller. The width and length
            // bounds are passed through unchanged.
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.GetMediaFormats(minWidth, maxWidth, minLength, maxLength);
            });
        }

        /// <summary>
        /// Returns the special media id's that are available in the mcatserver.
        /// Note: the special media such as slip sheets, covers and adgheavy are defined at the start of the server and should not be changed afterwards.
        /// </summary>
        List<SpecialMediaId> IServerSession.GetAvailableSpecialMedia()
        {
            // Returns a copy, so a caller changing the list does not change the server's own
            // SpecialMediaIds.
            return new List<SpecialMediaId>(server.SpecialMediaIds);
        }

        /// <summary>
        /// Gets the infomation for the specific special media id. 
        /// </summary>
        Media IServerSession.GetSpecialMedia(SpecialMediaId id)
        {
            // The lookup and the conversion both run on the server's active object, so the media
            // cannot change between them.
            return server.ActiveObject.RunSynchronously(() =>
            {
                return ProductSpecificConverter.PerformDirtyHackTrident(server.GetSpecialMedia(id));
            });
        }

        /// <summary>
        /// Check if loaded catalog is full or not.
        /// </summary>
        /// <returns></returns>
        bool IServerSession.IsMediacatalogFull()
        {
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.IsMediacatalogFull();
            });
        }

        /// <summary>
        /// Returns the media catalog. If no media catalog was loaded yet, the default one is returned.
        /// </summary>
        IMediaIterator IServerSession.OpenCatalog()
        {
            // Unlike most calls here, this runs on the caller's thread and not on the server's
            // active object.
            return server.OpenCatalog();
        }

        /// <summary>
        /// Imports the media in the specified option into the media catalog.
        /// </summary>
        /// <param name="stream">Filename of the option.</param>
        /// <param name="merge">If set to <c>true</c>, then the media will be merged (imported) with the media that
        /// are already in the media catalog. Otherwise an empty media catalog will be created and the newly loaded
        /// media will be added to this one.</param>
        /// <returns>
        /// List of importing errors.
        /// </returns>
        List<ReadResult> IServerSession.ReadCatalog(string stream, bool merge)
        {
            // Also runs on the caller's thread. It does not go through the server's active object.
            return server.ReadCatalog(stream, merge);
        }

        /// <summary>
        /// Tries to read a special media file and update the various special media items with their new values.
        /// </summary>
        List<ReadResult> IServerSession.ReadSpecialMedia(string stream)
        {
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.ReadSpecialMedia(stream);
            });
        }

        /// <summary>
        /// Revert to default.
        /// </summary>
        void IServerSession.RevertToDefault(bool clearmedialibraryonly)
        {
            // Schedule queues the work and returns at once. The caller does not wait for the
            // revert, and it is not told when it has finished.
            server.ActiveObject.Schedule(() =>
            {
                server.RevertToDefault(clearmedialibraryonly);
            });
        }

        /// <summary>
        /// Restore the original color mode settings of each media, with the exception that is wide format printing normal/fast mode is not touched.
        /// </summary>
        void IServerSession.RestoreColorFactoryDefaults()
        {
            // Queued like RevertToDefault. The restore may not be done yet when this call returns.
            server.ActiveObject.Schedule(() =>
            {
                server.RestoreColorFactoryDefaults();
            });
        }

        /// <summary>
        /// Reads a colour configuration from a zip file. The returned task completes when the
        /// server's active object has run the read.
        /// </summary>
        Task<bool> IServerSession.ReadColorConfiguration(string zipFileName)
        {
            // Unlike the other scheduled calls, the result is returned as a Task, so the caller
            // can await it instead of blocking.
            return server.ActiveObject.Schedule(() =>
            {
                return server.ReadColorConfiguration(zipFileName);
            });
        }

        /// <summary>
        /// Writes the colour configuration. The returned task completes with the server's result
        /// once the write has run.
        /// </summary>
        Task<bool> IServerSession.WriteColorConfiguration(string stream)
        {
            return server.ActiveObject.Schedule(() =>
            {
                return server.WriteColorConfiguration(stream);
            });
        }

        /// <summary>
        /// This function reads a media pack from a zip file with a predefined directory structure.
        ///   ./mpackvx.xml                 ; version numbering
        ///   ./catalog/catalog.xml         ; definition of the media/modes
        ///   ./specialmedia/cover_front.xml;
        ///   ./specialmedia/cover_rear.xml ;
        ///   ./specialmedia/slipsheet.xml  ;
        ///   ./ecofile/eco-preotsvx-v1.xml ; colormodes used by the media (only those which differ from the default)
        /// </summary>
        /// <param name="zipFileName">The name of the zip file.</param>
        /// <param name="splitMediaFamiliesPerMediaPrintMode">If set to <c>true</c>, then for all media families the bimodal and/or tri-modal media that are present
        /// will be split per media print mode: one media family for draft mode media, one for normal mode media and one for fast mode media.</param>
        ReadMpackResult IServerSession.ReadMediaPack(string zipFileName, bool splitMediaFamiliesPerMediaPrintMode)
        {
            // Blocks until the whole pack has been read on the server's active object. This keeps
            // the catalog, special media and colour modes from being read at the same time as
            // other server work.
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.ReadMediaPack(zipFileName, splitMediaFamiliesPerMediaPrintMode);
            });
        }
     
        /// <summary>
        /// This function writes out the media identified by their mediaid to a zip file. It makes sure the paper catalog information is also written out. 
        /// This zip file can be read in with the ReadMediaPack, but may not be compatible with PreOts releases.
        ///   version != null - "x.y.z.w"    ; version number
        ///   version == null - "V2.3 Build x; (date/time)" ; hard coded version number for legacy mode
        /// </summary>
        /// <param name="mediaIds">List of ids that identify the media that need to be exported.</param>
        /// <param name="zipFileName">Name of the zip file.</param>
        /// <param name="version">The version.</param>
        bool IServerSession.WriteMediaPack(string zipFileName, List<int> mediaIds, string version)
        {
            // The interface takes the file name first, but the server call takes the id list
            // first. The two arguments are swapped here on purpose.
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.WriteMediaPack(mediaIds, zipFileName, version);
            });
        }

        /// <summary>
        /// Sets the list of media that is available in the engine media list.
        /// </summary>
        void IServerSession.SetEngineMediaList(List<Media> engineMediaList)
        {
            // Queued and not awaited. A later read through GetEngineMediaList is queued after it
            // on the same active object, so it sees the new list.
            server.ActiveObject.Schedule(() =>
            {
                server.SetEngineMediaList(engineMediaList);
            });
        }

        /// <summary>
        /// Sets the special media.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="media">The media.</param>
        void IServerSession.SetSpecialMedia(SpecialMediaId id, Media media)
        {
            server.ActiveObject.Schedule(() =>
            {
                // The media is passed as both arguments to the undo conversion. This reverses the
                // conversion applied by GetSpecialMedia before the server stores the media.
                server.SetSpecialMedia(id, ProductSpecificConverter.UndoDirtyHackTrident(media, media));
            });
        }
  
        /// <summary>
        /// Only one engine media list client may subscribe to a session.
        /// </summary>
        void IServerSession.SubscribeEngineMediaList(IEngineMediaListClient client)
        {
            // Runs on the session's own active object, not the server's. It shares that queue with
            // EngineMediaListChanged, so the client field is only touched there.
            activeObject.Schedule(() =>
            {
                // A second subscription triggers this assertion before the first client can be
                // replaced.
                Dus.Assert(engineMediaListClient == null, "Client already subscribed");
                engineMediaListClient = client;
            });
        }

        /// <summary>
        /// De-initialize server AO.
        /// </summary>
        void IServerSession.Unregister()
        {
            // The unregister is queued on the server, but Dispose runs right away. So the session
            // is disposed before the server has removed it.
            server.ActiveObject.Schedule(() =>
            {
                server.Unregister(this);
            });
            Dispose();    
        }

        /// <summary>
        /// Export current context of the media library to an XML.
        /// </summary>
        bool IServerSession.WriteCatalog(string stream)
        {
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.WriteCatalog(stream);
            });
        }

        /// <summary>
        /// Export current color configuration of the media library to an XML.
        /// </summary>
        bool IServerSession.WriteCatalogPrintmodes(string stream)
        {
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.WriteCatalogPrintmodes(stream);
            });
        }

        /// <summary>
        /// Exports in the format used by PreOts releases.
        /// </summary>
        bool IServerSession.WriteCatalogInPreOtsFormat(string stream)
        {
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.WriteCatalogInPreOtsFormat(stream);
            });
        }

        /// <summary>
        /// Exports all special media definitions.
        /// </summary>
        bool IServerSession.WriteSpecialMedia(string stream)
        {
            return server.ActiveObject.RunSynchronously(() =>
            {
                return server.WriteSpecialMedia(stream);
            });
        }

        /// <summary>
        /// Gets the media family manager.
        /// </summary>
        /// <returns></returns>
        IMediaFamilyManager IServerSession.GetMediaFamilyManager()
        {
            return mediaFamilyManager;
        }

        /// <summary>
        /// Writes the color configuration report.
        /// </summary>
        /// <param name="file">The file.</param>
        void IServerSession.CreateColorConfigurationReport(string file)
        {
            // Blocks until the report has been written, so the file exists when this returns.
            server.ActiveObject.RunSynchronously(() =>
            {
                server.CreateColorConfigurationReport(file);
            });
        }

        /// <summary>
        /// Called by the server to pass on engine media list changes.
        /// </summary>
        internal void EngineMediaListChanged(List<Media> engineMediaList, List<Media> genericMediaList)
        {
            // Goes through the session's own active object, so the callback does not run on the
            // server's thread. The subscribed client is read on the same queue that sets it.
            activeObject.Schedule(() =>
            {
                // Changes that arrive before any client has subscribed, or after Dispose cleared
                // it, are dropped. The field is read once, as Dispose clears it on another thread.
                engineMediaListClient?.EngineMediaListChanged(engineMediaList, genericMediaList);
            });
        }

        /// <summary>
        /// Abstract interface function which is intended for disposing all resource
        /// which are used in implemented derived class
        /// </summary>
        protected abstract void DisposeImpl();

        /// <summary>
        /// Called by the server when media families change; full marks a complete set, not a delta.
        /// </summary>
        internal abstract void MediaFamiliesChanged(MediaFamilyChanges mfcs, bool full);

        /// <summary>
        /// Incremental catalog update: deleted media are given by id only, and moved media as
        /// MovedMedia entries.
        /// </summary>
        internal abstract void CatalogChanged(List<Media> added, List<Media> changed, List<int> deleted, List<MovedMedia> moved, bool catalogFull);

        internal abstract void CatalogChanged(List<Media> changed, List<ParameterDetail> parameterDetails, bool catalogFull);

        internal abstract void SpecialMediaChanged(SpecialMediaId id);

        readonly protected McatServer server;

        /// <summary>
        /// Each session has its own active object for client callbacks, separate from
        /// server.ActiveObject.
        /// </summary>
        readonly protected IActiveObject activeObject = ActiveObjectFactory.CreateActiveObject();

        IEngineMediaListClient engineMediaListClient;

        /// <summary>
        /// Media family manager.
        /// </summary>
        private readonly IMediaFamilyManager mediaFamilyManager;
    }
}
