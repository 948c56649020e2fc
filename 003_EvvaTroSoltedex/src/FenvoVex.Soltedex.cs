namespace EvvaTro.Soltedex
{
    // ============================================================
    // 1) Sync Progress
    // ============================================================
    public readonly record struct SyncProgress(SyncStage Stage, string Text);
}
