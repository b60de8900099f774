using System.Collections.Generic;

namespace Administration.Data.Models.Structure {
    public class Organisation : DefaultObject {
        public string ShortName { get; set; }
        public string SupportEmail { get; set; }
        public List<GroupType> GroupTypes { get; set; }
        public List<CustomPropertyValue> CustomProperties { get; set; }
    }
}
