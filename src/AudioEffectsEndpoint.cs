namespace PaviseApp {
// One render endpoint and its registered audio effects.
internal sealed class AudioEffectsEndpoint {
    /// <summary>
    /// Strings start empty rather than null.
    /// </summary>
    internal string Id = "", Name = "", EffectIdentity = "";
    internal bool Active, LegacyEffects, ModernEffects;
    internal AudioEffectsProperty Property;
    internal bool HasRegisteredEffects { get { return LegacyEffects || ModernEffects; } }
}
}
