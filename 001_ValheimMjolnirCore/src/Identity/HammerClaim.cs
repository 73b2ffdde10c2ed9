namespace ValheimMjolnir.Core.Identity
{
    /// <summary>
    /// How one world hammer is currently allowed to be touched.
    /// </summary>
    public enum HammerClaim
    {
        /// <summary>
        /// None and Unclaimed are distinct. None is the zero default.
        /// </summary>
        None,
        Unclaimed,

        Owner,

        Borrower
    }
}
