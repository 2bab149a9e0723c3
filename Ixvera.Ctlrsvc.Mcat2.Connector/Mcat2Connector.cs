namespace Ixvera.Ctlrsvc.Mcat2
{
	/// <summary>
	/// Class that provides connector layer access to the MCat library.
	/// </summary>
	public class Mcat2Connector
	{
        /// <summary>
        /// Static, so one backend is shared by every instance and caller, and it is null until
        /// SetPersist runs.
        /// </summary>
        private static IMcat2Persist mPersist;
        public Mcat2Connector()
        {
        }

        public static void SetPersist(IMcat2Persist persist)
        {
            mPersist = persist;
        }

        /// <summary>
        /// May return null if SetPersist has not been called yet.
        /// </summary>
        public static IMcat2Persist GetPersist()
        {
            return mPersist;
        }
	}
}
