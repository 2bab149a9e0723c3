// Stand-in for the MCat interface library (Ixvera.IFace.Mcat), written from its callers.
// Results of reading catalogues and media packs, and the catalogue changes sent to clients.
using System.Collections.Generic;

namespace Ixvera.IFace.Mcat
{
    /// <summary>One problem found while reading a catalogue file.</summary>
    public class ReadResult
    {
        public int Line { get; set; }
        public ReadError Error { get; set; }
        public string Message { get; set; }
    }

    public class ReadMpackResult
    {
        public ReadMpackResultCode ResultCode { get; set; }
        public List<string> TranslationArguments { get; set; } = new List<string>();
    }

    public class MovedMedia
    {
        public int MovedMediaId { get; set; }
        public int NewPosition { get; set; }
    }

    public class AddedMedia
    {
        public Media Media { get; set; }
        public List<ParameterDetail> ParamDetails { get; set; }
    }

    public class ChangedMedia
    {
        public Media Media { get; set; }
        public List<ParameterDetail> ParamDetails { get; set; }
    }

    /// <summary>Lists left unset by the sender stay empty.</summary>
    public class CatalogChanges
    {
        public List<AddedMedia> Added { get; set; } = new List<AddedMedia>();
        public List<ChangedMedia> Changed { get; set; } = new List<ChangedMedia>();
        public List<int> Deleted { get; set; } = new List<int>();
        public List<MovedMedia> Moved { get; set; } = new List<MovedMedia>();
    }
}
