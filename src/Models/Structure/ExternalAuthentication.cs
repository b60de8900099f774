namespace Administration.Data.Models.Structure {
    /// <summary>
    /// Defines an external authentication source such as an Azure B2C Identity Provider.
    /// </summary>
    public class ExternalAuthentication {
        public required string TechnicalProfileId { get; set; }

        public string Name { get; set; }

        public bool Default { get; set; }
    }


}
