/*
 * Whether a ListenFor action still waits for its button: one that has finished no longer listens.
 */
using HutongGames.PlayMaker;

namespace SpeedrunGym.Source.SkipWait;

static partial class ActionCatalog
{
    private static bool IsListening(FsmStateAction action) => !action.Finished;
}
