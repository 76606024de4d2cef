namespace ValroNor.Tests;

public class RemoteTests
{
    [Fact]
    public void LunarDateUnderTheClock()
    {
        Assert.Equal("음력 8월 15일", LunarDays.LunarText(new DateTime(2025, 10, 6)));   // 추석
        Assert.Equal("음력 1월 1일", LunarDays.LunarText(new DateTime(2024, 2, 10)));    // 설날
        // 2023 repeated its second month: the days after the leap month keep their own names.
        Assert.Equal("음력 윤2월 1일", LunarDays.LunarText(new DateTime(2023, 3, 22)));
        Assert.Equal("음력 3월 1일", LunarDays.LunarText(new DateTime(2023, 4, 20)));
        Assert.Equal("", LunarDays.LunarText(new DateTime(2100, 1, 1)));
    }
}
