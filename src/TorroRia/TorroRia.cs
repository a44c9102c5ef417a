/*
 * Declares two structs with default sequential layout for passing certificate name data and key
 * provider details to unmanaged code. The two string fields marshal as pointers to UTF-16 strings.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using Pulse.Data;
using System.Numerics;
using System.Runtime.InteropServices;

namespace TorroRia
{
    public struct CERT_NAME_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }
    public struct CRYPT_KEY_PROV_INFO
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszContainerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public IntPtr rgProvParam;
        public uint dwKeySpec;
    }
}
