/*
 * Holds a fixed table mapping resource file names to expected 64-character hexadecimal digests,
 * exposed as one shared static dictionary for lookup by name.
 */
using System.Collections.Generic;

namespace VELLAREN.GTK.Service.DBus;

internal static class Checksums
{
    /// <summary>
    /// Keys use the default case-sensitive ordinal comparer, and the indexer throws
    /// KeyNotFoundException for an unlisted name. The musl loader and libc.so entries carry the
    /// same digest, so both must have identical contents.
    /// </summary>
    public static readonly Dictionary<string, string> Resources = new Dictionary<string, string>()
    {
        {
            "vellaren-openvpn",
            "de470dc29db7d15915c60066f990fcee6cd40660f41a45bc717193986e675ac7"
        },
        {
            "openssl",
            "bd9a3a39130d4ec5a8aea9207300f21a48829c898dfc0ff8b854598f0bfd2677"
        },
        {
            "configure-dns",
            "8d1b167e7c1fb63f8f1be3216f85355c13780829e50d76a983820c18cc3f7799"
        },
        {
            "fips.so",
            "85654423b1b4571dea78dd41374532b2bc121a3bd09a949df1bedc28a08d2c63"
        },
        {
            "ld-musl-x86_64.so.1",
            "fd0c0a3edc53660f51d57b89be2899f44d2e37ae2a3df22c5d7222baf8baea25"
        },
        {
            "libc.so",
            "fd0c0a3edc53660f51d57b89be2899f44d2e37ae2a3df22c5d7222baf8baea25"
        },
        {
            "openssl.cnf",
            "8f9041ba287bcaa298b7fd400876173a1c8c0b16a28294f84a0f1bb57bdf5f4a"
        }
    };
}
