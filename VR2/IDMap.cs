namespace VR2
{
    /// <summary>
    /// Pairs an ID with the value that replaces it.
    /// </summary>
    public  class IDMap
    {
        public string OrgID;
        public string RepID;
    }
}
