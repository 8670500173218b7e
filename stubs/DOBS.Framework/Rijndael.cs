// Stand-in replacing the maker's DOBS.Framework (own code written from its callers).
using System;

namespace DOBS.Framework
{
    /// <summary>
    /// The maker's licence decryption is not available. DecryptData always refuses, so the
    /// licence quantity it guards keeps its default.
    /// </summary>
    public static class Rijndael
    {
        public static string DecryptData(string data, string key)
        {
            throw new NotSupportedException("licence decryption is not available in this stand-in");
        }
    }
}
