using SL_SysMonitor;
using Xunit;

public class ServiceItemTests
{
    [Fact]
    public void RunningStoppableServiceShowsItsStateAndStartType()
    {
        var item = new ServiceItem { Name = "Spooler" };
        // State 4 reads as running and start type 100 as delayed automatic. Bit 0x1 lets the
        // service accept a stop.
        item.Update("Диспетчер печати", 4, 100, 1234, 0x1);

        Assert.Equal("Выполняется", item.StateText);
        Assert.Equal("Автоматически (отложенный запуск)", item.StartTypeText);
        Assert.True(item.IsRunning);
        Assert.False(item.IsStopped);
        Assert.True(item.CanStop);
    }

    /// <summary>
    /// CanStop stays false unless state 4 and bit 0x1 are both present.
    /// </summary>
    [Fact]
    public void CanStopNeedsBothRunningStateAndTheStopBit()
    {
        var item = new ServiceItem { Name = "a" };
        item.Update("A", 4, 3, 10, 0x4);   // работает, но остановку не принимает
        Assert.False(item.CanStop);

        item.Update("A", 1, 3, 0, 0x1);    // остановлена
        Assert.False(item.CanStop);
        Assert.True(item.IsStopped);
        Assert.Equal("Остановлена", item.StateText);
        Assert.Equal("Вручную", item.StartTypeText);
    }

    [Fact]
    public void StateChangeRaisesTheValuesDerivedFromIt()
    {
        var item = new ServiceItem { Name = "a" };
        item.Update("A", 1, 2, 0, 0x1);
        var raised = new List<string?>();
        item.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Only the state and the pid differ from the previous call. Start type 2 is unchanged, so
        // StartTypeText must not be raised.
        item.Update("A", 4, 2, 42, 0x1);

        foreach (var name in new[] { "State", "StateText", "IsRunning", "IsStopped", "CanStop", "Pid" })
            Assert.Contains(name, raised);
        Assert.DoesNotContain("StartTypeText", raised);
    }
}
