namespace O365Comm.Utilities
{
    /// <summary>
    /// Maps one list field between the client's name for it and its SharePoint name, with the
    /// names it is written to and read from on the service.
    /// </summary>
    public class FieldSwitch
    {
        public FieldSwitch(string tdName, string spName, string displayName, string toService, string fromService, int lcid)
        {
            TDName = tdName;
            SPName = spName;
            DisplayName = displayName;
            ToService = toService;
            FromService = fromService;
            LCID = lcid;
        }

        public string TDName { get; }

        public string SPName { get; }

        public string DisplayName { get; }

        public string ToService { get; }

        public string FromService { get; }

        public int LCID { get; }

        public bool InView { get; set; }
    }
}
