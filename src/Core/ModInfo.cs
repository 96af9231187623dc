namespace PeldeBex.Core
{
    /// <summary>
    /// The mod's identity. Every name it puts into the shared game world (RPCs, Harmony ids,
    /// ZDO keys) carries its GUID as a prefix, so two mods never collide on a name.
    /// </summary>
    internal sealed class ModInfo
    {
        public readonly string Guid;
        public readonly string Name;
        public readonly string Version;

        public ModInfo(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        public string RpcName(string name) => Prefixed(name);
        public string HarmonyId(string name) => Prefixed(name);
        public string ZdoKey(string name) => Prefixed(name);

        private string Prefixed(string name) => Guid + "." + name;
    }
}
