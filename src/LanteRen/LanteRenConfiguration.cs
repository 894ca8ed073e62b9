using Rocket.API;

namespace LanteRen
{
    /// <summary>LanteRen.configuration.xml: the kits window's effect id and the global cooldown.</summary>
    public class LanteRenConfiguration : IRocketPluginConfiguration
    {
        /// <summary>The effect that shows the kits window.</summary>
        public ushort UIEffectId;

        /// <summary>Seconds between any two claims of one player; 0 or less turns it off.</summary>
        public int GlobalCooldown;

        public void LoadDefaults()
        {
            UIEffectId = 47308;
            GlobalCooldown = 0;
        }
    }
}
