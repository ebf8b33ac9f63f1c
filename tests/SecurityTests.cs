// Licence, signatures, integrity and updates: the checks that must stay in force.
using System;
using App.Avatars;
using Xunit;

namespace ShootAndDestroy.Tests;

public class SecurityTests
{
    // RFC 8032, section 7.1, test 1 (empty message).
    static readonly byte[] Rfc8032PublicKey = Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
    static readonly byte[] Rfc8032Signature = Convert.FromHexString(
        "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");

    [Fact]
    public void Ed25519AcceptsRfcVectorAndRefusesAnyChange()
    {
        Assert.True(Ed25519Verifier.Verify(Rfc8032PublicKey, Array.Empty<byte>(), Rfc8032Signature));

        byte[] flipped = (byte[])Rfc8032Signature.Clone();
        flipped[0] ^= 1;
        Assert.False(Ed25519Verifier.Verify(Rfc8032PublicKey, Array.Empty<byte>(), flipped));
        Assert.False(Ed25519Verifier.Verify(Rfc8032PublicKey, new byte[] { 1 }, Rfc8032Signature));
    }

    [Fact]
    public void EncodedSignatureIsRefusedAgainstTheStandInKey()
    {
        // The stand-in key decodes to no curve point, so even the RFC signature is refused.
        Assert.False(Ed25519Verifier.VerifyEncoded(Array.Empty<byte>(), Convert.ToBase64String(Rfc8032Signature)));
    }
}
