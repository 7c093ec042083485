using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DorreDor.Application.Devices;

namespace DorreDor.Application.Transport;

public enum HandshakeRole
{
    Initiator,
    Responder
}

public sealed record HandshakeParameters(
    Guid RequestId,
    long ConnectionEpoch,
    HandshakeRole LocalRole,
    RegisteredDeviceIdentity LocalIdentity,
    string ExpectedPeerDeviceId,
    string ExpectedPeerPublicIdentityKey);

/// <summary>
/// Mutual authentication of two devices over the relay. Each side contributes an ephemeral P-256
/// key and a nonce; each signs the transcript, which binds the request, the epoch, both device ids,
/// both ephemeral keys and both nonces, with its identity key, and proves the shared secret with
/// an HMAC. The initiator runs CreateClientHello, ProcessPeerHello, CreateInitiatorHandshakeFinish
/// and ProcessResponderHandshakeFinish; the responder ProcessClientHello and
/// ProcessInitiatorHandshakeFinish. A step out of order throws InvalidOperationException; a failed
/// check throws CryptographicException and leaves the session faulted.
/// </summary>
public sealed class AuthenticatedHandshakeSession : IDisposable
{
    private const int NonceLength = 32;
    private static readonly byte[] TranscriptLabel = "dorredor-handshake-v1"u8.ToArray();
    private static readonly byte[] FinishKeyLabel = "dorredor-handshake-finish"u8.ToArray();
    private static readonly byte[] InitiatorLabel = "initiator"u8.ToArray();
    private static readonly byte[] ResponderLabel = "responder"u8.ToArray();

    private readonly object sync = new();
    private readonly ECDiffieHellman ephemeralKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] localEphemeralPublicKey;
    private readonly byte[] localNonce = RandomNumberGenerator.GetBytes(NonceLength);
    private byte[]? transcriptHash;
    private byte[]? finishKey;
    private Step step;

    public AuthenticatedHandshakeSession(HandshakeParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(parameters.LocalIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.ExpectedPeerDeviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.ExpectedPeerPublicIdentityKey);
        Parameters = parameters;
        localEphemeralPublicKey = ephemeralKey.ExportSubjectPublicKeyInfo();
    }

    private enum Step
    {
        Created,
        HelloSent,
        PeerHelloVerified,
        FinishSent,
        Verified,
        Established,
        Faulted,
        Closed
    }

    public HandshakeParameters Parameters { get; }

    /// <summary>Initiator: its device id, ephemeral key and nonce.</summary>
    public byte[] CreateClientHello()
    {
        lock (sync)
        {
            Expect(HandshakeRole.Initiator, Step.Created);
            step = Step.HelloSent;
            return Encode(Utf8(Parameters.LocalIdentity.DeviceId), localEphemeralPublicKey, localNonce);
        }
    }

    /// <summary>Responder: takes the initiator's hello and answers its own, signed.</summary>
    public byte[] ProcessClientHello(byte[] clientHello)
    {
        lock (sync)
        {
            Expect(HandshakeRole.Responder, Step.Created);
            return Check(() =>
            {
                var fields = Decode(clientHello, 3);
                RequireExpectedPeer(fields[0]);
                Agree(fields[1], fields[2]);
                step = Step.HelloSent;
                return Encode(Utf8(Parameters.LocalIdentity.DeviceId), localEphemeralPublicKey, localNonce, Sign(ResponderLabel));
            });
        }
    }

    /// <summary>Initiator: checks the responder's hello and its signature.</summary>
    public void ProcessPeerHello(byte[] peerHello)
    {
        lock (sync)
        {
            Expect(HandshakeRole.Initiator, Step.HelloSent);
            Check(() =>
            {
                var fields = Decode(peerHello, 4);
                RequireExpectedPeer(fields[0]);
                Agree(fields[1], fields[2]);
                VerifyPeerSignature(ResponderLabel, fields[3]);
                step = Step.PeerHelloVerified;
                return true;
            });
        }
    }

    /// <summary>Initiator: its signature and its proof of the shared secret.</summary>
    public byte[] CreateInitiatorHandshakeFinish()
    {
        lock (sync)
        {
            Expect(HandshakeRole.Initiator, Step.PeerHelloVerified);
            step = Step.FinishSent;
            return Encode(Sign(InitiatorLabel), Mac(InitiatorLabel));
        }
    }

    /// <summary>Responder: checks the initiator's finish and answers its own proof.</summary>
    public byte[] ProcessInitiatorHandshakeFinish(byte[] initiatorFinish)
    {
        lock (sync)
        {
            Expect(HandshakeRole.Responder, Step.HelloSent);
            return Check(() =>
            {
                var fields = Decode(initiatorFinish, 2);
                VerifyPeerSignature(InitiatorLabel, fields[0]);
                VerifyMac(InitiatorLabel, fields[1]);
                step = Step.Verified;
                return Encode(Mac(ResponderLabel));
            });
        }
    }

    /// <summary>Initiator: checks the responder's proof of the shared secret.</summary>
    public void ProcessResponderHandshakeFinish(byte[] responderFinish)
    {
        lock (sync)
        {
            Expect(HandshakeRole.Initiator, Step.FinishSent);
            Check(() =>
            {
                VerifyMac(ResponderLabel, Decode(responderFinish, 1)[0]);
                step = Step.Verified;
                return true;
            });
        }
    }

    public void EstablishTransport()
    {
        lock (sync)
        {
            if (step != Step.Verified)
                throw new InvalidOperationException($"The handshake cannot be established from {step}.");
            step = Step.Established;
        }
    }

    public void Fault() => End(Step.Faulted);

    public void Close() => End(Step.Closed);

    public void Dispose() => Close();

    /// <summary>
    /// No step runs after this, so the finish key and the ephemeral private key go with it.
    /// </summary>
    private void End(Step final)
    {
        lock (sync)
        {
            if (step is not (Step.Faulted or Step.Closed)) step = final;
            if (finishKey is not null) CryptographicOperations.ZeroMemory(finishKey);
            finishKey = null;
            transcriptHash = null;
            ephemeralKey.Dispose();
        }
    }

    private void Expect(HandshakeRole role, Step expected)
    {
        if (Parameters.LocalRole != role || step != expected)
            throw new InvalidOperationException($"This handshake step is not valid for a {Parameters.LocalRole} in {step}.");
    }

    /// <summary>
    /// Runs a step on peer input; any failure faults the session and surfaces as a cryptographic
    /// failure, so a malformed message is refused the same way as a forged one.
    /// </summary>
    private T Check<T>(Func<T> stepBody)
    {
        try
        {
            return stepBody();
        }
        catch (Exception exception)
        {
            End(Step.Faulted);
            throw exception as CryptographicException
                ?? new CryptographicException("The peer's handshake message was refused.", exception);
        }
    }

    private void RequireExpectedPeer(byte[] deviceId)
    {
        if (!string.Equals(Encoding.UTF8.GetString(deviceId), Parameters.ExpectedPeerDeviceId, StringComparison.Ordinal))
            throw new CryptographicException("The handshake names another device than the expected peer.");
    }

    /// <summary>
    /// Builds the transcript from both sides' contributions, ordered by role so both ends hash the
    /// same bytes, and derives the finish key from the ECDH secret over it.
    /// </summary>
    private void Agree(byte[] peerEphemeralPublicKey, byte[] peerNonce)
    {
        if (peerNonce.Length != NonceLength) throw new CryptographicException("The peer's nonce is malformed.");
        using var peerKey = ECDiffieHellman.Create();
        peerKey.ImportSubjectPublicKeyInfo(peerEphemeralPublicKey, out _);
        var local = (Utf8(Parameters.LocalIdentity.DeviceId), localEphemeralPublicKey, localNonce);
        var peer = (Utf8(Parameters.ExpectedPeerDeviceId), peerEphemeralPublicKey, peerNonce);
        var (initiator, responder) = Parameters.LocalRole == HandshakeRole.Initiator ? (local, peer) : (peer, local);
        var header = new byte[24];
        Parameters.RequestId.TryWriteBytes(header);
        BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(16), Parameters.ConnectionEpoch);
        transcriptHash = SHA256.HashData(Encode(TranscriptLabel, header,
            initiator.Item1, initiator.Item2, initiator.Item3,
            responder.Item1, responder.Item2, responder.Item3));

        var secret = ephemeralKey.DeriveRawSecretAgreement(peerKey.PublicKey);
        try
        {
            finishKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, transcriptHash, FinishKeyLabel);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    private byte[] Sign(byte[] roleLabel)
    {
        using var identityKey = ECDsa.Create();
        identityKey.ImportPkcs8PrivateKey(Parameters.LocalIdentity.Key.PrivateKey, out _);
        return identityKey.SignData(Concat(roleLabel, Transcript()), HashAlgorithmName.SHA256);
    }

    private void VerifyPeerSignature(byte[] roleLabel, byte[] signature)
    {
        using var peerIdentityKey = ECDsa.Create();
        peerIdentityKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Parameters.ExpectedPeerPublicIdentityKey), out _);
        if (!peerIdentityKey.VerifyData(Concat(roleLabel, Transcript()), signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("The peer's handshake signature does not verify.");
    }

    private byte[] Mac(byte[] roleLabel) =>
        HMACSHA256.HashData(finishKey ?? throw new InvalidOperationException("No shared secret has been derived."), Concat(roleLabel, Transcript()));

    private void VerifyMac(byte[] roleLabel, byte[] mac)
    {
        if (!CryptographicOperations.FixedTimeEquals(Mac(roleLabel), mac))
            throw new CryptographicException("The peer's handshake proof does not match.");
    }

    private byte[] Transcript() =>
        transcriptHash ?? throw new InvalidOperationException("No handshake transcript has been built.");

    private static byte[] Utf8(string value) => Encoding.UTF8.GetBytes(value);

    private static byte[] Concat(byte[] first, byte[] second) => [.. first, .. second];

    /// <summary>
    /// Each field is written as a two-byte big-endian length and its bytes.
    /// </summary>
    private static byte[] Encode(params byte[][] fields)
    {
        var message = new byte[fields.Sum(field => 2 + field.Length)];
        var offset = 0;
        foreach (var field in fields)
        {
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(offset), checked((ushort)field.Length));
            field.CopyTo(message, offset + 2);
            offset += 2 + field.Length;
        }

        return message;
    }

    private static byte[][] Decode(byte[] message, int count)
    {
        ArgumentNullException.ThrowIfNull(message);
        var fields = new byte[count][];
        var offset = 0;
        for (var index = 0; index < count; index++)
        {
            if (message.Length - offset < 2) throw new CryptographicException("The handshake message is truncated.");
            var length = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset));
            offset += 2;
            if (length == 0 || message.Length - offset < length) throw new CryptographicException("The handshake message is truncated.");
            fields[index] = message.AsSpan(offset, length).ToArray();
            offset += length;
        }

        if (offset != message.Length) throw new CryptographicException("The handshake message has trailing bytes.");
        return fields;
    }
}
