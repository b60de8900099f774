using System;
using System.Collections.Generic;

namespace Administration.Data.Models.Structure {
    public class Group : DefaultObject {
        public Guid GroupId { get; set; }
        public Guid? GroupTypeId { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public bool Integrated { get; set; }
        public List<User> Users { get; set; }

        /// <summary>
        /// The role members of this group hold in it, where it differs from their main role.
        /// </summary>
        public Role Role { get; set; }
        public Guid? GroupRoleId { get; set; }
    }
}
