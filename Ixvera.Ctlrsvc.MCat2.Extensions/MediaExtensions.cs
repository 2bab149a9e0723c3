/*
 * Joins a media's three parameter collections into one lazily concatenated sequence.
 */
using Ixvera.IFace.Mcat;
using System.Collections.Generic;
using System.Linq;

namespace Ixvera.Ctlrsvc.MCat2.Extensions
{
	public static class MediaExtensions
	{
		public static IEnumerable<Parameter> GetAllParameters(this Media media)
		{
			// Yields generic, then media, then adjustment parameters, keeping any duplicates.
			return media.GenericParameters.Concat(media.MediaParameters).Concat(media.AdjustmentParameters);
		}
	}
}
