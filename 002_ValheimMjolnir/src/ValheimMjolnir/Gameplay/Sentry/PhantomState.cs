/*
 * What one phantom hammer is doing; Inactive while it waits in the pool.
 */
namespace ValheimMjolnir.Gameplay.Sentry
{
    internal enum PhantomState
    {
        Inactive,
        Spawning,
        Forming,
        Orbiting,
        Diving,
        Returning,
        Launching,
        Chaining,
        Detonating,
        Recombining
    }
}
