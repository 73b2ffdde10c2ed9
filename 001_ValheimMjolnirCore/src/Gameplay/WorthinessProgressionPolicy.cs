namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Decides whether worthiness deeds should be recorded for an ability attempt. Deeds are
    /// recorded only against a living ledger; bypassing requirements does not change this.
    /// </summary>
    public static class WorthinessProgressionPolicy
    {
        public static bool ShouldRecordDeeds(bool livingLedger, bool bypassRequirements)
        {
            // The bypass flag does not enter the result; only the ledger state decides.
            return livingLedger;
        }
    }
}
