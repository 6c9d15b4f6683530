namespace Renvevik.WorldApi;

using Renvevik.Sim;

/// <summary>
/// The last refused inventory action (layout v4), surviving until the next one:
/// a rejected remote move opens no dialog, so the client can say why in the
/// chat area.
/// </summary>
public readonly record struct InventoryRefusal(InventoryFailure Reason, int Serial);
