namespace IxleZo.Models.Settings
{
    public class ProxyInfoM
    {
        public bool UserProxy { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        /// <summary>Kept encrypted (Tools/Encryption).</summary>
        public string Password { get; set; }

        public string Domain { get; set; }
    }
}
