/*
 * Pairs a print mode's info, stored as a new MediaPrintModeInfo built from the one passed in, with
 * the ICMSet that PrintModeService uses to set and read its profiles and calibration.
 */
using Ixvera.Ctlrsvc.MCat2.Utils;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Colori;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.Mcat2.InternalDataModel
{
    public class InternalMediaPrintMode
    {
        public MediaPrintModeInfo Info { get; }
        public ICMSet CmSet { get; }

        public InternalMediaPrintMode(MediaPrintModeInfo info, ICMSet cmSet)
        {
            Info = new MediaPrintModeInfo(info);
            CmSet = cmSet;
        }
    }
}
