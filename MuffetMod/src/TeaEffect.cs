namespace MuffetMod
{
    /// <summary>
    /// What a drunk tea does. The good effects come first and end with Heal30 and PriceUp, so
    /// MuffetEffects can treat "at or before Heal30, or PriceUp" as good; the bad ones follow. The
    /// value crosses the network as an int, so the order must not change between peers.
    /// </summary>
    public enum TeaEffect
    {
        SpeedUp,
        StaminaUp,
        ShovelPlusOne,
        ScrapLighter,
        Heal30,
        PriceUp,
        TiltedView45,
        TZPDizzy,
        ScrapHeavier,
        Hurt30,
        PriceDown
    }
}
