using System.Collections.Generic;

namespace Renvevik.Protocol.Platform;

/// <summary>
/// RFC-7807 problem body. <see cref="Errors"/> maps each field to its list of reason codes.
/// </summary>
public sealed record ProblemResponse(
    string Title,
    string Detail,
    int? Status,
    Dictionary<string, string[]> Errors);
