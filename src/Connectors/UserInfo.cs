namespace O365Comm.Connectors
{
    /// <summary>
    /// A user named on an item (creator, modifier or the user who checked it out).
    /// </summary>
    public class UserInfo
    {
        public UserInfo(string id, string name)
        {
            Id = id;
            DisplayName = name;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public string Login { get; set; }
    }
}
