/*
 * Holds an SPI owner's kind, user SID and nonce, and provides the strict format checks that other
 * code applies to SIDs, nonces and evidence digests, throwing InvalidDataException on any
 * mismatch.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PaviseApp {
internal sealed class SpiOwnerIdentity {
    internal readonly SpiOwnerKind Kind;
    internal readonly string UserSid;
    internal readonly string OwnerNonce;

    internal SpiOwnerIdentity(SpiOwnerKind kind, string sid, string ownerNonce) {
        if (kind != SpiOwnerKind.Quiesced && kind != SpiOwnerKind.LegacyManual)
            throw new InvalidDataException("Unknown SPI owner kind");
        Sid(sid); Nonce(ownerNonce);
        Kind = kind; UserSid = sid; OwnerNonce = ownerNonce;
    }

    internal bool Same(SpiOwnerIdentity other) {
        return other != null && Kind == other.Kind && UserSid == other.UserSid && OwnerNonce == other.OwnerNonce;
    }

    /// <summary>
    /// A SID must come back unchanged from SecurityIdentifier, so any other spelling is rejected;
    /// parse errors become InvalidDataException.
    /// </summary>
    internal static void Sid(string value) {
        try {
            if (String.IsNullOrEmpty(value) || new SecurityIdentifier(value).Value != value)
                throw new InvalidDataException("Noncanonical SPI owner SID");
        } catch (ArgumentException exc) { throw new InvalidDataException("Invalid SPI owner SID", exc); }
    }

    /// <summary>
    /// A nonce is a non-empty GUID in 32-digit "N" form that round-trips exactly, which rules out
    /// uppercase digits.
    /// </summary>
    internal static void Nonce(string value) {
        Guid id;
        if (!Guid.TryParseExact(value, "N", out id) || id == Guid.Empty || id.ToString("N") != value)
            throw new InvalidDataException("Invalid SPI owner nonce");
    }

    /// <summary>
    /// A digest must be exactly 64 lowercase hexadecimal characters.
    /// </summary>
    internal static void Hash(string value) {
        if (value == null || value.Length != 64) throw new InvalidDataException("Invalid SPI evidence digest");
        foreach (char ch in value) if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f'))
            throw new InvalidDataException("Noncanonical SPI evidence digest");
    }
}

}
