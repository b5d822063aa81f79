/*
 * Each test gets a fresh client from the field initializer, because xUnit creates a new instance
 * per test, and Dispose releases it afterwards. C adds the service interface prefix and returns
 * the reply. No asserts that the call throws ServiceException.
 */
using System.Linq;
using EasyGame;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

public class WarehouseTests : System.IDisposable
{
    Client c = new();
    JToken C(string m, params object[] a) => c.Call("IGameService." + m, a);
    void No(string m, params object[] a) => Assert.Throws<ServiceException>(() => C(m, a));
    public void Dispose() => c.Dispose();

    [Fact]
    public void WarehouseShop()
    {
        Server.Run(() => c.Player.Reward("2001:20|1003:2"));
        // Shop item 3 is refused until the warehouse has been extended once.
        No("BuyShopItem", 3, 1);
        C("WarehouseExtend", 1);
        C("BuyShopItem", 3, 1);
        C("UseItem", 1003);
        No("SellItems", 1003, 2, 0);
        C("SellItems", 1003, 1, 0);
        // A count this large must be rejected.
        No("BuyShopItem", 1, 10737419);
        C("BuyShopItem", 1, 1);
        C("BuyShopItem", 2, 1);
        var i = C("Login");
        // Checks equipment count, money, gem and remaining items as one string.
        Assert.Equal("21 305 430 1004:1 1001:1", $"{C("GetWarehouse")["equips"].Count()} {i["money"]} {i["gem"]} " + string.Join(" ", c.Player.Items.Select(x => $"{x.id}:{x.count}")));
    }

    [Fact]
    public void GashaponClothes()
    {
        Assert.Single(C("Gashapon", 1));
        No("UseClothes", 1);
        C("BuyClothes", 1);
        C("UseClothes", 1);
        C("BuyClothes", 2);
        No("BuyClothes", 3);
        var r = C("RefreshClothes");
        Assert.Equal("1 [1,2] 3 150", $"{r["use"]} {r["owned"].ToString(0)} {r["shop"][0]} {C("Login")["gem"]}");
    }
}
