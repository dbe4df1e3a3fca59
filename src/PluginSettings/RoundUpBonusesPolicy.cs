namespace PluginInstance.PluginSettings
{
    /// <summary>
    /// Bonus rounding policy, given as a number by the "round_up" settings key.
    /// </summary>
    public enum RoundUpBonusesPolicy
    {
        None = 0
    }
}
