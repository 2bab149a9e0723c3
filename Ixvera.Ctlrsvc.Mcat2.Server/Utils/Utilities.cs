/*
 * Creates a randomly named directory under the path held in the environment variable read here and
 * returns its full path. If that variable is unset, Path.Combine throws ArgumentNullException.
 */
using System;
using System.IO;
using System.Xml.XPath;
using Ixvera.Proglibs.Dus;
using Ixvera.Ctlrsvc.Mcat2.InternalDataModel;
using Ixvera.IFace.Mcat;

namespace Ixvera.Ctlrsvc.MCat2.Utils
{
    internal static class Utilities
    {
        internal static string CreateTemporaryDirectory()
        {
            string tempPath = Path.Combine(Environment.GetEnvironmentVariable("OCETEMP"), Path.GetRandomFileName());
            Directory.CreateDirectory(tempPath);
            return tempPath;
        }
    }
}
