namespace VelmeVex.Model
{
    /// <summary>
    /// One PuTTY session key. RegistryHelper reads and writes every property through reflection
    /// under its own name, so the names are PuTTY's value names and the types are the registry's:
    /// string for REG_SZ, int for REG_DWORD. The class must hold nothing but these properties.
    /// The defaults are PuTTY's own.
    /// </summary>
    public class PuttyRegistry
    {
        public string HostName { get; set; } = "";
        public int PortNumber { get; set; } = 22;
        public string Protocol { get; set; } = "ssh";
        public int SshProt { get; set; } = 3;
        public string UserName { get; set; } = "";
        public string PublicKeyFile { get; set; } = "";
        public string SerialLine { get; set; } = "";
        public int SerialSpeed { get; set; } = 9600;
    }
}
