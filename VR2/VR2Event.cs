namespace VR2
{
    /// <summary>
    /// Params always holds 20 non-null strings, so callers can index 0 to 19 without null checks.
    /// </summary>
    public class VR2Event
    {
        public int EventID;
        public int ChanID;
        public string[] Params;

        public VR2Event()
        {
            this.EventID = 0;
            this.ChanID = 0;
            this.Params = new string[20];
            for (int ii = 0; ii < 20; ii++)
            {
                Params[ii] = "";
            }
        }
    }
}
