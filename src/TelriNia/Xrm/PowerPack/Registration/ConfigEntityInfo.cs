namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Names the configuration entity, its name and value fields, and the row that holds the
    /// licence key.
    /// </summary>
    public class ConfigEntityInfo
    {
        public string EntityName { get; set; }
        public string NameField { get; set; }
        public string ValueField { get; set; }
        public string NameFieldValue { get; set; }
    }
}
