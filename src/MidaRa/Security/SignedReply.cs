namespace MidaRa.Security;

/// <summary>A reply as the license host signed it: the request it answers, its body, the signature and its time.</summary>
public sealed record SignedReply(string Method, string Path, string Body, string Signature, long Timestamp);
