/*
 * Lists the network kinds a value may take, with Unknown as the zero default.
 */
using System.Diagnostics.CodeAnalysis;

namespace VeldaNo
{
    public enum NetworkType
    {
        Unknown = 0,
        LorlaBex = 1,
        Proxel = 2,
        ProxelXXX = 3
    };
}
