// Stand-in for the SIPSorcery WebRTC library, written for NorneLio's tests and local runs; not SIPSorcery's code.
// Plain option/description types and enums with the names and casing SIPSorcery uses.

namespace SIPSorcery.Net;

public enum RTCSdpType { answer = 0, offer = 1, pranswer = 2, rollback = 3 }

public enum SetDescriptionResultEnum { OK, Error }

public enum RTCIceCredentialType { password }

public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

public enum RTCIceConnectionState { @new, checking, connected, disconnected, failed, closed }

public enum RTCIceGatheringState { @new, gathering, complete }

public enum RTCDataChannelState { connecting, open, closing, closed }

public enum DataChannelPayloadProtocols
{
    WebRTC_String = 51,
    WebRTC_Binary = 53,
    WebRTC_String_Empty = 56,
    WebRTC_Binary_Empty = 57,
}

public delegate void OnDataChannelMessageDelegate(RTCDataChannel channel, DataChannelPayloadProtocols protocol, byte[] data);

public class RTCIceServer
{
    public string urls { get; set; } = "";
    public string? username { get; set; }
    public string? credential { get; set; }
    public RTCIceCredentialType credentialType { get; set; }
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = new();
    /// <summary>Accepted for compatibility; the stand-in only ever uses 127.0.0.1.</summary>
    public bool X_ICEIncludeAllInterfaceAddresses { get; set; }
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public class RTCIceCandidate
{
    public RTCIceCandidate() { }

    public RTCIceCandidate(RTCIceCandidateInit init)
    {
        candidate = init.candidate;
        sdpMid = init.sdpMid ?? "0";
        sdpMLineIndex = init.sdpMLineIndex;
    }

    public string candidate { get; init; } = "";
    public string sdpMid { get; init; } = "0";
    public ushort sdpMLineIndex { get; init; }

    public override string ToString() => candidate;
}

public class RTCDataChannelInit
{
    public bool? ordered { get; set; }
}

/// <summary>
/// The connection's transport. <see cref="SendBufferSize"/> is the send window in bytes; setting it
/// applies to the live connection's TCP socket and to a connection made later.
/// </summary>
public class RTCSctpTransport
{
    public const uint DefaultSendBufferSize = 262144;

    private readonly RTCPeerConnection _owner;
    private uint _sendBufferSize = DefaultSendBufferSize;

    internal RTCSctpTransport(RTCPeerConnection owner) => _owner = owner;

    public uint SendBufferSize
    {
        get => _sendBufferSize;
        set
        {
            _sendBufferSize = value;
            _owner.ApplySendBufferSize();
        }
    }
}
