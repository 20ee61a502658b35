namespace VR2
{
    /// <summary>
    /// Mail server settings; the port defaults to 25 with SSL off.
    /// </summary>
    public class EmailServerSetting
    {
        public string emailServer;
        public ushort emailPort;
        public string emailAddr;
        public string emailPassword;
        public bool emailSSL;

        public EmailServerSetting()
        {
            this.emailServer = "";
            this.emailAddr = "";
            this.emailPassword = "";
            this.emailPort = 25;
            this.emailSSL = false;
        }
    }
}
