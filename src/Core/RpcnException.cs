namespace MNRLauncher.Core;

/// <summary>
/// An RPCN call that failed, carrying the RPCN error code where there is one.
/// </summary>
public class RpcnException : System.IO.IOException
{
    /// <summary>The RPCN error code, or 0 when the failure happened before one reached us.</summary>
    public byte Code { get; }
    /// <summary>
    /// Code 0 is left for failures that carry no RPCN code.
    /// </summary>
    public RpcnException(byte code, string message) : base(message) => Code = code;
}
