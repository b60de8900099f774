/*
 * Flat row describing one user's membership of one group, with names, email, ids, group, role and
 * join date. Only the join date is typed; every other field is text.
 */
using System;

namespace Administration.Data.Models.DTO
{
    public class UserInGroup
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PrimaryEmail { get; set; }
        public string SynemexUserId { get; set; }
        public string SynemexUserName { get; set; }
        public string ExternalUserId { get; set; }
        public string Group { get; set; }
        public string ExternalGroupId {  get; set; }
        public string Role { get; set; }
        public DateTimeOffset DateJoinedGroup {  get; set; }
    }
}
