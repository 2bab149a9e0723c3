// Stand-in for Ixvera.Proglibs.Cryptography.Legacy.MD5Digest: hands on to System.Security.Cryptography.MD5.
using System.Security.Cryptography;

namespace Ixvera.Proglibs.Cryptography.Legacy
{
    public class MD5Digest
    {
        public byte[] ComputeHash(byte[] data) => MD5.HashData(data);
    }
}
