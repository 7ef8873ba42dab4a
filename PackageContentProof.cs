/*
 * Record holding an algorithm name, entry count, byte total and SHA256 text.
 */
namespace ZalreMex.Launcher;

public sealed record PackageContentProof(string Algorithm, int Entries,
    long Bytes, string SHA256);
