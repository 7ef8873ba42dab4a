/*
 * Allows an update only while the game is neither running nor starting, checking both before and
 * after the awaited verification so that a launch during verification blocks apply.
 */
namespace ZalreMex.Launcher;

public static class UpdateSafety
{
    public static bool CanApply(
        bool verifiedUpdateReady, bool gameRunning, bool gameStarting) =>
        verifiedUpdateReady && !gameRunning && !gameStarting;

    public static async Task<bool> TryApply(Func<bool> gameRunning,
        Func<bool> gameStarting,
        Func<Task> verify,
        Action apply)
    {
        if (!CanApply(true, gameRunning(), gameStarting())) return false;
        await verify();
        if (!CanApply(true, gameRunning(), gameStarting())) return false;
        apply();
        return true;
    }
}
