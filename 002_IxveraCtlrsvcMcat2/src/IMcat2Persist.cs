using System.Collections.Generic;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2
{
    /// <summary>
    /// Callback target for the List methods of IMcat2Persist; each listed item is pushed to it one
    /// at a time instead of being returned.
    /// </summary>
    public interface IMcat2PersistClient
    {
        void ListedMedia(MediaType mediaType, int id, Media media);
        void ListedPaperFormat(MediaFormat format);
        void ListedMediaPackFamily(MediapackCmSet mediacmset);
        string getDefaultValueForDependantParameter(string key, string defaultvalue, List<Parameter> mediaParameters);
    }

    public interface IMcat2Persist
    {
        /// <summary>
        /// Call this before any List method, since those report through the client given here and
        /// may need the parameter details.
        /// </summary>
        void SetClient(IMcat2PersistClient client, InternalParameterDetails details);
        void ListMedia();
        void ListMediaPackMedia();
        void ListMediaPackFamilies();
        void ListFactoryDefaultMedia();
        void ListPaperFormats();

        List<SpecialMediaId> GetAllSpecialMediaIds();
        Media GetSpecialMedia(SpecialMediaId id);
        void SetSpecialMedia(SpecialMediaId id, Media media);
        void UpdateMedia(int id, Media media);
        void AddMedia(int id, Media media);
        void AddMediaPackFamily(MediapackCmSet family);
        void AddMediaPackMedia(Media m);

        bool GetMpackExportEnabled();
        void SetMpackExportEnabled(bool is_enabled);
        bool GetMpackEditMediaEnabled();
        void SetMpackEditMediaEnabled(bool is_enabled);
        void RemoveMedia(int id);
        /// <summary>
        /// The flag decides whether the media library is cleared as well.
        /// </summary>
        void Clear(bool clearmedialibrary);
    }
}
