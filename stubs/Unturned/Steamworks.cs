// Stand-in for Steamworks and SDG.NetTransport: the ids and connections LanteRen calls. Not Steam.
using SDG.Unturned;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && id == this;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }
}

namespace SDG.NetTransport
{
    public interface ITransportConnection
    {
    }

    /// <summary>A player's connection: the UI effect he sees and his plug-in widget flags.</summary>
    internal sealed class Connection : ITransportConnection
    {
        public SteamPlayer Owner;
        public ushort Effect;
        public EPluginWidgetFlags Flags;
    }
}
