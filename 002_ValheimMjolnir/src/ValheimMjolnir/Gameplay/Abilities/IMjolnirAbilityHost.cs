/*
 * What an ability may ask of the controller that owns it: the thrown actor, the HUD and animation
 * driver, the flight owner and current player, the charge arc pacing, sequence numbers,
 * touchdown protection, the large-target combo hand-off and the actor notifications.
 */
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal interface IMjolnirAbilityHost
    {
        MjolnirWorldActor Actor { get; set; }
        MjolnirHudPresenter Hud { get; }
        MjolnirAnimationDriver Animation { get; }
        Player FlightOwner { get; }
        Player CurrentPlayer { get; }
        float NextChargeArcAt { get; set; }

        MjolnirAnimationDriver EnsureAnimation(Player player);

        /// <summary>
        /// existingComboRunning is true when a running barrage hands its target over.
        /// </summary>
        AbilityStartResult TryStartLargeEnemyCombo(MjolnirAbilityContext context, Character target,
            bool existingComboRunning);

        void ClearWorldTracking();
        long NextThrowSequence();
        long NextReturnSequence(bool summon);
        void StopFlight(bool transitionAuthority, bool observeLanding);
        void NotifyActorCaught(MjolnirWorldActor caught);
        void NotifyActorLost(MjolnirWorldActor lost);
        void NotifyActorEvent(MjolnirActorEvent actorEvent);
        void BeginTouchdownProtection(Player player, float seconds);
        void ClearTouchdownProtection();
        long BeginAbilitySequence();
        void EndAbilitySequence();
    }
}
