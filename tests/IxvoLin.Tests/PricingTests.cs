/*
 * Checks how EvronixPricing reads a pricing block and does its arithmetic and formatting, and
 * checks DravezoTokenPricing's bundle lookup and referral discount.
 */
using System.Text.Json;
using Xunit;

namespace IxvoLin.Tests;

public class PricingTests
{
    /// <summary>
    /// Parses the JSON and returns the pricing, or null when the block is refused.
    /// </summary>
    private static EvronixPricing? Read(string json) => EvronixPricing.Read(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void TheHubsPricingIsReadAndDrivesTokensAndPrices()
    {
        var pricing = Read("""{"balance":5,"pricing":{"min_cents":300,"max_cents":2000,"step_cents":50,"yearly_saving_cents":-100,"tokens_per_cent":10}}""");

        Assert.Equal(new EvronixPricing(300, 2000, 50, -100, 10), pricing);
        // A year costs twelve months less the saving: 1500 × 12 − (−100) = 18,100 cents. Yearly
        // tokens are cents × tokens_per_cent × 12 = 180,000.
        Assert.Equal(1500 * 12 + 100, pricing!.YearlyCents(1500));
        Assert.Equal(1500L * 10 * 12, pricing.Tokens(1500, yearly: true));
    }

    [Theory]
    [InlineData("""{"balance":5}""")]
    [InlineData("""{"pricing":[1,2]}""")]
    [InlineData("""{"pricing":{"min_cents":0,"max_cents":2000,"step_cents":50,"tokens_per_cent":10}}""")]
    [InlineData("""{"pricing":{"min_cents":500,"max_cents":400,"step_cents":50,"tokens_per_cent":10}}""")]
    [InlineData("""{"pricing":{"min_cents":300,"max_cents":2000,"step_cents":"50","tokens_per_cent":10}}""")]
    [InlineData("""{"pricing":{"min_cents":300,"max_cents":2000,"step_cents":50}}""")]
    public void ABadPricingBlockIsRejectedSoTheCurrentPricingStays(string json)
    {
        Assert.Null(Read(json));
    }

    [Fact]
    public void PricesAndTokenCountsAreFormatted()
    {
        Assert.Equal("$15", EvronixPricing.Dollars(1500));
        Assert.Equal("$15.05", EvronixPricing.Dollars(1505));
        // Short forms truncate, so 1,299,999 gives 1.2M, not 1.3M. At 42,000 the full count is
        // shown with separators.
        Assert.Equal("1.2M", EvronixPricing.ShortTokens(1_299_999));
        Assert.Equal("420K", EvronixPricing.ShortTokens(420_000));
        Assert.Equal("42,000", EvronixPricing.ShortTokens(42_000));
        Assert.Equal("400k", DravezoTokenPricing.FormatTokens(400_000));
        Assert.Equal("2.5M", DravezoTokenPricing.FormatTokens(2_500_000));
        Assert.Equal("$5.50", new TokenBundle(550, 1).FormattedPrice);
    }

    [Fact]
    public void TheReferralDiscountDropsTheRemainderAndUnknownPricesFallBackToTheDefaultPack()
    {
        // The discount is rounded down before it is subtracted: 15% of 999 is 149.85, taken as
        // 149, leaving 850.
        Assert.Equal(850, DravezoTokenPricing.DiscountedCents(999, 15));
        Assert.Equal(999, DravezoTokenPricing.DiscountedCents(999, 0));
        // 2500 cents returns Bundles[3] itself, while a price that no bundle has, such as 1234,
        // falls back to DefaultBundle.
        Assert.Same(DravezoTokenPricing.Bundles[3], DravezoTokenPricing.BundleForCents(2500));
        Assert.Same(DravezoTokenPricing.DefaultBundle, DravezoTokenPricing.BundleForCents(1234));
    }
}
