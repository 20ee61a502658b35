namespace VR2
{
    /// <summary>
    /// An extension entry with name, number and IP address, all defaulting to empty.
    /// </summary>
    public class RTPPBXExten
    {
        public string Name;
        public string Number;
        public string IPAddr;

     

        public RTPPBXExten()
        {
            this.Name = "";
            this.Number = "";
            this.IPAddr = "";

           
        }
    }


    
}
