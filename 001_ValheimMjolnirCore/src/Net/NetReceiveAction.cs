namespace ValheimMjolnir.Core.Net;

/// <summary>
/// What the receiving peer is to do with an admitted frame. None is zero, the action a refusal
/// carries.
/// </summary>
public enum NetReceiveAction
{
    None = 0,
    AnswerSnapshotRequest,
    ReleaseReclaimedHammer,
    UpdateMirror,
    RemoveMirror,
    PlayThrow,
    PlayRecall,
    PlayCatch,
    PlayImpact,
    PlayAbility,
    BeginRemoteFlight,
    EndRemoteFlight,
    ApplyOwnershipTransfer
}
