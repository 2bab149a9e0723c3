using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Mcat;
namespace Ixvera.Ctlrsvc.Mcat2 {
	/// <summary>
	/// Passes each media change and reset to the Storage it was built with, until EndTransaction
	/// returns that storage's CommitResult.
	/// </summary>
	class Transaction {

		Storage storage;

		/// <summary>
		/// Set once by EndTransaction and checked by its assertion on any later call.
		/// </summary>
		bool ended ;

		internal Transaction(Storage storage) {
			this.storage = storage;
		}

		internal void CommitMedia(LocalMedia media) {
			storage.CommitMedia(media);
		}

		internal void RemoveMedia(LocalMedia media) {
			storage.RemoveMedia(media);
		}

		internal void MoveMedia(LocalMedia media) {
			storage.MoveMedia(media);
		}

		internal void Clear() {
			storage.Clear();
		}

		internal void RevertToDefault() {
			storage.RevertToDefault();
		}

		internal CommitResult EndTransaction() {
			Dus.Assert(!ended, "Ending a transaction twice...");
			ended = true;
			CommitResult cr = storage.EndTransaction();
			// Clearing the reference makes any later call on this transaction throw
			// NullReferenceException.
			storage = null;
			return cr;
		}

	}
}
