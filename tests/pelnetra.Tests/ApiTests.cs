using pelnetra.Services;
using pelnetra.ViewModels;
using Xunit;

namespace pelnetra.Tests;

public class ApiTests
{
    [Fact]
    public async Task Probe()
    {
        var api = new ApiService();
        var r = await api.LoginAsync("shop1", "pass1234", false);
        Assert.True(r.Success, r.Error);
        Assert.Equal("행복세탁 본점", r.ShopName);
    }
}
