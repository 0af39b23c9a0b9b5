namespace Mindscape.SyroRia.Common.Model
{
    /// <summary>
    /// A method the agent blacklisted itself because it is called often and returns quickly.
    /// </summary>
    public class LiveBlacklistConfiguration
    {
        public string ClassMethodName { get; set; }
        public bool Enabled { get; set; }
    }
}
