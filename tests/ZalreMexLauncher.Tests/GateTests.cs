namespace ZalreMex.Launcher.Tests;

public class GateTests
{
    [Fact]
    public async Task PreparationWaitsForTheGameLeaseAndLocksTheGameOut()
    {
        var gate = new GameUpdateGate();
        var game = gate.TryEnterGame()!;
        Assert.Null(gate.TryEnterGame());
        var waited = 0;
        var states = new List<bool>();
        IDisposable? duringPreparation = null;
        var preparation = gate.RunWhenIdle(() => false, () =>
        {
            duringPreparation = gate.TryEnterGame();
            return Task.CompletedTask;
        }, () => waited++, states.Add);
        await Task.Delay(600);
        Assert.False(preparation.IsCompleted);
        Assert.Equal(1, waited);
        game.Dispose();
        game.Dispose();
        await preparation;
        Assert.Null(duringPreparation);
        Assert.Equal([true, false], states);
        using var next = gate.TryEnterGame();
        Assert.NotNull(next);
        Assert.Null(gate.TryEnterGame());
    }

    [Fact]
    public async Task AnExternalGameDefersPreparationButNotALaunch()
    {
        var gate = new GameUpdateGate();
        var external = true;
        var prepared = false;
        var preparation = gate.RunWhenIdle(() => external, () => { prepared = true; return Task.CompletedTask; });
        await Task.Delay(300);
        using (var launch = gate.TryEnterGame()) Assert.NotNull(launch);
        Assert.False(prepared);
        external = false;
        await preparation;
        Assert.True(prepared);
    }

    [Fact]
    public async Task CancellationEndsAWaitingPreparation()
    {
        var gate = new GameUpdateGate();
        using var game = gate.TryEnterGame();
        using var cancel = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            gate.RunWhenIdle(() => false, () => throw new InvalidOperationException("ran"), token: cancel.Token));
        Assert.Null(gate.TryEnterGame());
    }

    [Fact]
    public void ApplyNeedsAReadyUpdateAndNoGame()
    {
        Assert.True(UpdateSafety.CanApply(true, false, false));
        Assert.False(UpdateSafety.CanApply(false, false, false));
        Assert.False(UpdateSafety.CanApply(true, true, false));
        Assert.False(UpdateSafety.CanApply(true, false, true));
    }

    [Fact]
    public async Task TryApplyRechecksTheGameAfterVerification()
    {
        var applied = 0;
        var verified = 0;
        Assert.False(await UpdateSafety.TryApply(() => true, () => false, () => { verified++; return Task.CompletedTask; }, () => applied++));
        Assert.Equal(0, verified);
        var starting = false;
        Assert.False(await UpdateSafety.TryApply(() => false, () => starting, () => { starting = true; return Task.CompletedTask; }, () => applied++));
        Assert.Equal(0, applied);
        Assert.True(await UpdateSafety.TryApply(() => false, () => false, () => Task.CompletedTask, () => applied++));
        Assert.Equal(1, applied);
    }
}
