/*
 * Drives KeyItems.Handle for player 7 with lure and charm prices of 1000 and 9999, and a Charge
 * callback backed by a 1500-coin purse. xUnit builds a fresh class per test, so items and coins
 * start over each time.
 */
using DorlaLix.Core;
using Xunit;

namespace DorlaLix.Tests.Core;

public class KeyItemsTests
{
    readonly KeyItems _items = new(null);
    int _coins = 1500;

    bool Charge(int price)
    {
        if (price > _coins) return false;
        _coins -= price;
        return true;
    }

    AqResult Ask(AqRequestKind kind, bool on = false)
        => _items.Handle(7, new AqRequest { RequestId = "r", Kind = kind, On = on }, 1000, 9999, Charge);

    [Fact]
    public void BuyingTheLureChargesOnceAndSwitchesItOn()
    {
        var r = Ask(AqRequestKind.BuyWfLure);
        Assert.Equal((true, 1000L, 500), (r.Ok, r.Amount, _coins));
        Assert.True(_items.LureOn(7));
        // A second purchase is refused before any charge, so the purse stays at 500.
        Assert.Equal("you already have the Web Fishing Lure", Ask(AqRequestKind.BuyWfLure).Error);
        Assert.Equal(500, _coins);
    }

    [Fact]
    public void TooPoorBuysNothing()
    {
        Assert.Equal("it costs $9999", Ask(AqRequestKind.BuyShinyCharm).Error);
        Assert.Equal((false, 1500), (_items.HasCharm(7), _coins));
    }

    [Fact]
    public void SwitchesTurnOnlyOwnedItems()
    {
        Assert.Equal("you don't have the Shiny Charm", Ask(AqRequestKind.SetShinyCharm, on: true).Error);
        _items.Grant(7, true, true);
        // After Grant, a Set request with On false switches the owned charm off while it stays
        // owned.
        Assert.True(Ask(AqRequestKind.SetShinyCharm).Ok);
        Assert.Equal((true, false), (_items.HasCharm(7), _items.CharmOn(7)));
        Assert.True(Ask(AqRequestKind.SetWfLure).Ok);
        Assert.False(_items.LureOn(7));
        Assert.True(Ask(AqRequestKind.SetWfLure, on: true).Ok);
        Assert.True(_items.LureOn(7));
        Assert.Equal("not a shop request", Ask(AqRequestKind.Deposit).Error);
    }
}
