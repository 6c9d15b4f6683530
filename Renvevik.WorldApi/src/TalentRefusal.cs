using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>
/// One refused training request, tagged with a serial so a shell can spot a repeat of an
/// identical request (which produces an identical event record to the last one).
/// </summary>
public readonly record struct TalentRefusal(TalentFailure Reason, int Serial);

/// <summary>
/// One confirmed talent reset, tagged with a serial so equal kinds in back-to-back
/// resets can be told apart by a client.
/// </summary>
public readonly record struct TalentReset(TalentResetKind Kind, int Serial);
