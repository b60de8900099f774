using System;

namespace Administration.Data.Models.Structure {
    public class UserCustomProperty : CustomProperty {
        /// <summary>
        /// Role to provide access - if null, assume All Roles
        /// </summary>
        public Guid? RoleId { get; set; }

        /// <summary>
        /// True if the user can set this property for themselves
        /// </summary>
        public bool UserEditable { get; set; } 
        
        /// <summary>
        /// If the user is assigned a role of RoleId then this property becomes mandatory.
        /// </summary>
        public bool UserMandatory { get; set; } 
    }
}
